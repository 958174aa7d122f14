using System;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// A balance that "materialises": when <see cref="Value"/> changes, its digits scramble through
    /// quantum glyphs and settle left to right on the new text (the mobile Home hero).
    /// </summary>
    public class QuantumBalanceText : TextBlock
    {
        public static readonly StyledProperty<string?> ValueProperty =
            AvaloniaProperty.Register<QuantumBalanceText, string?>(nameof(Value));

        /// <summary>Glyphs a digit shows until it settles.</summary>
        private static readonly char[] QuantumChars = { 'Ψ', 'Φ', 'Ω', '∆', '∇', '∑', 'λ', 'π', '0', '1' };
        private const int Frames = 20;

        private readonly Random _random = new();
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(25) };
        private string _final = "";
        private bool[] _revealed = Array.Empty<bool>();
        private int _frame;

        public QuantumBalanceText()
        {
            _timer.Tick += (_, _) => NextFrame();
        }

        /// <summary>The text to show; each change plays the scramble once.</summary>
        public string? Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        protected override Type StyleKeyOverride => typeof(TextBlock);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != ValueProperty) return;
            _final = Value ?? "";
            _revealed = new bool[_final.Length];
            _frame = 0;
            _timer.Start();
            NextFrame();
        }

        private void NextFrame()
        {
            if (_frame >= Frames)
            {
                _timer.Stop();
                Text = _final;
                return;
            }
            double progress = (double)_frame++ / Frames;
            var sb = new StringBuilder(_final.Length);
            for (int i = 0; i < _final.Length; i++)
            {
                // A character may settle once the sweep has passed it.
                if (!_revealed[i] && progress > (double)i / _final.Length && _random.NextDouble() < 0.3)
                    _revealed[i] = true;
                sb.Append(_revealed[i] || !char.IsDigit(_final[i]) ? _final[i] : QuantumChars[_random.Next(QuantumChars.Length)]);
            }
            Text = sb.ToString();
        }
    }
}
