using System;

namespace MelleVo.Core.Helpers
{
    /// <summary>
    /// Validation for IXLAZA addresses: "SX" plus 33 Base58 characters.
    /// This class only checks the shape of a string the user is about to
    /// paste, so a typo or a wrong coin gets caught before hitting send.
    /// It does not run the Base58 checksum.
    /// </summary>
    public static class IxlazaAddress
    {
        public const string Prefix = "SX";

        public const int BodyLength = 33;
        /// <summary>
        /// Must equal Prefix.Length plus BodyLength (2 + 33); the length check uses this value, not
        /// the sum.
        /// </summary>
        public const int TotalLength = 35;

        /// <summary>Base58 alphabet used by IXLAZA (no 0, O, I, l).</summary>
        private const string Base58 = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

        /// <summary>
        /// Characters people confuse with Base58 ones, so the message can
        /// say exactly what was wrong.
        /// </summary>
        private static string? ConfusableHint(char c) => c switch
        {
            '0' => "0 (zero) — did you mean the letter O? IXLAZA addresses never contain 0",
            'O' => "O (letter) — did you mean the digit 0? IXLAZA addresses never contain O",
            'I' => "I (capital i) — did you mean lowercase l or the digit 1?",
            'l' => "l (lowercase L) — did you mean capital I or the digit 1?",
            _ => null,
        };

        /// <summary>True when Validate would return null.</summary>
        public static bool IsValid(string? address) => Validate(address) is null;

        /// <summary>
        /// Returns a short reason the address can't be a sendable IXLAZA address,
        /// or null when it passes the shape check.
        /// </summary>
        public static string? Validate(string? address)
        {
            // Null and surrounding whitespace from a paste are treated as input to trim, so " SX…
            // " passes and null reads as empty.
            string a = (address ?? string.Empty).Trim();
            if (a.Length == 0)
                return "Enter a IXLAZA address";

            if (!a.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // Say plainly when the address belongs to another coin.
                if (a.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                    return "The prefix must be capital SX";

                // Inputs shorter than two characters are echoed whole instead of slicing past the
                // end.
                string head = a.Length >= 2 ? a[..2] : a;
                return $"IXLAZA addresses start with SX, not {head}";
            }

            // Runs only after the prefix matched, so a 35-character string from another coin gets
            // the prefix message, not a length one.
            if (a.Length != TotalLength)
            {
                // Example: a 37-character paste gives extra = 2, "2 characters too long (37 of
                // 35)"; 34 gives "1 character too short".
                int extra = a.Length - TotalLength;
                return extra > 0
                    ? $"Address is {extra} character{(extra == 1 ? "" : "s")} too long ({a.Length} of {TotalLength})"
                    : $"Address is {-extra} character{(-extra == 1 ? "" : "s")} too short ({a.Length} of {TotalLength})";
            }

            // Starts after the prefix, so the reported position i + 1 counts from the first
            // character of the whole address.
            for (int i = Prefix.Length; i < a.Length; i++)
            {
                char c = a[i];
                if (Base58.IndexOf(c) < 0)
                {
                    string? hint = ConfusableHint(c);
                    return hint is null
                        ? $"Character {i + 1} ('{c}') is not valid in a IXLAZA address"
                        : $"Character {i + 1} is {hint}";
                }
            }

            return null;
        }

        /// <summary>
        /// Compact "SXabcdef…uvwxyz" form for lists and confirmation dialogs.
        /// Returns the input unchanged when it is already short enough.
        /// </summary>
        public static string Shorten(string? address, int head = 8, int tail = 6)
        {
            string a = (address ?? string.Empty).Trim();
            // The extra one covers the ellipsis: with defaults, 15 characters or fewer come back
            // as they are, since shortening would save nothing.
            if (a.Length <= head + tail + 1)
                return a;
            return $"{a[..head]}…{a[^tail..]}";
        }
    }
}
