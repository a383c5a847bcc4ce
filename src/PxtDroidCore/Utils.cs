/*
 * Gathers three helpers: encryption of a session string, a readable file size, and JsonValue, a
 * reader over System.Text.Json where every lookup on an absent or wrongly typed value yields null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Resources;

namespace PxtDroidCore
{
    public static class Utils
    {
        /// <summary>
        /// AES-256-CBC (PKCS7) of the UTF-8 text under the library's session key (SHA-256 of a hidden string);
        /// the result is Base64 of the 16-byte random IV followed by the cipher text.
        /// </summary>
        public static string EncryptSessionString(string text)
        {
            using (var aes = Aes.Create())
            {
                // The key is derived again on each call; SHA-256 always gives 32 bytes, which
                // selects AES-256.
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(StringDecoder.DecodeString(8112)));
                // A fresh IV per call makes two encryptions of the same text differ.
                aes.GenerateIV();
                // Null text counts as empty, which still yields one 16-byte padding block, so the
                // Base64 result is 44 characters.
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? string.Empty), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        /// <summary>A size in words, e.g. 1536 -> "1.5 KB", 1572864 -> "1.5 MB".</summary>
        public static string GetFileSizeInWord(long size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            var unit = 0;
            // The TB cap makes 2^50 bytes print as "1024 TB"; negative sizes never divide and stay
            // in bytes.
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // 1075 bytes is 1.0498 KB, which "0.#" prints as "1 KB".
            return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }

    /// <summary>A read-only JSON value; members of absent or mismatched values give null.</summary>
    public class JsonValue
    {
        /// <summary>
        /// Get returns this for any miss and, when called on it, returns it again, so chains like
        /// Get("a").Get("b") never throw.
        /// </summary>
        static readonly JsonValue Missing = new JsonValue(default(JsonElement), false);
        readonly JsonElement element;
        readonly bool present;

        JsonValue(JsonElement element, bool present)
        {
            this.element = element;
            this.present = present;
        }

        /// <summary>Throws JsonException on malformed text.</summary>
        public static JsonValue Parse(string json)
        {
            // Clone lets the root outlive the document disposed here.
            using (var doc = JsonDocument.Parse(json))
                return new JsonValue(doc.RootElement.Clone(), true);
        }

        public JsonValue Get(string name)
        {
            if (present && element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value))
                return new JsonValue(value, true);
            return Missing;
        }

        public List<JsonValue> AsArray()
        {
            if (!present || element.ValueKind != JsonValueKind.Array)
                return null;
            return element.EnumerateArray().Select(e => new JsonValue(e, true)).ToList();
        }

        public string AsString()
        {
            if (!present || element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined)
                return null;
            // Other kinds come back as raw JSON: 42 gives "42", true gives "true".
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }

        public int? AsInteger()
        {
            if (present && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var n))
                return n;
            // Fractional numbers such as 3.5 and numbers past Int32 give null; strings allow a
            // sign and surrounding white space, so " -7 " gives -7.
            if (present && element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return n;
            return null;
        }
    }
}
