using System;
using System.Security.Cryptography;
using System.Text;

namespace Elderen.Security
{
    /// <summary>
    /// Codes for offline approval: the agent shows a PIN, the server (which shares the agent's
    /// secret) answers with a verify code, and the agent checks that code.
    /// </summary>
    public static class SecureHash
    {
        /// <summary>
        /// A random PIN of <paramref name="length"/> decimal digits. The agent id takes no part:
        /// the PIN is random for every call.
        /// </summary>
        public static string GenerateAuthCode(Guid agentId, int length)
        {
            if (length < 1)
                throw new ArgumentOutOfRangeException(nameof(length));

            var code = new StringBuilder(length);
            for (var i = 0; i < length; i++)
            {
                code.Append((char)('0' + RandomNumberGenerator.GetInt32(10)));
            }

            return code.ToString();
        }

        /// <summary>
        /// The first <paramref name="length"/> (at most 64) upper-case hex digits of
        /// HMAC-SHA256(key: UTF-8 of <paramref name="secret"/>, data: UTF-8 of the agent id in "D"
        /// format followed by <paramref name="pin"/>).
        /// </summary>
        public static string GenerateVerifyCode(string secret, Guid agentId, string pin, int length)
        {
            if (secret == null)
                throw new ArgumentNullException(nameof(secret));
            if (pin == null)
                throw new ArgumentNullException(nameof(pin));
            if (length < 1 || length > 64)
                throw new ArgumentOutOfRangeException(nameof(length));

            var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),
                Encoding.UTF8.GetBytes(agentId.ToString("D") + pin));

            return Convert.ToHexString(mac).Substring(0, length);
        }
    }
}
