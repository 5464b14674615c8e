/*
 * Checks a JSON hardware-definition document before use and throws InvalidDataException at the
 * first problem. Each entry is walked recursively to reject forbidden property names at any depth.
 * Then its probe fields are bounded: method, path, response size, timeout and match patterns. The
 * method returns normally only when every entry passes.
 */
namespace InternetFailover.Core;

public static class HardwareDefinitionValidator {
    /// <summary>
    /// These names are matched case-insensitively at any nesting level, so "Password" inside a
    /// nested object is also rejected.
    /// </summary>
    private static readonly HashSet<string> ForbiddenNames = new(StringComparer.OrdinalIgnoreCase) {
        "command", "script", "password", "credential", "token", "host", "hostname", "url", "headers", "body", "regex"
    };

    public static void Validate(System.Text.Json.JsonElement root) {
        // A missing entries property, a non-array or more than 4096 entries all fail before any
        // entry is read.
        if (!root.TryGetProperty("entries", out var entries) || entries.ValueKind != System.Text.Json.JsonValueKind.Array || entries.GetArrayLength() > 4096) {
            throw new InvalidDataException("Hardware definitions require a bounded entries array.");
        }

        foreach (var entry in entries.EnumerateArray()) {
            if (entry.ValueKind != System.Text.Json.JsonValueKind.Object) {
                throw new InvalidDataException("Hardware definition entries must be objects.");
            }

            Walk(entry);
            // An absent method is allowed, but a JSON null fails the pattern and is rejected.
            if (entry.TryGetProperty("method", out var method) && method.GetString() is not "GET" and not "HEAD") {
                throw new InvalidDataException("Hardware probes may use only GET or HEAD.");
            }
            if (entry.TryGetProperty("path", out var path)) {
                var value = path.GetString() ?? "";
                // Requires exactly one leading slash. A "//" prefix would be a host-relative
                // reference, and anything that parses as an absolute URI is also refused.
                if (!value.StartsWith('/') || value.StartsWith("//") || Uri.TryCreate(value, UriKind.Absolute, out _)) {
                    throw new InvalidDataException("Hardware probe paths must be local relative paths.");
                }
            }
            // 262,144 bytes is 256 KiB. GetInt32 throws on values that are not integers or are out
            // of range.
            if (entry.TryGetProperty("maximumResponseBytes", out var maximum) && (maximum.GetInt32() is < 1 or > 262_144)) {
                throw new InvalidDataException("Hardware probe response limit is unsafe.");
            }
            if (entry.TryGetProperty("timeoutMilliseconds", out var timeout) && (timeout.GetInt32() is < 100 or > 5_000)) {
                throw new InvalidDataException("Hardware probe timeout is unsafe.");
            }
            foreach (var field in new[] { "ouiPrefixes", "titleContains", "serverContains", "certificateContains" }) {
                // OUI prefixes are capped at 16 characters, and text patterns at 128.
                ValidatePatterns(entry, field, field == "ouiPrefixes" ? 16 : 128);
            }
        }
    }

    private static void Walk(System.Text.Json.JsonElement element) {
        if (element.ValueKind == System.Text.Json.JsonValueKind.Object) {
            foreach (var property in element.EnumerateObject()) {
                if (ForbiddenNames.Contains(property.Name)) {
                    throw new InvalidDataException($"Unsafe hardware definition field: {property.Name}.");
                }
                Walk(property.Value);
            }
        } else if (element.ValueKind == System.Text.Json.JsonValueKind.Array) {
            foreach (var child in element.EnumerateArray()) {
                Walk(child);
            }
        }
    }

    private static void ValidatePatterns(System.Text.Json.JsonElement entry, string name, int maximumLength) {
        if (!entry.TryGetProperty(name, out var value)) {
            return;
        }
        System.Text.Json.JsonElement[] values;
        if (value.ValueKind == System.Text.Json.JsonValueKind.String) {
            // A single string is treated as a one-item array; a real array may hold at most 32
            // items.
            values = [value];
        } else if (value.ValueKind == System.Text.Json.JsonValueKind.Array && value.GetArrayLength() <= 32) {
            values = value.EnumerateArray().ToArray();
        } else {
            throw new InvalidDataException($"{name} must be a bounded string array.");
        }
        foreach (var item in values) {
            if (item.ValueKind != System.Text.Json.JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()) || item.GetString()!.Length > maximumLength) {
                throw new InvalidDataException($"{name} contains an invalid pattern.");
            }
            if (name == "ouiPrefixes") {
                var text = item.GetString()!;
                var hexadecimal = text.Count(char.IsAsciiHexDigit);
                var nonSeparators = text.Count(c => !char.IsWhiteSpace(c) && c != ':' && c != '-');
                // Only hex digits plus whitespace, colon and hyphen are allowed. For example,
                // "00:1A:2B" has 6 hex digits out of 6 non-separators and passes, while "00:1A:2G"
                // has 5 of 6 and fails.
                if (hexadecimal != nonSeparators || hexadecimal is not (6 or 7 or 9)) {
                    throw new InvalidDataException("OUI prefixes must be valid MA-L, MA-M, or MA-S hexadecimal prefixes.");
                }
            }
        }
    }
}
