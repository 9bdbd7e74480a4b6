/*
 * Reads fields from parsed JSON without throwing on missing or mistyped values. Prop returns a
 * property only when the element is an object and the value exists and is not JSON null. The typed
 * accessors build on Prop, using the native JSON kind first and otherwise parsing Str's text with
 * the invariant culture. Parse clones the root so the returned element outlives its disposed
 * document.
 */
using System.Text.Json;

namespace Nova.Data;

/// <summary>Tolerant JSON access for the loosely-typed Jellyfin/Emby APIs — every accessor returns null/0 rather than throwing.</summary>
public static class JsonExtensions
{
    /// <summary>
    /// Returns null in three cases alike: the element is not an object, the name is missing, or the
    /// value is JSON null.
    /// </summary>
    public static JsonElement? Prop(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? v : null;

    /// <summary>Strings and numbers both come back as "id"-style values depending on the server.</summary>
    public static string? Str(this JsonElement e, string name)
    {
        if (e.Prop(name) is not { } v) return null;
        var s = v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
        // Blank strings, objects and arrays all come back as null, so "" reads the same as a
        // missing field.
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    public static string Str(this JsonElement e, string name, string fallback) => e.Str(name) ?? fallback;

    public static int? Int(this JsonElement e, string name)
    {
        if (e.Prop(name) is not { } v) return null;
        // A number that fits in Int64 is cast to int. A fractional number fails TryGetInt64 and is
        // truncated by the double path, so 3.7 gives 3. A string such as "42" falls through to
        // parsing Str's text.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)) return (int)l;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return (int)d;
        return int.TryParse(e.Str(name), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    public static long? Long(this JsonElement e, string name)
    {
        if (e.Prop(name) is not { } v) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)) return l;
        return long.TryParse(e.Str(name), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    public static double? Dbl(this JsonElement e, string name)
    {
        if (e.Prop(name) is not { } v) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        // String values are parsed with NumberStyles.Float, so "1e3" gives 1000.
        return double.TryParse(e.Str(name), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    /// <summary>
    /// Anything not recognised reads as false, including a missing field, null, and strings like
    /// "yes" or "TRUE".
    /// </summary>
    public static bool Bool(this JsonElement e, string name) =>
        e.Prop(name) is { } v && v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.GetDouble() != 0,
            JsonValueKind.String => v.GetString() is "1" or "true" or "True",
            _ => false
        };

    public static JsonElement? Obj(this JsonElement e, string name) =>
        e.Prop(name) is { ValueKind: JsonValueKind.Object } o ? o : null;

    public static IEnumerable<JsonElement> Arr(this JsonElement e, string name) =>
        e.Prop(name) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : default(JsonElement.ArrayEnumerator);

    public static string? FirstStr(this JsonElement e, string name)
    {
        // Skips non-string and blank items and returns the first usable string, or null if the
        // array is missing or has none.
        foreach (var v in Arr(e, name))
            if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())) return v.GetString();
        return null;
    }

    public static JsonElement Parse(string json)
    {
        // AllowTrailingCommas accepts input like [1,2,], but malformed JSON still throws. Clone is
        // required because the document is disposed when this method returns.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
        return doc.RootElement.Clone();
    }

    public static string? NullIfBlank(this string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
