// Stand-in for Genesis Studio's building library (another product of the Genesis tool family that
// cannot be had here). It keeps a small JSON registry of building folders under the user's local
// application data; only the members Genesis Validator calls exist.
using System.Diagnostics;
using System.Text.Json;

namespace Genesis.Studio.Core;

public static class StudioBuildingLibrary
{
    public sealed record Entry(string Name, string Folder, DateTimeOffset AddedAtUtc);

    private sealed record RegisteredBuilding(string Name, string Folder, bool Validated, DateTimeOffset AddedAtUtc);

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Genesis", "Studio", "Buildings");

    private static string RegistryPath => Path.Combine(Root, "library.json");

    /// <summary>Registered buildings of one kind whose folders still exist, newest first.</summary>
    public static IReadOnlyList<Entry> List(bool validated) => Read()
        .Where(item => item.Validated == validated && Directory.Exists(item.Folder))
        .OrderByDescending(item => item.AddedAtUtc)
        .Select(item => new Entry(item.Name, item.Folder, item.AddedAtUtc))
        .ToArray();

    /// <summary>A new, not yet existing folder under the library root. The stand-in launches nothing after a save.</summary>
    public static string NewSaveLocation(bool launchAfterSave) =>
        Path.Combine(Root, "Validated", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>Adds or replaces the entry for a folder.</summary>
    public static void Register(string folder, bool validated, string? name)
    {
        folder = Path.GetFullPath(folder);
        var items = Read().Where(item => !string.Equals(item.Folder, folder, StringComparison.OrdinalIgnoreCase)).ToList();
        items.Add(new RegisteredBuilding(name ?? Path.GetFileName(folder), folder, validated, DateTimeOffset.UtcNow));
        Directory.CreateDirectory(Root);
        File.WriteAllText(RegistryPath, JsonSerializer.Serialize(items));
    }

    private static List<RegisteredBuilding> Read() => File.Exists(RegistryPath)
        ? JsonSerializer.Deserialize<List<RegisteredBuilding>>(File.ReadAllText(RegistryPath)) ?? []
        : [];
}

public static class StudioToolHandoff
{
    /// <summary>
    /// Opens an installed Genesis tool with a path. A tool counts as installed when
    /// <c>&lt;Studio&gt;/Tools/&lt;toolId&gt;.path</c> names an existing program; otherwise false.
    /// </summary>
    public static bool TryOpen(string toolId, string path)
    {
        var registration = Path.Combine(Path.GetDirectoryName(StudioBuildingLibrary.Root)!, "Tools", toolId + ".path");
        var program = File.Exists(registration) ? File.ReadAllText(registration).Trim() : null;
        if (string.IsNullOrEmpty(program) || !File.Exists(program)) return false;
        using var process = Process.Start(new ProcessStartInfo(program) { ArgumentList = { path }, UseShellExecute = false });
        return process is not null;
    }
}

public static class SboxInstallation
{
    /// <summary>Lets the operating system open the .sbproj with the s&amp;box it has registered for it.</summary>
    public static ProcessStartInfo ProjectStartInfo(string projectPath) =>
        new(Path.GetFullPath(projectPath)) { UseShellExecute = true };
}
