/*
 * Hashes passwords with PBKDF2-SHA256 into self-describing text of iterations, salt and hash, and
 * checks a password against such text. HashPassword draws a random salt and stores the parameters
 * it used. ValidatePassword therefore rereads the iteration count and hash length from the stored
 * text rather than from the constants.
 */
using System;
using System.Security.Cryptography;

namespace Syncfusion.Server.Base.Encryption
{
    public static class PasswordHash
    {
        private const int Iterations = 10000;
        private const int SaltSize = 16;
        private const int HashSize = 32;

        public static string HashPassword(string password)
        {
            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            // Format is "10000:<base64 salt>:<base64 hash>"; the 16-byte salt and 32-byte hash
            // give 24 and 44 Base64 characters.
            return Iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Derive(password, salt, Iterations, HashSize));
        }

        public static bool ValidatePassword(string password, string correctHash)
        {
            var parts = correctHash?.Split(':');
            // Null inputs, a part count other than three, or a non-numeric or non-positive count
            // fail without throwing.
            if (password == null || parts == null || parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations < 1)
            {
                return false;
            }

            try
            {
                var expected = Convert.FromBase64String(parts[2]);
                var actual = Derive(password, Convert.FromBase64String(parts[1]), iterations, expected.Length);
                // Folds a length mismatch and every byte difference into one value and visits all
                // bytes instead of stopping at the first mismatch; actual is derived at expected's
                // length, so the lengths match.
                var difference = expected.Length ^ actual.Length;
                for (var i = 0; i < expected.Length; i++)
                {
                    difference |= expected[i] ^ actual[i];
                }

                // An empty stored hash would leave difference at 0, so it is rejected explicitly.
                return expected.Length > 0 && difference == 0;
            }
            catch (FormatException)
            {
                // Bad Base64 in the salt or hash part.
                return false;
            }
        }

        private static byte[] Derive(string password, byte[] salt, int iterations, int size)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(size);
            }
        }
    }
}
