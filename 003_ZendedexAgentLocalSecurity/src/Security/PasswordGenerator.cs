using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zendedex.Agent.LocalSecurity.Security
{
    /// <summary>
    /// Builds a random password from the selected character classes, using a cryptographic random
    /// source for each position.
    /// </summary>
    class PasswordGenerator
    {
        /// <summary>
        /// Generates a random password
        /// </summary>
        /// <param name="passwordLength">Length of the password</param>
        /// <param name="useUpperCase">Use upper case characters in the password</param>
        /// <param name="useLowerCase">Use lower case characters in the password</param>
        /// <param name="useNumbers">Use numbers in the password</param>
        /// <param name="useSymbols">Use symbols in the password</param>
        /// <returns>Randomized password</returns>
        public static string GenerateRandomPassword(
            uint passwordLength = 14,
            bool useUpperCase = true,
            bool useLowerCase = true,
            bool useNumbers = true,
            bool useSymbols = true)
        {
            // Zero is rejected, and so is a length shorter than the number of selected classes: it
            // could never contain every class, so the retry loop below would never end.
            if (passwordLength < 1 || passwordLength < new[] { useUpperCase, useLowerCase, useNumbers, useSymbols }.Count(c => c))
                throw new ArgumentOutOfRangeException(nameof(passwordLength));

            // 255 slots hold every class at once: 26 + 26 + 10 + 14 = 76 characters.
            char[] chars = new char[255];
            byte[] charTypes = new byte[255];
            int numChars = 0;

            // The symbol set contains '-' and '(', which the first-character rule below refuses.
            char[] symbols = { '~', '!', '@', '#', '$', '%', '^', '&', '*', '(', ')', '-', '=', '+' };

            if (useUpperCase)
            {
                for (byte i = 0; i <= 25; i++)
                {
                    chars[numChars] = (char)('A' + i);
                    charTypes[numChars] = 0;

                    numChars++;
                }
            }

            if (useLowerCase)
            {
                for (byte i = 0; i <= 25; i++)
                {
                    chars[numChars] = (char)('a' + i);
                    charTypes[numChars] = 1;

                    numChars++;
                }
            }

            if (useNumbers)
            {
                for (byte i = 0; i <= 9; i++)
                {
                    chars[numChars] = (char)('0' + i);
                    charTypes[numChars] = 2;

                    numChars++;
                }
            }

            if (useSymbols)
            {
                for (byte i = 0; i < symbols.Length; i++)
                {
                    chars[numChars] = symbols[i];
                    charTypes[numChars] = 3;

                    numChars++;
                }
            }

            // With no class selected the pool is empty and GetInt32(0) would throw, so the failure
            // is reported here with a clear message.
            if (numChars == 0)
            {
                throw new InvalidOperationException("No character classes were selected. Select one of: Upper Case, Lower Case, Numbers, and/or Symbols.");
            }

            // Loop until:
            // 1. Every character type is selected at least once.
            // 2. The beginning character is not a hyphen.
            StringBuilder password;
            while (true)
            {
                password = new StringBuilder();
                // Indexed by class code: 0 upper, 1 lower, 2 digit, 3 symbol, matching the
                // charTypes values above.
                var types = new bool[4];
                for (var i = 0; i < passwordLength; i++)
                {
                    // GetInt32 draws uniformly from 0 to numChars - 1, so every pool character is
                    // equally likely.
                    var index = RandomNumberGenerator.GetInt32(numChars);
                    password.Append(chars[index]);
                    types[charTypes[index]] = true;
                }

                // If any of the required character classes were missed, retry.
                if (useUpperCase && !types[0])
                    continue;
                if (useLowerCase && !types[1])
                    continue;
                if (useNumbers && !types[2])
                    continue;
                if (useSymbols && !types[3])
                    continue;

                // Without symbols no leading '-' or '(' can occur, so the first-character check is
                // skipped.
                if (!useSymbols)
                    break;

                // If the beginning of the password is a hyphen, retry.
                var start = password.ToString(0, 1);
                // A leading '(' is refused as well as '-', although the comment above mentions
                // only the hyphen.
                if (!start.StartsWith("-") && !start.StartsWith("("))
                    break;
            }

            return password.ToString();
        }
    }
}
