using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// Attached behaviour that turns a TextBox into a formatted monetary
    /// input for the wallet Send form:
    ///
    ///   • digits + one decimal point only (everything else is stripped)
    ///   • the integer part is re-rendered with ',' thousands separators on
    ///     every change; parsing always uses the invariant culture
    ///   • a Max value is clamped live
    ///
    /// Attach `local:NumericInput.Enabled="True"` (and optionally Max / Decimals).
    /// </summary>
    public static class NumericInput
    {
        public static readonly AttachedProperty<bool> EnabledProperty =
            AvaloniaProperty.RegisterAttached<TextBox, bool>(
                "Enabled", typeof(NumericInput), false);

        public static readonly AttachedProperty<decimal> MaxProperty =
            AvaloniaProperty.RegisterAttached<TextBox, decimal>(
                "Max", typeof(NumericInput), decimal.MaxValue);

        /// <summary>Number of allowed fractional digits; 0 = integer only (default).</summary>
        public static readonly AttachedProperty<int> DecimalsProperty =
            AvaloniaProperty.RegisterAttached<TextBox, int>(
                "Decimals", typeof(NumericInput), 0);

        static NumericInput()
        {
            // Single accessor name (Enabled) to match the markup
            // `local:NumericInput.Enabled="True"`.
            EnabledProperty.Changed.AddClassHandler<TextBox>((box, e) =>
            {
                // Detaching first means toggling Enabled on twice never attaches the handler
                // twice.
                box.TextChanged -= OnTextChanged;
                if (e.NewValue is true)
                {
                    box.TextChanged += OnTextChanged;
                    // Runs once on enable so text already present gets the same formatting as
                    // typed text.
                    Normalise(box);
                }
            });
        }

        public static void SetEnabled(TextBox o, bool v) => o.SetValue(EnabledProperty, v);
        public static bool GetEnabled(TextBox o) => o.GetValue(EnabledProperty);
        public static void SetMax(TextBox o, decimal v) => o.SetValue(MaxProperty, v);
        public static decimal GetMax(TextBox o) => o.GetValue(MaxProperty);
        public static void SetDecimals(TextBox o, int v) => o.SetValue(DecimalsProperty, v);
        public static int GetDecimals(TextBox o) => o.GetValue(DecimalsProperty);

        // Re-entrancy guard: setting Text inside TextChanged re-fires the event.
        // A box is only present while its own text is being rewritten, and the
        // weak table never keeps a TextBox alive.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, object> _busy = new();

        private static void OnTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is TextBox box) Normalise(box);
        }

        /// <summary>Clean the text as typed and re-render it with thousands
        /// separators, keeping the caret anchored to the number of SIGNIFICANT
        /// characters (digits + decimal point) to its left, so the caret does
        /// not jump to the end on every keystroke.</summary>
        private static void Normalise(TextBox box)
        {
            // Setting Text below re-raises TextChanged; this returns early from that nested call.
            if (_busy.TryGetValue(box, out _)) return;

            var text     = box.Text ?? string.Empty;
            int decimals = GetDecimals(box);
            decimal max  = GetMax(box);
            int caret    = box.CaretIndex;

            // Count significant characters before the caret.
            int significantLeft = 0;
            // The caret is tracked by digits and the point, not raw index, because commas are
            // added or removed around it; e.g. caret after "1234" in "1234" lands after "1,234".
            for (int i = 0; i < caret && i < text.Length; i++)
                if (char.IsDigit(text[i]) || text[i] == '.') significantLeft++;

            // Strip to digits + one decimal point.
            var cleaned = Clean(text, decimals);

            var display = Format(cleaned, decimals, max);
            // Returning on equal text stops a no-op rewrite that would otherwise move the caret.
            if (string.Equals(display, text, StringComparison.Ordinal)) return;

            _busy.Add(box, box);
            try
            {
                box.Text = display;
                // Re-seat the caret after the same number of significant
                // characters on the freshly formatted text.
                int newCaret = 0, seen = 0;
                while (newCaret < display.Length && seen < significantLeft)
                {
                    if (char.IsDigit(display[newCaret]) || display[newCaret] == '.') seen++;
                    newCaret++;
                }
                box.CaretIndex = newCaret;
            }
            finally { _busy.Remove(box); }
        }

        /// <summary>Strip everything but digits and ONE decimal point, enforcing
        /// the decimal-place cap.</summary>
        private static string Clean(string s, int decimals)
        {
            var b = new StringBuilder(s.Length);
            bool comma = false;
            int frac = 0;
            foreach (var ch in s)
            {
                if (char.IsDigit(ch))
                {
                    if (comma)
                    {
                        // Extra fractional digits are dropped; with Decimals = 2, "1.239" becomes
                        // "1.23".
                        if (frac >= decimals) continue;
                        frac++;
                    }
                    b.Append(ch);
                }
                else if (ch == '.' && decimals > 0 && !comma)
                {
                    comma = true; b.Append('.');
                }
                // anything else (spaces, signs, letters) is dropped
            }
            return b.ToString();
        }

        /// <summary>Re-render a cleaned string with thousands separators AND
        /// clamp it to Max. Formatting and clamping always travel together:
        /// the field is re-rendered on every change, so clamping here keeps
        /// the displayed number equal to the value that is actually sent.</summary>
        private static string Format(string cleaned, int decimals, decimal max)
        {
            if (cleaned.Length == 0) return string.Empty;
            int dot = cleaned.IndexOf('.');
            bool hasDot = dot >= 0;
            string intPart = hasDot ? cleaned.Substring(0, dot) : cleaned;
            string frac    = hasDot ? cleaned.Substring(dot + 1) : string.Empty;

            // Real magnitude, not a digit count: leading zeros do not count.
            // Decimal tops out at 28-29 integer digits (~7.9e28); anything
            // longer is replaced by Max.
            if (intPart.TrimStart('0').Length > 28)
                return Group(max.ToString("F0", CultureInfo.InvariantCulture), string.Empty, false);

            // Values above Max are replaced by Max, rendered with the
            // allowed number of decimals.
            if (decimal.TryParse(hasDot ? intPart + "." + frac : intPart,
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > max)
            {
                // Max is formatted with exactly Decimals places, so a Max of 5 with Decimals = 2
                // displays "5.00".
                var clamped = max.ToString(decimals > 0 ? "F" + decimals : "F0",
                                           CultureInfo.InvariantCulture);
                int cd = clamped.IndexOf('.');
                if (cd < 0)
                {
                    intPart = clamped;
                    frac = string.Empty;
                    hasDot = false;
                }
                else
                {
                    intPart = clamped.Substring(0, cd);
                    frac = clamped.Substring(cd + 1);
                    hasDot = true;
                }
            }

            return Group(intPart, frac, hasDot);
        }

        /// <summary>Group an (un-grouped, un-padded) integer part in thousands
        /// and rejoin it with its fractional part.</summary>
        private static string Group(string intPart, string frac, bool hasDot)
        {
            // Leading zeros are stripped before grouping so "007" groups as "7" and an all-zero
            // part still shows a single "0".
            intPart = intPart.TrimStart('0');
            if (intPart.Length == 0) intPart = "0";
            var ib = new StringBuilder(intPart.Length + intPart.Length / 3 + frac.Length + 2);
            for (int i = 0; i < intPart.Length; i++)
            {
                // A comma goes before every digit whose remaining count is a multiple of three:
                // "1234567" becomes "1,234,567".
                if (i > 0 && (intPart.Length - i) % 3 == 0) ib.Append(',');
                ib.Append(intPart[i]);
            }
            if (hasDot)
            {
                ib.Append('.');
                // A trailing point with no fraction is kept, so typing "12." is not erased before
                // the next digit arrives.
                ib.Append(frac);
            }
            return ib.ToString();
        }
    }
}
