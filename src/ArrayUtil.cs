/*
 * Static byte and text helpers: null-tolerant emptiness checks, copying, concatenation, splitting
 * and range comparison of byte arrays. They also provide a self-inverse XOR scramble, base32-style
 * conversion over a 32-symbol alphabet, hashed path-safe names, a wildcard-to-regex builder, and
 * URL and query assembly. ToText chains HashUtil with BytesToText.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Licensing
{
    internal static class ArrayUtil
    {
        /// <summary>
        /// Exactly 32 symbols, so each 5-bit value from 0 to 31 maps to one index.
        /// </summary>
        private const string KeyAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static bool IsNullOrEmpty(string text)
        {
            return text == null || text.Length == 0;
        }

        public static bool IsNullOrEmpty(Array array)
        {
            return array == null || array.Length == 0;
        }

        public static byte[] Copy(byte[] data)
        {
            return data == null ? null : (byte[])data.Clone();
        }

        /// <summary>
        /// Sizes the result first, then copies each part at its running offset. A null part throws,
        /// and an empty list gives an empty array.
        /// </summary>
        public static byte[] Concat(byte[][] parts)
        {
            int length = 0;
            foreach (byte[] part in parts)
            {
                length += part.Length;
            }
            byte[] result = new byte[length];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                Buffer.BlockCopy(part, 0, result, offset, part.Length);
                offset += part.Length;
            }
            return result;
        }

        /// <summary>
        /// headLength must lie between 0 and data.Length, or allocation or copying throws. Example:
        /// 10 bytes split at 4 give a 4-byte head and a 6-byte tail.
        /// </summary>
        public static void Split(byte[] data, out byte[] head, out byte[] tail, int headLength)
        {
            head = new byte[headLength];
            tail = new byte[data.Length - headLength];
            Buffer.BlockCopy(data, 0, head, 0, headLength);
            Buffer.BlockCopy(data, headLength, tail, 0, tail.Length);
        }

        /// <summary>
        /// Returns false for null arrays or ranges that run past either end. A count of 0 on valid
        /// arrays returns true.
        /// </summary>
        public static bool RangeEquals(byte[] first, int firstOffset, byte[] second, int secondOffset, int count)
        {
            if (first == null || second == null || first.Length < firstOffset + count || second.Length < secondOffset + count)
            {
                return false;
            }
            for (int index = 0; index < count; index++)
            {
                if (first[firstOffset + index] != second[secondOffset + index])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Mixes the bytes in place with a pattern that depends on their position only, so a
        /// second call restores them.
        /// </summary>
        public static void Scramble(byte[] data)
        {
            for (int index = 0; index < data.Length; index++)
            {
                // Example: index 0 XORs with 0xA5 and index 1 with 0xA5 ^ 0x1F = 0xBA.
                data[index] ^= (byte)(0xA5 ^ (index * 31));
            }
        }

        /// <summary>
        /// Reads base32 text (A-Z, 2-7), five bits a character; null for text outside it.
        /// </summary>
        public static byte[] TextToBytes(string text)
        {
            if (text == null)
            {
                return null;
            }
            // Trailing bits that do not fill a byte are dropped. Example: "74" gives 10 bits and a
            // length of 1.
            byte[] result = new byte[text.Length * 5 / 8];
            int buffer = 0, bits = 0, count = 0;
            foreach (char c in text)
            {
                int value = KeyAlphabet.IndexOf(c);
                if (value < 0)
                {
                    return null;
                }
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    // Example: "7" is 31 and "4" is 28. The buffer reaches 1020 with 10 bits, 1020
                    // >> 2 is 255, and one byte 0xFF results.
                    result[count++] = (byte)(buffer >> bits);
                }
            }
            return result;
        }

        public static string BytesToText(byte[] data)
        {
            StringBuilder text = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    text.Append(KeyAlphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0)
            {
                // Leftover bits are padded with zeros on the right. Example: 0xFF leaves 111 after
                // "7", and 11100 is 28, giving "4", so the text is "74".
                text.Append(KeyAlphabet[(buffer << (5 - bits)) & 31]);
            }
            return text.ToString();
        }

        /// <summary>
        /// A text that is safe in a file or registry path, made from the hash of the given text.
        /// </summary>
        public static string ToText(string text)
        {
            return BytesToText(HashUtil.ComputeHash(Encoding.UTF8.GetBytes(text), 32771u));
        }

        /// <summary>
        /// Turns a wildcard pattern (* and ?) into a regular expression over the whole text.
        /// </summary>
        public static string ToPattern(string wildcards)
        {
            // Example: "AB*" becomes "^AB.*$", because Regex.Escape turns * into \* first.
            return "^" + Regex.Escape(wildcards).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }

        public static string CombineUrl(string baseUrl, string action)
        {
            // Exactly one slash joins the parts. Example: "base/" and "/act" give "base/act".
            return baseUrl.TrimEnd('/') + "/" + action.TrimStart('/');
        }

        public static string BuildQuery(string[] names, string[] values)
        {
            StringBuilder query = new StringBuilder();
            for (int index = 0; index < names.Length; index++)
            {
                if (index > 0)
                {
                    query.Append('&');
                }
                // values must be at least as long as names. A null value is sent as empty.
                // Example: names {"a","b c"} and values {"1",null} give "a=1&b%20c=".
                query.Append(Uri.EscapeDataString(names[index])).Append('=').Append(Uri.EscapeDataString(values[index] ?? string.Empty));
            }
            return query.ToString();
        }
    }
}
