using System;
using System.Security.Cryptography;
using System.Text;

namespace BrineRia.Common.Security
{
    /// <summary>
    /// Makes random passwords.
    /// </summary>
    public static class RandomPasswordGenerator
    {
        private const string Characters = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!$%&*+-_=?";

        /// <summary>
        /// A password of <paramref name="length"/> characters drawn by a cryptographic random generator
        /// from letters, digits and a few symbols (without the look-alikes l, I, O, 0, 1).
        /// </summary>
        public static string Generate(int length)
        {
            // Zero gives an empty string. A negative length throws in the StringBuilder
            // constructor.
            StringBuilder builder = new StringBuilder(length);
            byte[] buffer = new byte[1];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                while (builder.Length < length)
                {
                    random.GetBytes(buffer);
                    // skip the top values so that every character is equally likely
                    if (buffer[0] < 256 - (256 % Characters.Length))
                    {
                        builder.Append(Characters[buffer[0] % Characters.Length]);
                    }
                }
            }
            return builder.ToString();
        }
    }
}
