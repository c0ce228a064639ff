/*
 * Builds an order-independent SHA-256 fingerprint from key/value pairs. Each pair becomes a
 * length-prefixed token. GetHash sorts the tokens ordinally, length-prefixes them again, and
 * hashes the UTF-8 text to uppercase hex. The constructor's kind is always one of the tokens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace myCollections.BL.Imports {
    internal sealed class CanonicalFingerprint {
        private readonly List<string> _tokens = new List<string>();

        public CanonicalFingerprint(string kind) {
            Add("Kind", kind);
        }

        public void Add(string key, string value) {
            // Length prefixes keep boundaries unambiguous: key "ab" with value "c" gives
            // "2:ab1:c", which differs from "1:a2:bc".
            _tokens.Add(Encode(key) + Encode(value ?? string.Empty));
        }

        public void AddBool(string key, bool value) {
            Add(key, value ? "1" : "0");
        }

        public void AddInt(string key, int value) {
            Add(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void AddNullableInt(string key, int? value) {
            Add(key, value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "<null>");
        }

        public void AddDate(string key, DateTime? value) {
            // Only the calendar date counts, so values on the same day with different times match.
            Add(key, value.HasValue ? value.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "<null>");
        }

        public void AddBytes(string key, byte[] value) {
            // The token holds the data's hash, not the raw bytes, so null and empty arrays give
            // the same token.
            Add(key, Convert.ToHexString(SHA256.HashData(value ?? Array.Empty<byte>())));
        }

        public void AddCollection(string key, IEnumerable<string> values) {
            // Items are sorted so that input order does not change the hash. Null items count as
            // empty strings.
            string[] normalized = (values ?? Enumerable.Empty<string>())
                .Select(item => item ?? string.Empty)
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToArray();
            Add(key + ".Count", normalized.Length.ToString(CultureInfo.InvariantCulture));
            foreach (string item in normalized)
                Add(key + ".Item", item);
        }

        public string GetHash() {
            // Sorting makes the order of Add calls irrelevant. Repeated GetHash calls give the
            // same hash.
            _tokens.Sort(StringComparer.Ordinal);
            string payload = string.Concat(_tokens.Select(Encode));
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        }

        private static string Encode(string value) {
            string safeValue = value ?? string.Empty;
            return safeValue.Length.ToString(CultureInfo.InvariantCulture) + ":" + safeValue;
        }
    }
}
