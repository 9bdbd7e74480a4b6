namespace Nova.Data;

/// <summary>
/// Two places, because two different things need to survive (or not) differently. Roaming travels with a
/// domain account - fine for settings but not for thousands of cached posters. The cache lives
/// in Local; everything settings-shaped lives in Roaming.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Testing and portable use - point <c>NOVA_DATA_DIR</c> at a folder and every store reads and writes
    /// under it instead of Roaming/Local.
    /// </summary>
    private static readonly string? Override = J.NullIfBlank(
        Environment.GetEnvironmentVariable("NOVA_DATA_DIR"));

    /// Every store creates its own directory when it is first built.
    private static string Dir(string root, string name)
    {
        var p = Path.Combine(root, name);
        // CreateDirectory does nothing if the folder already exists, so this is safe to run on
        // every start.
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>
    /// These are evaluated once, during static initialisation, so changing NOVA_DATA_DIR after the
    /// first use has no effect.
    /// </summary>
    public static string Roaming { get; } = Override != null
        ? Dir(Override, "roaming")
        : Dir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NovaIPTV");
    public static string Local { get; } = Override != null
        ? Dir(Override, "local")
        : Dir(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovaIPTV");
    public static string ImageCache { get; } = Dir(Local, "image_cache");

    /// <summary>Write to a sibling and replace, so a process killed mid-write leaves the previous file
    /// intact rather than a truncated one that parses as nothing.</summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        // Uses a fixed temp name, so two writers to the same path at once can interfere with each
        // other; Settings.Save serialises its own writes with a lock.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);
    }
}
