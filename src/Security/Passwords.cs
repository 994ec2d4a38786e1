/*
 * Hashes passwords with PBKDF2, checks them against stored hashes and makes random letter strings.
 * CreateHash draws a random salt, derives a 24-byte key over 100000 iterations, and joins the
 * count, the Base64 salt and the Base64 key with a separator from the resource table.
 * ValidatePassword reads text split on ':' into those three fields, recomputes the key with the
 * stored count and salt, and compares it with SlowEquals.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace elnoTo.Security
{
    /// <summary>
    /// General song and dance about passwords.
    /// </summary>
    public static class PasswordUtils
    {
        public const int SALT_BYTE_SIZE = 24;
        public const int HASH_BYTE_SIZE = 24;
        public const int PBKDF2_ITERATIONS = 100000;

        public const int ITERATION_INDEX = 0;
        public const int SALT_INDEX = 1;
        public const int PBKDF2_INDEX = 2;

        /// <summary>
        /// Returns a PBKDF2 hash for the given password.
        /// </summary>
        public static string CreateHash(string password)
        {
            // 24 random bytes become 32 Base64 characters, as does the 24-byte hash, so the result
            // is the count followed by two 32-character fields, each after a separator.
            RNGCryptoServiceProvider csprng = new RNGCryptoServiceProvider();
            byte[] salt = new byte[SALT_BYTE_SIZE];
            csprng.GetBytes(salt);

            byte[] hash = Pbkdf2(password, salt, PBKDF2_ITERATIONS, HASH_BYTE_SIZE);

            object[] parts = new object[]
            {
                PBKDF2_ITERATIONS,
                EmbeddedResourceLoader.GetCachedString(15877),
                Convert.ToBase64String(salt),
                EmbeddedResourceLoader.GetCachedString(15877),
                Convert.ToBase64String(hash),
            };

            return string.Concat(parts);
        }

        /// <summary>
        /// Validates password with hashedpassword hash.
        /// </summary>
        public static bool ValidatePassword(string password, string correctHash)
        {
            char[] delimiter = new char[1] { ':' };
            // Fewer than three parts returns false, while a non-numeric count or bad Base64 throws
            // FormatException instead.
            string[] split = correctHash.Split(delimiter);

            if (split.Length < 3)
                return false;

            int iterations = int.Parse(split[ITERATION_INDEX]);
            byte[] salt = Convert.FromBase64String(split[SALT_INDEX]);
            byte[] hash = Convert.FromBase64String(split[PBKDF2_INDEX]);

            // The output length follows the stored hash, so hashes made with another
            // HASH_BYTE_SIZE still validate.
            byte[] testHash = Pbkdf2(password, salt, iterations, hash.Length);

            return SlowEquals(hash, testHash);
        }

        /// <summary>
        /// Compares two byte arrays.
        /// </summary>
        private static bool SlowEquals(byte[] first, byte[] second)
        {
            // Different lengths already make diff non-zero, and the loop ORs in every byte
            // difference without stopping early, so the time taken does not depend on where the
            // first mismatch lies.
            uint diff = (uint)(first.Length ^ second.Length);

            for (int index = 0; index < first.Length && index < second.Length; index++)
            {
                diff = (uint)((int)diff | (first[index] ^ second[index]));
            }

            return diff == 0u;
        }

        /// <summary>
        /// Hash A Password With Salt Iterations.
        /// </summary>
        private static byte[] Pbkdf2(string password, byte[] salt, int iterations, int outputBytes)
        {
            // Rfc2898DeriveBytes uses HMAC-SHA1 by default, and setting IterationCount replaces
            // its default of 1000.
            Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt);
            pbkdf2.IterationCount = iterations;

            return pbkdf2.GetBytes(outputBytes);
        }

        /// <summary>
        /// Seeded once from the clock when the class is first used, and shared by every
        /// RandomString call.
        /// </summary>
        private static Random random = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// Generate a random string. (Not a password.)
        /// </summary>
        public static string RandomString(int size)
        {
            var builder = new StringBuilder();

            for (int index = 0; index < size; index++)
            {
                // Uses the same mapping as CertificateHelper.RandomLetters, scaling [0, 1) to 65
                // through 90, so only 'A' to 'Z' appear.
                char letter = Convert.ToChar(Convert.ToInt32(Math.Floor(26d * random.NextDouble() + 65d)));
                builder.Append(letter);
            }

            return builder.ToString();
        }
    }
}
