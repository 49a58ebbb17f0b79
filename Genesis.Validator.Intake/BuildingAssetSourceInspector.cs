/*
 * Inspects a building-asset intake request offline and returns an inspection result with
 * normalized identity fields, the source file's size and SHA-256, texture evidence, inferred
 * material channels and a code-sorted list of issues. Inspect checks the request fields and
 * resolves the path. For an existing non-empty .fbx it reads the file once, checks its header and
 * scans the bytes as Latin-1 text for texture filenames. It also lists texture files in the same
 * directory and scans for embedded PNG payloads, whose hashes are matched against those sidecar
 * files. Problems are recorded as Error, Warning or Information issues instead of being thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Genesis.Validator.Core;

namespace Genesis.Validator.Intake;

public static partial class BuildingAssetSourceInspector
{
    /// <summary>
    /// Compared verbatim against the first bytes of the file to accept a binary FBX.
    /// </summary>
    private static readonly byte[] BinaryFbxHeader = "Kaydara FBX Binary  \0\u001A\0"u8.ToArray();
    /// <summary>
    /// An embedded payload runs from the first byte of PngSignature through the last byte of the
    /// next PngEndMarker, and both are matched byte-for-byte.
    /// </summary>
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly byte[] PngEndMarker = [0, 0, 0, 0, 73, 69, 78, 68, 174, 66, 96, 130];
    /// <summary>
    /// Compared with Path.GetExtension output, which includes the dot; the comparer makes ".PNG"
    /// and ".png" count alike.
    /// </summary>
    private static readonly HashSet<string> TextureExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpeg", ".jpg", ".png", ".tga"
    };
    /// <summary>
    /// A filename stem can contain tokens from several entries and so yield several channels. Entry
    /// order does not matter because DiscoverChannels sorts its output.
    /// </summary>
    private static readonly (string Channel, string[] Tokens)[] KnownChannels =
    {
        ("albedo", ["albedo", "basecolor", "base_color", "color", "diffuse"]),
        ("emission", ["emission", "emissive"]),
        ("metallic", ["metallic", "metalness"]),
        ("normal", ["normal", "normalgl", "normaldx"]),
        ("opacity", ["alpha", "opacity"]),
        ("roughness", ["roughness"])
    };

    public static BuildingAssetInspectionResult Inspect(BuildingAssetIntakeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var issues = new List<BuildingAssetInspectionIssue>();
        var sourcePath = ResolveSourcePath(request.SourceModelPath, issues);
        var logicalId = (request.LogicalId ?? string.Empty).Trim();
        var displayName = (request.DisplayName ?? string.Empty).Trim();

        // Lowercase segments separated by single '.', '-' or '_' characters: "tower.north-2"
        // passes, while "Tower", "tower..north" and "-tower" fail.
        if (!LogicalIdPattern().IsMatch(logicalId))
        {
            issues.Add(Error("INTAKE_LOGICAL_ID_INVALID", "Logical ID must use lowercase letters or digits separated by '.', '-' or '_'."));
        }

        if (displayName.Length == 0)
        {
            issues.Add(Error("INTAKE_DISPLAY_NAME_REQUIRED", "Display name is required."));
        }

        if (!Enum.IsDefined(request.AccessMode))
        {
            issues.Add(Error("INTAKE_ACCESS_MODE_INVALID", "Building access mode is invalid."));
        }

        // An empty or invalid path gives an empty extension, so the unsupported-format error then
        // reports ''.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!string.Equals(extension, ".fbx", StringComparison.Ordinal))
        {
            issues.Add(Error("INTAKE_FORMAT_UNSUPPORTED", $"Only FBX source models are supported in the first intake slice; received '{extension}'."));
        }

        long byteLength = 0;
        var sha256 = string.Empty;
        string[] candidateTextures = [];
        string[] referencedTextureFiles = [];
        EmbeddedTextureEvidence[] embeddedTextures = [];
        string[] unmatchedCandidateTextureFiles = [];
        string[] discoveredChannels = [];

        // An empty sourcePath has already produced INTAKE_SOURCE_REQUIRED, so both file branches
        // are skipped and size, hash and texture arrays keep their empty defaults.
        if (sourcePath.Length > 0 && !File.Exists(sourcePath))
        {
            issues.Add(Error("INTAKE_SOURCE_MISSING", $"Source model was not found: '{sourcePath}'."));
        }
        else if (sourcePath.Length > 0)
        {
            try
            {
                var info = new FileInfo(sourcePath);
                byteLength = info.Length;
                if (byteLength == 0)
                {
                    issues.Add(Error("INTAKE_SOURCE_EMPTY", "Source model is empty."));
                }
                else
                {
                    // The whole file is held in memory so that the hash, header check, filename
                    // scan and PNG scan all work on the same bytes.
                    var content = File.ReadAllBytes(sourcePath);
                    sha256 = Convert.ToHexString(SHA256.HashData(content));
                    if (extension == ".fbx" && !HasRecognizedFbxHeader(content))
                    {
                        issues.Add(Error("INTAKE_FBX_HEADER_INVALID", "The source has an .fbx extension but does not contain a recognized binary or ASCII FBX header."));
                    }

                    if (extension == ".fbx")
                    {
                        referencedTextureFiles = DiscoverReferencedTextureFiles(content);
                        candidateTextures = DiscoverCandidateTextureFiles(sourcePath);
                        embeddedTextures = DiscoverEmbeddedPngTextures(content, sourcePath, candidateTextures, issues);
                        // Union of sidecar names whose bytes equal at least one embedded PNG. With
                        // no embedded PNGs this set is empty, so every candidate counts as
                        // unmatched.
                        var matchedCandidates = embeddedTextures.SelectMany(texture => texture.MatchingCandidateFiles).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        unmatchedCandidateTextureFiles = candidateTextures.Where(file => !matchedCandidates.Contains(file)).ToArray();
                    }
                }

                // Still runs for an empty file, where both inputs are empty and no channels
                // result.
                discoveredChannels = DiscoverChannels(candidateTextures.Concat(referencedTextureFiles));
                // An empty source file always reaches this warning because no texture discovery
                // ran for it.
                if (candidateTextures.Length == 0 && embeddedTextures.Length == 0)
                {
                    issues.Add(Warning("INTAKE_TEXTURE_EVIDENCE_MISSING", "No supported candidate sidecar textures or embedded PNG payloads were found; material evidence still requires s&box inspection."));
                }

                if (embeddedTextures.Length > 0)
                {
                    issues.Add(Information("INTAKE_EMBEDDED_TEXTURES_FOUND", $"Found {embeddedTextures.Length} embedded PNG payload(s); identity is recorded by SHA-256 without guessing filename order."));
                }

                if (unmatchedCandidateTextureFiles.Length > 0)
                {
                    issues.Add(Warning(
                        "INTAKE_TEXTURE_CANDIDATES_UNMATCHED",
                        "Adjacent texture candidate(s) do not byte-match an embedded PNG and may be replacements or unrelated files: " + string.Join(", ", unmatchedCandidateTextureFiles) + "."));
                }

                // A referenced name is resolved only by a same-named sidecar file, compared
                // case-insensitively. Embedded PNGs are not linked to names, so their presence
                // only softens the issue to Information.
                var unresolvedReferences = referencedTextureFiles
                    .Where(reference => !candidateTextures.Contains(reference, StringComparer.OrdinalIgnoreCase))
                    .ToArray();
                if (unresolvedReferences.Length > 0)
                {
                    issues.Add(embeddedTextures.Length > 0
                        ? Information("INTAKE_TEXTURE_REFERENCE_NAMES_EMBEDDED", "Referenced texture filename(s) are not adjacent files but embedded PNG evidence exists: " + string.Join(", ", unresolvedReferences) + ".")
                        : Warning("INTAKE_TEXTURE_REFERENCES_UNRESOLVED", "Referenced texture filename(s) have no same-named adjacent file and no embedded PNG evidence: " + string.Join(", ", unresolvedReferences) + "."));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                issues.Add(Error("INTAKE_SOURCE_READ_FAILED", $"Source evidence could not be read: {exception.GetType().Name}: {exception.Message}"));
            }
        }

        // The exterior and collision warning depends only on a defined access mode, even when
        // other checks failed.
        if (Enum.IsDefined(request.AccessMode))
        {
            issues.Add(Warning("INTAKE_EXTERIOR_COLLISION_EVIDENCE_REQUIRED", "Buildings require live proof of exterior appearance, ground contact and opening-aware collision. Interior layout is not validated."));
        }

        issues.Add(Warning("INTAKE_SBOX_LIVE_VALIDATION_REQUIRED", "Offline inspection does not prove imported bounds, ground contact, materials, collision quality or player traversal in s&box."));

        // Issues are sorted by code with an ordinal comparer, so output order does not depend on
        // when they were added. Repeated codes keep their insertion order because OrderBy is
        // stable.
        return new BuildingAssetInspectionResult(
            logicalId,
            displayName,
            request.AccessMode,
            sourcePath,
            extension.TrimStart('.'),
            byteLength,
            sha256,
            candidateTextures,
            referencedTextureFiles,
            embeddedTextures,
            unmatchedCandidateTextureFiles,
            discoveredChannels,
            issues.OrderBy(issue => issue.Code, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Returns "" for a blank value, the full path when resolution succeeds, or the trimmed input
    /// after recording an invalid-path error, so Inspect can still report the value it received.
    /// </summary>
    private static string ResolveSourcePath(string value, ICollection<BuildingAssetInspectionIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            issues.Add(Error("INTAKE_SOURCE_REQUIRED", "Source model path is required."));
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(value.Trim());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            issues.Add(Error("INTAKE_SOURCE_PATH_INVALID", $"Source model path is invalid: {exception.Message}"));
            return value.Trim();
        }
    }

    /// <summary>
    /// Only the model's own directory is listed, not subdirectories. Names are returned without
    /// directories so they can be compared with names taken from the FBX content.
    /// </summary>
    private static string[] DiscoverCandidateTextureFiles(string sourcePath)
    {
        var directory = Path.GetDirectoryName(sourcePath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return [];
        }

        // Sorting case-insensitively and then ordinally gives a fixed order even for names that
        // differ only in case: "A.png" comes before "a.png".
        return Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
            .Where(path => TextureExtensions.Contains(Path.GetExtension(path)))
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Cast<string>()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(name => name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Latin-1 maps each byte to exactly one character, so binary FBX content decodes without
    /// failure and embedded ASCII filenames appear intact.
    /// </summary>
    internal static string[] DiscoverReferencedTextureFiles(ReadOnlySpan<byte> modelBytes)
    {
        var content = Encoding.Latin1.GetString(modelBytes);
        // A reference such as "textures/Wall_Normal.png" is reduced to "Wall_Normal.png".
        // Duplicates that differ only in case are collapsed to one entry.
        return ReferencedTexturePattern().Matches(content)
            .Select(match => Path.GetFileName(match.Value))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(name => name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Returns one evidence entry per complete embedded PNG, in file order. Hashing failures for
    /// single candidates and an incomplete final PNG are reported as warnings rather than thrown.
    /// </summary>
    private static EmbeddedTextureEvidence[] DiscoverEmbeddedPngTextures(
        ReadOnlySpan<byte> modelBytes,
        string sourcePath,
        IReadOnlyList<string> candidateTextures,
        ICollection<BuildingAssetInspectionIssue> issues)
    {
        // Keyed by hex SHA-256, so sidecar files with identical bytes share one entry, and a PNG
        // matching them lists every such name.
        var candidateHashes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        foreach (var candidate in candidateTextures)
        {
            try
            {
                var hash = HashFile(Path.Combine(directory, candidate));
                if (!candidateHashes.TryGetValue(hash, out var names))
                {
                    names = [];
                    candidateHashes.Add(hash, names);
                }

                names.Add(candidate);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                issues.Add(Warning("INTAKE_TEXTURE_CANDIDATE_READ_FAILED", $"Candidate texture '{candidate}' could not be hashed: {exception.GetType().Name}: {exception.Message}"));
            }
        }

        var result = new List<EmbeddedTextureEvidence>();
        var offset = 0;
        // The loop continues only while enough bytes remain to hold another signature.
        while (offset <= modelBytes.Length - PngSignature.Length)
        {
            var start = modelBytes[offset..].IndexOf(PngSignature);
            if (start < 0)
            {
                break;
            }

            start += offset;
            // The end-marker search starts after the signature, so a match is always the first end
            // marker that follows it.
            var end = modelBytes[(start + PngSignature.Length)..].IndexOf(PngEndMarker);
            if (end < 0)
            {
                issues.Add(Warning("INTAKE_EMBEDDED_PNG_INCOMPLETE", $"A PNG signature at FBX byte offset {start} has no complete IEND marker."));
                // Stopping here loses nothing, because any later signature's search range lies
                // inside this one and would also find no end marker.
                break;
            }

            // Example: a signature at offset 100 and an end marker 40 bytes into the slice that
            // starts at 108 give 100 + 8 + 40 + 12 = 160, so the payload is bytes 100 to 159 (60
            // bytes).
            var exclusiveEnd = start + PngSignature.Length + end + PngEndMarker.Length;
            var payload = modelBytes[start..exclusiveEnd];
            var hash = Convert.ToHexString(SHA256.HashData(payload));
            var matches = candidateHashes.TryGetValue(hash, out var names)
                ? names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ThenBy(name => name, StringComparer.Ordinal).ToArray()
                : [];
            // The index is the zero-based order of appearance in the file, not a filename.
            result.Add(new EmbeddedTextureEvidence(result.Count, payload.Length, hash, matches));
            // Scanning resumes after the payload, so signature bytes inside an already captured
            // PNG are not counted again.
            offset = exclusiveEnd;
        }

        return result.ToArray();
    }

    /// <summary>
    /// Example: "Roof_Metallic_Roughness.tga" gives the stem "roof_metallic_roughness", which
    /// yields both metallic and roughness. "Wall_BaseColor.png" yields albedo through "basecolor"
    /// and also through "color".
    /// </summary>
    private static string[] DiscoverChannels(IEnumerable<string> files)
    {
        var channels = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            var stem = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            foreach (var definition in KnownChannels)
            {
                if (definition.Tokens.Any(token => stem.Contains(token, StringComparison.Ordinal)))
                {
                    channels.Add(definition.Channel);
                }
            }
        }

        return channels.OrderBy(channel => channel, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// FileShare.Read lets other readers keep the file open. Open or read exceptions reach the
    /// catch in DiscoverEmbeddedPngTextures.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static bool HasRecognizedFbxHeader(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= BinaryFbxHeader.Length && bytes[..BinaryFbxHeader.Length].SequenceEqual(BinaryFbxHeader))
        {
            return true;
        }

        // For ASCII FBX, at most 64 bytes are decoded. A UTF-8 BOM decodes to U+FEFF and is
        // trimmed with leading whitespace before the "; FBX" check.
        var prefix = bytes[..Math.Min(bytes.Length, 64)];
        var text = Encoding.UTF8.GetString(prefix).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return text.StartsWith("; FBX", StringComparison.Ordinal);
    }

    private static BuildingAssetInspectionIssue Error(string code, string message) =>
        new(code, BuildingAssetInspectionSeverity.Error, message);

    private static BuildingAssetInspectionIssue Warning(string code, string message) =>
        new(code, BuildingAssetInspectionSeverity.Warning, message);

    private static BuildingAssetInspectionIssue Information(string code, string message) =>
        new(code, BuildingAssetInspectionSeverity.Information, message);

    [GeneratedRegex("^[a-z0-9]+(?:[._-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex LogicalIdPattern();

    /// <summary>
    /// Matches one alphanumeric character and then up to 255 name, space, parenthesis or path
    /// characters before a texture extension. A drive colon is not in the class, so a match starts
    /// after it.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9][A-Za-z0-9_ .()\/\\-]{0,255}\.(?:png|jpg|jpeg|tga)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReferencedTexturePattern();
}
