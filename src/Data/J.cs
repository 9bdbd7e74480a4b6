using System.Text.Json;

namespace Nova.Data;

/// <summary>
/// The accessors of <see cref="JsonExtensions"/> as plain static methods, so a file can call them
/// unqualified through <c>using static Nova.Data.J</c>.
/// </summary>
public static class J
{
    public static JsonElement Parse(string json) => JsonExtensions.Parse(json);
    public static string? NullIfBlank(string? s) => s.NullIfBlank();
    public static string? Str(JsonElement e, string name) => e.Str(name);
    public static int? Int(JsonElement e, string name) => e.Int(name);
    public static long? Long(JsonElement e, string name) => e.Long(name);
    public static double? Dbl(JsonElement e, string name) => e.Dbl(name);
    public static bool Bool(JsonElement e, string name) => e.Bool(name);
    public static JsonElement? Obj(JsonElement e, string name) => e.Obj(name);
    public static IEnumerable<JsonElement> Arr(JsonElement e, string name) => e.Arr(name);
    public static string? FirstStr(JsonElement e, string name) => e.FirstStr(name);
}
