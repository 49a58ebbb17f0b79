/*
 * Removes one managed building, found by id, from the asset tree under a "gv" folder: its
 * candidate directory, its catalog entry, and the active-candidate and status files when they name
 * it. Delete checks the id format and stops when more than one directory or catalog entry carries
 * the id. It then saves the three JSON files as text before changing anything. The directory is
 * moved aside, the catalog is rewritten through a temp file, and matching files are deleted; if a
 * step throws, the saved text is written back and the directory moved home. Listed I/O, JSON and
 * argument errors become a failed result.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Genesis.Validator.Intake;

public static partial class ManagedBuildingDeletion
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static ManagedBuildingDeletionResult Delete(string assetsRoot, string candidateId)
    {
        // The id must be lowercase letter or digit runs joined by single '.', '_' or '-':
        // "tower-a.v2" passes, while "Tower" and "a..b" fail.
        if (string.IsNullOrWhiteSpace(assetsRoot) || string.IsNullOrWhiteSpace(candidateId) ||
            !CandidateIdPattern().IsMatch(candidateId))
            return Failed(candidateId, "The managed building id or Validator assets path is invalid.");

        var validatorRoot = Path.Combine(Path.GetFullPath(assetsRoot), "gv");
        var candidatesRoot = Path.Combine(validatorRoot, "candidates");
        var catalogPath = Path.Combine(validatorRoot, "library", "buildings.catalog.json");
        var activeCandidatePath = Path.Combine(validatorRoot, "active-candidate.json");
        var ingestStatusPath = Path.Combine(validatorRoot, "validator-status.json");

        try
        {
            // Folders match by the id inside their candidate.json, not by folder name.
            var candidateDirectories = FindCandidateDirectories(candidatesRoot, candidateId);
            if (candidateDirectories.Count > 1)
                return Failed(candidateId, "Deletion stopped because more than one managed candidate has this id.");

            var catalog = ReadCatalog(catalogPath);
            var buildings = catalog?["buildings"]?.AsArray();
            // A missing catalog is allowed; an existing one needs schemaVersion 1 and a buildings
            // array.
            if (catalog is not null && (catalog["schemaVersion"]?.GetValue<int>() != 1 || buildings is null))
                return Failed(candidateId, "Deletion stopped because the managed building catalog is invalid.");
            var matchingCatalogEntries = buildings?
                                             .Where(node => string.Equals(node?["id"]?.GetValue<string>(),
                                                 candidateId, StringComparison.Ordinal))
                                             .ToArray()
                                         ?? [];
            if (matchingCatalogEntries.Length > 1)
                return Failed(candidateId, "Deletion stopped because the catalog contains duplicate building ids.");
            // Either piece alone is enough to go on, so a directory without a catalog entry, or
            // the reverse, can still be removed.
            if (candidateDirectories.Count == 0 && matchingCatalogEntries.Length == 0)
                return Failed(candidateId, "The selected managed building no longer exists. Refresh the registry.");

            // Null marks an absent file, so a rollback deletes a file that did not exist before.
            var catalogBackup = ReadOptionalFile(catalogPath);
            var activeBackup = ReadOptionalFile(activeCandidatePath);
            var statusBackup = ReadOptionalFile(ingestStatusPath);
            // These checks run before any change, so the flags describe the starting state.
            var activeMatched = JsonFileMatches(activeCandidatePath, candidateId);
            var ingestMatched = JsonFileMatches(ingestStatusPath, candidateId);
            string? stagedDirectory = null;
            try
            {
                if (candidateDirectories.Count == 1)
                {
                    // Renaming instead of deleting keeps the directory recoverable until every
                    // other step has succeeded.
                    stagedDirectory = Path.Combine(validatorRoot, $".deleting-{Guid.NewGuid():N}");
                    Directory.Move(candidateDirectories[0], stagedDirectory);
                }

                if (matchingCatalogEntries.Length == 1)
                {
                    // Remove finds the node by reference, the same instance the query returned.
                    buildings!.Remove(matchingCatalogEntries[0]);
                    WriteJsonAtomic(catalogPath, catalog!);
                }

                if (activeMatched) File.Delete(activeCandidatePath);
                if (ingestMatched) File.Delete(ingestStatusPath);
            }
            catch
            {
                // All three files are rewritten from their saved text, including ones this attempt
                // did not touch.
                RestoreFile(catalogPath, catalogBackup);
                RestoreFile(activeCandidatePath, activeBackup);
                RestoreFile(ingestStatusPath, statusBackup);
                // The existence check covers a failure in the move itself, when nothing was
                // staged.
                if (stagedDirectory is not null && Directory.Exists(stagedDirectory))
                    Directory.Move(stagedDirectory, candidateDirectories[0]);
                throw;
            }

            // This runs only after all other changes; if it throws, the outer handler returns a
            // failed result while those changes stay.
            if (stagedDirectory is not null)
                Directory.Delete(stagedDirectory, true);

            return new ManagedBuildingDeletionResult(
                true,
                candidateId,
                matchingCatalogEntries.Length == 1,
                candidateDirectories.Count == 1,
                activeMatched,
                $"Removed managed building '{candidateId}'. The external source folder was not changed.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or ArgumentException)
        {
            return Failed(candidateId, $"Managed building deletion failed safely: {exception.Message}");
        }
    }

    /// <summary>
    /// A malformed candidate.json in any sibling folder throws and stops the whole deletion.
    /// </summary>
    private static List<string> FindCandidateDirectories(string candidatesRoot, string candidateId)
    {
        if (!Directory.Exists(candidatesRoot)) return [];
        var matches = new List<string>();
        foreach (var directory in Directory.EnumerateDirectories(candidatesRoot))
            if (JsonFileMatches(Path.Combine(directory, "candidate.json"), candidateId))
                matches.Add(directory);
        return matches;
    }

    private static JsonObject? ReadCatalog(string path)
    {
        if (!File.Exists(path)) return null;
        var root = JsonNode.Parse(File.ReadAllText(path))?.AsObject();
        // A root that is JSON null or not an object is rejected here.
        if (root is null) throw new JsonException("The catalog root is not a JSON object.");
        return root;
    }

    private static bool JsonFileMatches(string path, string candidateId)
    {
        if (!File.Exists(path)) return false;
        var root = JsonNode.Parse(File.ReadAllText(path));
        // "id" is read only when "candidateId" is missing or null.
        var value = root?["candidateId"]?.GetValue<string>() ?? root?["id"]?.GetValue<string>();
        return string.Equals(value, candidateId, StringComparison.Ordinal);
    }

    private static string? ReadOptionalFile(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    private static void RestoreFile(string path, string? contents)
    {
        if (contents is null)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }

        WriteTextAtomic(path, contents);
    }

    private static void WriteJsonAtomic(string path, JsonNode node) =>
        WriteTextAtomic(path, node.ToJsonString(JsonOptions) + Environment.NewLine);

    /// <summary>
    /// The rename over the target means readers see either the old or the new text; finally removes
    /// a temp file left by a failed write or move.
    /// </summary>
    private static void WriteTextAtomic(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, contents, new UTF8Encoding(false));
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// A failed result always reports that nothing was removed.
    /// </summary>
    private static ManagedBuildingDeletionResult Failed(string candidateId, string message) =>
        new(false, candidateId, false, false, false, message);

    [GeneratedRegex(@"^[a-z0-9]+(?:[._-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex CandidateIdPattern();
}
