/*
 * Produces random bytes from one shared cryptographic generator and turns them into URL-safe
 * Base64 text. GeneratePin chains the two to build a random string of the requested length.
 */
using System;
using System.Security.Cryptography;

namespace Lorveren.Importer
{
    public static class PinGenerator
    {
        private static readonly RNGCryptoServiceProvider random;

        static PinGenerator()
        {
            random = new RNGCryptoServiceProvider();
        }

        /// <summary>
        /// Get random bytes.
        /// </summary>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static byte[] GetRandomBytes(int length)
        {
            // A zero or negative length throws instead of returning an empty buffer.
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            byte[] buffer = new byte[length];
            random.GetBytes(buffer);
            return buffer;
        }

        /// <summary>
        /// Convert from byte to string.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns></returns>
        public static string ToUrlSafeBase64String(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            // Without this check, an empty buffer would make the padding formula below give 2 -
            // (-1) = 3.
            if (buffer.Length == 0)
            {
                return string.Empty;
            }

            // This is the number of '=' characters Base64 appends: 1 byte gives 2 - 0 = 2, 2 bytes
            // give 1 and 3 bytes give 0. The padding is cut off before '+' and '/' are replaced by
            // '-' and '_'.
            int paddinglen = 2 - (buffer.Length - 1) % 3;

            string ret = Convert.ToBase64String(buffer);
            ret = ret.Substring(0, ret.Length - paddinglen).Replace('+', '-').Replace('/', '_');
            return ret;
        }

        /// <summary>
        /// Generate a pin.
        /// </summary>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public static string GeneratePin(int length)
        {
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            // Requests 3 bytes for every 4 characters, rounded up, so enough characters exist.
            // Length 6 asks for (9/4)*3 = 6 bytes, which gives 8 characters cut to 6. The result
            // uses letters, digits, '-' and '_'.
            string ret = ToUrlSafeBase64String(GetRandomBytes((((length + 3) / 4) * 3)));
            return ret.Substring(0, length);
        }
    }
}
