/*
 * Generates random integers, letter strings and a mixed letter-and-digit password from a
 * cryptographic random source. Every public method draws through NextInt, which keeps values
 * uniform by rejection sampling.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CQL
{
    public class VerificationCodeGenerator
    {
        /// <summary>
        /// One generator, shared by every instance through the static field.
        /// </summary>
        private static readonly RNGCryptoServiceProvider Rng = new RNGCryptoServiceProvider();

        /// <summary>
        /// Returns a value in [min, max), with max excluded. When min equals max it returns min,
        /// and when min is greater than max it throws.
        /// </summary>
        private static int NextInt(int min, int max)
        {
            if (min > max)
                throw new ArgumentOutOfRangeException("min");
            ulong range = (ulong)((long)max - min);
            if (range == 0)
                return min;
            // limit marks the largest draw that keeps the 2^32 outcomes a whole multiple of range.
            // Draws above it are repeated so no remainder is favoured. For range 26, 2^32 mod 26
            // is 22, so limit is 4294967273.
            uint limit = uint.MaxValue - (uint)(((ulong)uint.MaxValue + 1) % range);
            byte[] buffer = new byte[4];
            uint value;
            do
            {
                Rng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value > limit);
            return (int)(min + (long)(value % range));
        }

        /// <summary>
        /// max is excluded, so RandomNumber(1000, 9999) returns 1000 through 9998.
        /// </summary>
        public int RandomNumber(int min, int max)
        {
            return NextInt(min, max);
        }
        public string RandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();
            char ch;
            for (int i = 0; i < size; i++)
            {
                // NextInt(0, 26) gives 0 to 25, so 65 plus that value is a capital letter from 'A'
                // to 'Z'. A size of zero or less yields an empty string.
                ch = Convert.ToChar(65 + NextInt(0, 26));
                builder.Append(ch);
            }
            if (lowerCase)
                return builder.ToString().ToLower();
            return builder.ToString();
        }
        /// <summary>
        /// Builds 4 lowercase letters, then a number from 1000 to 9998, then 2 uppercase letters,
        /// for example "kqzd4821MX", which is always 10 characters.
        /// </summary>
        public string RandomPassword()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(RandomString(4, true));
            builder.Append(RandomNumber(1000, 9999));
            builder.Append(RandomString(2, false));
            return builder.ToString();
        }
    }
}
