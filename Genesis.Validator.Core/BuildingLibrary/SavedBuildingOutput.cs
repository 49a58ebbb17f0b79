/*
 * Records a SHA-256 inventory of a folder's files as a JSON receipt stored inside that folder, and
 * later deletes the folder only if its contents still match. Record writes the receipt, or
 * verifies one that already exists. Verify reads the receipt back and checks the schema, the
 * recorded folder path and the file list. Delete first refuses any folder that overlaps a
 * protected source, then verifies, then deletes. Link checks run on the root, on each entry and on
 * every ancestor of those paths.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Records an offline saved-building folder's exact file contents so a later Validator
/// delete command can consent to removing only that completed output.
/// </summary>
public static class SavedBuildingOutput
{
    public const string ReceiptName = "validator-output.json";

    public static bool Overlaps(string first, string second)
    {
        // The appended separator stops sibling prefixes from matching: C:\out and C:\output become
        // C:\out\ and C:\output\, which do not overlap, while C:\out\ and C:\out\a\ do.
        var firstPath = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var secondPath = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return firstPath.StartsWith(secondPath, StringComparison.OrdinalIgnoreCase) ||
            secondPath.StartsWith(firstPath, StringComparison.OrdinalIgnoreCase);
    }

    public static void RejectLinks(string path)
    {
        // Climbs from the full path through each parent, ending when GetDirectoryName returns null
        // past the root, so a link anywhere above the path is rejected too.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if (Directory.Exists(current) || File.Exists(current))
            {
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Linked folders and files cannot be used for saved output.");
                }
            }
        }
    }

    private static OutputFile[] Inventory(string root)
    {
        RejectLinks(root);
        var files = new List<OutputFile>();
        void Walk(string folder)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
            {
                RejectLinks(entry);
                if (Directory.Exists(entry))
                {
                    Walk(entry);
                    continue;
                }

                // The receipt is skipped so that writing it into the folder does not change the
                // inventory it describes.
                if (entry == Path.Combine(root, ReceiptName))
                {
                    continue;
                }

                using var stream = File.OpenRead(entry);
                files.Add(new OutputFile(Path.GetRelativePath(root, entry), Convert.ToHexString(SHA256.HashData(stream))));
            }
        }

        Walk(root);
        // Ordinal sorting makes the array order independent of enumeration order, which lets
        // Verify compare it element by element with SequenceEqual.
        return files.OrderBy(static file => file.Path, StringComparer.Ordinal).ToArray();
    }

    public static void Record(string folder, string? finalFolder = null)
    {
        folder = Path.GetFullPath(folder);
        var receiptPath = Path.Combine(folder, ReceiptName);
        // With a receipt already present, the existing inventory is checked instead of being
        // overwritten, and a mismatch throws.
        if (File.Exists(receiptPath))
        {
            Verify(folder);
            return;
        }

        var files = Inventory(folder);
        if (files.Length == 0)
        {
            throw new InvalidDataException("No saved building files were found.");
        }

        // CreateNew throws if a receipt file appears between the existence check and this write.
        using var stream = new FileStream(receiptPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(
            stream,
            new Receipt(1, Path.GetFullPath(finalFolder ?? folder), files));
    }

    public static Receipt Verify(string folder)
    {
        folder = Path.GetFullPath(folder);
        RejectLinks(folder);
        var receiptPath = Path.Combine(folder, ReceiptName);
        RejectLinks(receiptPath);
        var receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(receiptPath));
        if (receipt is null || receipt.SchemaVersion != 1 || receipt.Files is null || receipt.Files.Count == 0 ||
            !string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), receipt.Folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("This folder is not the saved Validator output recorded here.");
        }

        var actual = Inventory(folder);
        // Records compare by value, so any added, missing, renamed or re-hashed file fails the
        // check.
        if (!actual.SequenceEqual(receipt.Files))
        {
            throw new InvalidDataException("The saved folder contains changed or additional files. It has been kept.");
        }

        return receipt;
    }

    public static void Delete(string folder, params string[] protectedSources)
    {
        folder = Path.GetFullPath(folder);
        // Blank protected entries are ignored; any other entry that contains the folder or lies
        // inside it blocks deletion.
        if (protectedSources.Any(source => !string.IsNullOrWhiteSpace(source) && Overlaps(folder, source)))
        {
            throw new InvalidDataException("The source building is protected and cannot be deleted.");
        }

        Verify(folder);
        Directory.Delete(folder, recursive: true);
    }

    public sealed record OutputFile(string Path, string Sha256);

    public sealed record Receipt(int SchemaVersion, string Folder, IReadOnlyList<OutputFile> Files);
}
