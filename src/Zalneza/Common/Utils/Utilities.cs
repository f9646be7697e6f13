using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalneza.Common.Utils
{
    /// <summary>
    /// Helpers shared by the service: command parameters, character filters, phone, card and
    /// routing number rules, hashes, compression and the stored data's encryption.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Adds a named parameter to the command; a null value goes as DBNull. The name may come
        /// with or without its leading '@'.
        /// </summary>
        public static void AttachParam(this IDbCommand command, string name, object value, DbType type)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name.StartsWith("@") ? name : "@" + name;
            parameter.DbType = type;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        #region Filters

        private static string Keep(string text, string pattern)
        {
            return text == null ? null : Regex.Replace(text, pattern, string.Empty);
        }

        public static string IntegerFilter(string text) { return Keep(text, "[^0-9]"); }

        public static string FloatFilter(string text) { return Keep(text, "[^0-9.\\-]"); }

        public static string AlphaFilter(string text) { return Keep(text, "[^A-Za-z]"); }

        public static string AlphaNumericFilter(string text) { return Keep(text, "[^A-Za-z0-9]"); }

        public static string NameFilter(string text) { return Keep(text, "[^A-Za-z .'\\-]"); }

        public static string EmailFilter(string text) { return Keep(text, "[^A-Za-z0-9@._+\\-]"); }

        public static string TextIdentityFilter(string text) { return Keep(text, "[^A-Za-z0-9._\\-]"); }

        public static string TextIdentityWithSpacesFilter(string text) { return Keep(text, "[^A-Za-z0-9 ._\\-]"); }

        public static string PreferenceNameFilter(string text) { return Keep(text, "[^A-Za-z0-9_\\-]"); }

        /// <summary>
        /// Reduces a stored flag (1/0, true/false, yes/no) to "True" or "False".
        /// </summary>
        public static string BooleanFilter(string text)
        {
            string value = (text ?? string.Empty).Trim().ToLower();
            return (value == "1" || value == "true" || value == "yes" || value == "y") ? bool.TrueString : bool.FalseString;
        }

        #endregion

        #region Phone, card and routing numbers

        /// <summary>
        /// Writes a 10-digit number (or 11 digits after a leading 1) as (555) 123-4567; other
        /// numbers come back unchanged.
        /// </summary>
        public static string FormatPhone(string phone)
        {
            string digits = IntegerFilter(phone);
            if (digits == null) { return phone; }
            if (digits.Length == 11 && digits.StartsWith("1")) { digits = digits.Substring(1); }
            if (digits.Length != 10) { return phone; }
            return string.Format("({0}) {1}-{2}", digits.Substring(0, 3), digits.Substring(3, 3), digits.Substring(6));
        }

        /// <summary>
        /// A card number has 12 to 19 digits and passes the Luhn check.
        /// </summary>
        public static bool IsValidCreditCardNumber(string number)
        {
            string digits = IntegerFilter(number);
            if (string.IsNullOrEmpty(digits) || digits.Length < 12 || digits.Length > 19) { return false; }
            int sum = 0;
            for (int i = 0; i < digits.Length; i++) {
                int d = digits[digits.Length - 1 - i] - '0';
                if (i % 2 == 1) { d *= 2; if (d > 9) { d -= 9; } }
                sum += d;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// Masks every character but the last four with '*'.
        /// </summary>
        public static string ObfuscateCardOrBankNumber(string number)
        {
            if (string.IsNullOrEmpty(number) || number.Length <= 4) { return number; }
            return new string('*', number.Length - 4) + number.Substring(number.Length - 4);
        }

        /// <summary>
        /// Names the card issuer from the number's leading digits.
        /// </summary>
        public static string AcquireCardType(string number)
        {
            string digits = IntegerFilter(number) ?? string.Empty;
            if (Regex.IsMatch(digits, "^3[47]")) { return "American Express"; }
            if (Regex.IsMatch(digits, "^4")) { return "Visa"; }
            if (Regex.IsMatch(digits, "^(5[1-5]|2[2-7])")) { return "MasterCard"; }
            if (Regex.IsMatch(digits, "^(6011|65|64[4-9])")) { return "Discover"; }
            return "Unknown";
        }

        /// <summary>
        /// An ABA routing number has nine digits whose weighted sum (3, 7, 1) is a multiple of ten.
        /// </summary>
        public static bool IsValidRoutingNumber(string number)
        {
            if (number == null || !Regex.IsMatch(number, "^[0-9]{9}$")) { return false; }
            int[] weights = { 3, 7, 1 };
            int sum = 0;
            for (int i = 0; i < 9; i++) { sum += (number[i] - '0') * weights[i % 3]; }
            return sum % 10 == 0;
        }

        #endregion

        #region Hashes

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// A one-way hash of a secret, salted with the client it belongs to.
        /// </summary>
        public static string GenerateHash(string text, object clientId)
        {
            using (SHA256 sha = SHA256.Create()) {
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", clientId, text))));
            }
        }

        /// <summary>
        /// The lower-case hex SHA-1 of the parts joined together.
        /// </summary>
        public static string SHA1Hash(params string[] parts)
        {
            using (SHA1 sha = SHA1.Create()) {
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Concat(parts))));
            }
        }

        #endregion

        #region Compression

        public static string Compress(string text)
        {
            if (text == null) { return null; }
            using (MemoryStream output = new MemoryStream()) {
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress)) {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    zip.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string Decompress(string text)
        {
            if (string.IsNullOrEmpty(text)) { return text; }
            using (GZipStream zip = new GZipStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }

        #endregion

        #region Stored data encryption

        /// <summary>
        /// A configured key is kept base64-encoded; this gives its pass phrase.
        /// </summary>
        public static string Decode(string key)
        {
            if (string.IsNullOrEmpty(key)) { return key; }
            return Encoding.UTF8.GetString(Convert.FromBase64String(key));
        }

        /// <summary>
        /// Decrypts a stored number: base64 of a 16-byte IV followed by AES-256-CBC cipher text,
        /// whose key is the SHA-256 of the pass phrase.
        /// </summary>
        public static string Decode(string cipherText, string passPhrase)
        {
            if (string.IsNullOrEmpty(cipherText)) { return cipherText; }
            byte[] data = Convert.FromBase64String(cipherText);
            using (SHA256 sha = SHA256.Create())
            using (Aes aes = Aes.Create()) {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(passPhrase ?? string.Empty));
                aes.IV = data.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) {
                    byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        #endregion
    }
}
