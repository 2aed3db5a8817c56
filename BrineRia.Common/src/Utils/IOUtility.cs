using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// File and stream helpers.
    /// </summary>
    public static class IOUtility
    {
        /// <summary>
        /// <paramref name="name"/> usable as a file name: every character other than a letter, digit, '-', '_' or '.'
        /// becomes '_', and leading and trailing '_' are removed.
        /// </summary>
        public static string ConvertToSafeName(this string name)
        {
            if (name == null)
            {
                return null;
            }
            StringBuilder builder = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Non-ASCII letters and digits count too, so "é" is kept; "a b/c" becomes "a_b_c".
                builder.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            }
            // Only '_' is trimmed, so a name made only of replaced characters, such as "/ /",
            // becomes an empty string.
            return builder.ToString().Trim('_');
        }

        /// <summary>
        /// True if <paramref name="path"/> is an existing directory.
        /// </summary>
        public static bool IsDirectory(string path)
        {
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }

        /// <summary>
        /// The content of the file at <paramref name="path"/>.
        /// </summary>
        public static byte[] ReadAsByte(string path)
        {
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// The rest of <paramref name="stream"/>.
        /// </summary>
        public static byte[] ReadAsByte(Stream stream)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reads "key{separator}value" lines of a text file; empty lines and lines starting with
        /// <paramref name="comment"/> are skipped, keys and values are trimmed, a later key wins.
        /// </summary>
        public static IDictionary<string, string> ReadAsDictionary(string path, string separator, string comment)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                // The comment prefix is checked after trimming and ordinally, so indented comment
                // lines are skipped too.
                if (text.Length == 0 || (!string.IsNullOrEmpty(comment) && text.StartsWith(comment, StringComparison.Ordinal)))
                {
                    continue;
                }
                string key;
                string value;
                if (!StringUtility.Split2Parts(text, separator, out key, out value))
                {
                    // A line that Split2Parts cannot split still adds an entry, with an empty
                    // value.
                    value = string.Empty;
                }
                // Indexer assignment, so a repeated key overwrites rather than throws.
                result[key] = value;
            }
            return result;
        }

        /// <summary>
        /// Writes the rest of <paramref name="stream"/> to the file <paramref name="path"/> (replacing it).
        /// </summary>
        public static void SaveAsFile(Stream stream, string path)
        {
            // FileMode.Create truncates an existing file; copying starts at the stream's current
            // position.
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(file);
            }
        }
    }
}
