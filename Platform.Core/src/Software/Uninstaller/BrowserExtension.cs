/*
 * Turns the JSON files found in browser profiles into BrowserExtension records, reading only the
 * text it is given. Chromium builds one record from a manifest and resolves placeholder names
 * through a caller-supplied lookup, which LocaleMessage can answer from a messages.json catalogue.
 * ChromiumEnabledStates reads a Preferences file into an id-to-enabled map, whose values can be
 * passed as Chromium's enabled flag, since a manifest carries no on/off state. Firefox reads every
 * add-on from extensions.json in a single pass. Malformed JSON gives null or an empty result
 * instead of a JsonException.
 */
using System.Text.Json;

namespace Platform.Core.Software.Uninstaller;

/// <summary>An extension installed into a browser's profile.</summary>
public sealed record BrowserExtension(BrowserKind Browser, string Profile, string Id, string Name,
                                      string? Version, bool Enabled, string Source);

/// <summary>
/// Reads the extension registries out of Chromium and Firefox profiles -
/// read-only.
/// </summary>
public static class BrowserExtensionParser
{
    /// <summary>
    /// A Chromium extension from its manifest JSON, resolving
    /// <c>__MSG_key__</c> names through <paramref name="localeMessages"/>
    /// (the manifest's default_locale message catalogue).
    /// </summary>
    public static BrowserExtension? Chromium(BrowserKind browser, string profile, string id,
                                             string manifestJson,
                                             Func<string, string?> localeMessages,
                                             bool enabled = true)
    {
        try
        {
            using var doc = JsonDocument.Parse(manifestJson);
            var root = doc.RootElement;
            // A manifest whose root is an array or scalar is not an extension, so it yields null
            // rather than a nameless record.
            if (root.ValueKind != JsonValueKind.Object) return null;
            var name = root.TryGetProperty("name", out var nm)
                       && nm.ValueKind == JsonValueKind.String ? nm.GetString() : null;
            // A record is never built without a name: a missing, non-string or blank name gives
            // null.
            if (string.IsNullOrWhiteSpace(name)) return null;

            if (name.StartsWith("__MSG_", StringComparison.Ordinal)
                && name.EndsWith("__", StringComparison.Ordinal))
            {
                // Strips the six-character prefix and two-character suffix, so "__MSG_appName__"
                // becomes the key "appName".
                var key = name[6..^2];
                var resolved = localeMessages(key);
                // A blank or missing catalogue entry falls back to the id, so the name is never
                // left as a raw placeholder.
                name = string.IsNullOrWhiteSpace(resolved)
                    ? $"{id} (name in another language file)"
                    : resolved;
            }

            // Version stays null when it is absent or not a string.
            var version = root.TryGetProperty("version", out var v)
                          && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            return new BrowserExtension(browser, profile, id, name, version, enabled,
                "Extensions folder");
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// One message from a messages.json catalogue (the manifest may say
    /// <c>__MSG_key__</c>; the catalogue holds the text).
    /// </summary>
    public static string? LocaleMessage(string messagesJson, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(messagesJson);
            foreach (var entry in doc.RootElement.EnumerateObject())
            {
                // Keys match case-insensitively; an entry that matches but has no string message
                // does not end the scan, so a later match can still answer.
                if (!entry.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                if (entry.Value.TryGetProperty("message", out var msg)
                    && msg.ValueKind == JsonValueKind.String)
                    return msg.GetString();
            }
        }
        catch (JsonException) { }
        // Reached on no match, on a match without text, or on unparsable JSON.
        return null;
    }

    /// <summary>
    /// The enabled/disabled switches from a Chromium Preferences file -
    /// extensions whose switch is off still show, because the user owns
    /// them and the inventory should say so.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> ChromiumEnabledStates(
        string preferencesJson)
    {
        // Ids compare case-insensitively, so lookups ignore the id's letter case.
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(preferencesJson);
            // A file without extensions.settings gives an empty map, not an error.
            if (doc.RootElement.TryGetProperty("extensions", out var ext)
                && ext.TryGetProperty("settings", out var settings)
                && settings.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in settings.EnumerateObject())
                {
                    if (item.Value.ValueKind != JsonValueKind.Object) continue;
                    // Entries without a numeric state are left out, so a caller cannot tell them
                    // from unknown ids.
                    if (item.Value.TryGetProperty("state", out var state)
                        && state.ValueKind == JsonValueKind.Number)
                    {
                        // 1 = enabled; 0/2 = disabled (2 = terminated)
                        result[item.Name] = state.GetInt32() == 1;
                    }
                }
            }
        }
        catch (JsonException) { }
        return result;
    }

    /// <summary>Firefox extensions from extensions.json.</summary>
    public static IReadOnlyList<BrowserExtension> Firefox(string profile, string extensionsJson)
    {
        var list = new List<BrowserExtension>();
        try
        {
            using var doc = JsonDocument.Parse(extensionsJson);
            // No addons array means no extensions; the empty list is returned.
            if (!doc.RootElement.TryGetProperty("addons", out var addons)
                || addons.ValueKind != JsonValueKind.Array) return list;

            foreach (var a in addons.EnumerateArray())
            {
                // Only add-ons typed exactly "extension" are kept.
                if (Str("type", a) != "extension") continue;          // themes have no uninstaller
                // Add-ons in these locations ship with the browser and are skipped.
                if (Str("location", a) is
                    "app-system-defaults" or "app-builtin"
                    or "app-system-addons" or "app-builtin-addons") continue;
                var id = Str("id", a);
                // Without an id the add-on cannot be identified, so it is dropped.
                if (id is null) continue;

                var name = a.TryGetProperty("defaultLocale", out var loc)
                           && loc.ValueKind == JsonValueKind.Object
                           && loc.TryGetProperty("name", out var n)
                           && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                // A missing "active" counts as enabled; only an explicit false turns it off.
                var enabled = !a.TryGetProperty("active", out var act)
                              || act.ValueKind != JsonValueKind.False;
                // Example: active true but userDisabled true gives enabled && !userDisabled =
                // false.
                var userDisabled = a.TryGetProperty("userDisabled", out var ud)
                                   && ud.ValueKind == JsonValueKind.True;
                // A blank or missing defaultLocale name falls back to the id.
                list.Add(new BrowserExtension(BrowserKind.Firefox, profile, id,
                    string.IsNullOrWhiteSpace(name) ? id : name!, Str("version", a),
                    enabled && !userDisabled, "extensions.json"));
            }
        }
        catch (JsonException) { }
        return list;

        // Returns null when the property is missing or not a string, so callers test one value.
        static string? Str(string n, JsonElement o)
            => o.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
    }

    /// <summary>The management page for a browser.</summary>
    public static string ExtensionsPage(BrowserKind b) => b switch
    {
        BrowserKind.Edge => "edge://extensions",
        BrowserKind.Chrome => "chrome://extensions",
        _ => "about:addons",
    };
}
