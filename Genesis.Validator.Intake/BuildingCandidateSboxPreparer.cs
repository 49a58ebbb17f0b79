/*
 * Prepares a staged building candidate for inspection in s&box. It finds the candidate manifest
 * under the Assets folder and checks the staged source.fbx against the SHA-256 the manifest
 * records. It then reads material slot names from the FBX, writes an inspection material (.vmat)
 * and model (.vmdl), and records the result back into the manifest. Prepare resolves the candidate
 * from the gv/active-candidate.json pointer and hands off to PrepareSelected, which does all
 * checks and writes. Expected failures come back as a result with a "Failed" status and one
 * error-coded issue, not as exceptions. Output files are replaced through a temporary file and a
 * move.
 */
namespace Genesis.Validator.Intake;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Genesis.Validator.Core;

public static partial class BuildingCandidateSboxPreparer
{
    /// <summary>
    /// Reads the active-candidate pointer, requires schemaVersion 1, a valid candidate ID and a
    /// manifest resource shaped like gv/candidates/&lt;folder&gt;/candidate.json, then delegates
    /// with no expected hash.
    /// </summary>
    public static BuildingCandidateSboxPreparationResult Prepare(string assetsRoot)
    {
        var issues = new List<BuildingAssetInspectionIssue>();
        string assetsPath;
        // Normalising to an absolute path here lets TryResolveManagedPath compare resolved
        // children against this exact prefix.
        try { assetsPath = Path.GetFullPath(assetsRoot); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return Failed(string.Empty, string.Empty, issues, "SBOX_PREP_ASSETS_INVALID", exception.Message); }
        var activePath = Path.Combine(assetsPath, "gv", "active-candidate.json");
        if (!File.Exists(activePath)) { return Failed(string.Empty, string.Empty, issues, "SBOX_PREP_ACTIVE_POINTER_MISSING", "Stage a candidate before opening s&box Validator."); }
        JsonNode? pointer;
        try { pointer = JsonNode.Parse(File.ReadAllText(activePath)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return Failed(string.Empty, string.Empty, issues, "SBOX_PREP_ACTIVE_POINTER_INVALID", exception.Message); }
        string candidateId;
        string manifestResource;
        int pointerSchema;
        try
        {
            // Missing properties become an empty string or 0, so an incomplete pointer fails the
            // schema and ID check below rather than throwing; a value of the wrong JSON kind
            // throws and is caught just after.
            candidateId = pointer?["candidateId"]?.GetValue<string>() ?? string.Empty;
            manifestResource = pointer?["manifest"]?.GetValue<string>() ?? string.Empty;
            pointerSchema = pointer?["schemaVersion"]?.GetValue<int>() ?? 0;
        }
        // System.Text.Json exposes invalid JSON value coercions distinctly
        // from malformed documents. Both are stable intake diagnostics.
        catch (Exception exception) when (exception is InvalidOperationException or FormatException) { return Failed(string.Empty, string.Empty, issues, "SBOX_PREP_ACTIVE_POINTER_INVALID", exception.Message); }
        // For example "modern-loft" and "v2.1" pass, while "Modern-Loft", "a--b" and "-a" fail the
        // ID pattern.
        if (pointerSchema != 1 || !CandidateIdPattern().IsMatch(candidateId)) { return Failed(candidateId, string.Empty, issues, "SBOX_PREP_ACTIVE_POINTER_INVALID", "The active-candidate pointer has an unsupported schema or candidate ID."); }
        // Containment is checked on the resolved path, and the prefix and suffix on the raw
        // resource string, so both must hold.
        if (!TryResolveManagedPath(assetsPath, manifestResource, out var manifestPath) || !manifestResource.StartsWith("gv/candidates/", StringComparison.Ordinal) || !manifestResource.EndsWith("/candidate.json", StringComparison.Ordinal)) { return Failed(candidateId, string.Empty, issues, "SBOX_PREP_MANIFEST_PATH_INVALID", "The active candidate manifest must remain under gv/candidates."); }
        if (!File.Exists(manifestPath)) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_MANIFEST_MISSING", "The active candidate manifest does not exist."); }
        // A null expected hash skips the comparison with an inspected FBX; only the manifest's own
        // recorded hash is enforced.
        return PrepareSelected(assetsPath, manifestPath, candidateId, null);
    }

    /// <summary>
    /// Validates the chosen manifest and staged source, writes the inspection material, model and,
    /// if absent, orientation file, then marks the manifest Prepared. When expectedSourceSha256 is
    /// given it must equal the recorded hash exactly, in uppercase hex.
    /// </summary>
    public static BuildingCandidateSboxPreparationResult PrepareSelected(string assetsPath, string manifestPath, string candidateId, string? expectedSourceSha256)
    {
        var issues = new List<BuildingAssetInspectionIssue>();
        string manifestResource;
        try
        {
            assetsPath = Path.GetFullPath(assetsPath);
            manifestPath = Path.GetFullPath(manifestPath);
            // A manifest outside the assets folder yields a relative path starting with ".." (or a
            // rooted path across drives), which the checks below reject.
            manifestResource = Path.GetRelativePath(assetsPath, manifestPath).Replace(Path.DirectorySeparatorChar, '/');
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_MANIFEST_PATH_INVALID", exception.Message); }
        // The same containment and shape rules as the active pointer apply, so a manifest chosen
        // explicitly cannot reach outside gv/candidates either.
        if (!TryResolveManagedPath(assetsPath, manifestResource, out _) || !manifestResource.StartsWith("gv/candidates/", StringComparison.Ordinal) || !manifestResource.EndsWith("/candidate.json", StringComparison.Ordinal)) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_MANIFEST_PATH_INVALID", "The selected candidate manifest must remain under gv/candidates."); }
        // Callers can pass any ID here, so it is checked again with the same pattern the pointer
        // path uses.
        if (!CandidateIdPattern().IsMatch(candidateId)) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_CANDIDATE_ID_INVALID", "The selected candidate ID is invalid."); }
        if (!File.Exists(manifestPath)) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_MANIFEST_MISSING", "The selected candidate manifest does not exist."); }
        // Every path below is an Assets-relative resource inside the candidate folder, e.g.
        // "gv/candidates/modern-loft/inspection.vmdl".
        var candidateDirectory = manifestResource[..^"/candidate.json".Length];
        // The slice drops the 15 characters of "/candidate.json", so
        // "gv/candidates/modern-loft/candidate.json" gives "gv/candidates/modern-loft".
        var sourceResource = candidateDirectory + "/source.fbx";
        var modelResource = candidateDirectory + "/inspection.vmdl";
        var materialResource = candidateDirectory + "/inspection.vmat";
        var orientationResource = candidateDirectory + "/orientation.json";
        // Each derived resource is contained again; the checks short-circuit, so a failure stops
        // before the later paths are resolved.
        if (!TryResolveManagedPath(assetsPath, sourceResource, out var sourcePath) || !TryResolveManagedPath(assetsPath, modelResource, out var modelPath) || !TryResolveManagedPath(assetsPath, materialResource, out var materialPath) || !TryResolveManagedPath(assetsPath, orientationResource, out var orientationPath)) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_MANIFEST_PATH_INVALID", "The candidate resources must remain under the assets folder."); }
        try
        {
            // A JSON array, a scalar or the literal null all fail this object test.
            if (JsonNode.Parse(File.ReadAllText(manifestPath)) is not JsonObject manifest) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_MANIFEST_INVALID", "The candidate manifest is not a JSON object."); }
            // The manifest must describe this exact candidate and its staged source.fbx; the
            // source.fbm texture folder used by the material plan belongs to that file name.
            if (!TryReadString(manifest, "id", out var manifestId) || !string.Equals(manifestId, candidateId, StringComparison.Ordinal) || !TryReadString(manifest, "sourceFile", out var sourceFile) || sourceFile != "source.fbx" || !TryReadString(manifest, "sourceSha256", out var sourceSha256) || !Sha256Pattern().IsMatch(sourceSha256)) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_MANIFEST_INVALID", "The candidate manifest does not describe this candidate's staged source.fbx and its SHA-256."); }
            // This catches a candidate that was restaged from a different FBX after it was
            // inspected.
            if (expectedSourceSha256 is not null && !string.Equals(sourceSha256, expectedSourceSha256, StringComparison.Ordinal)) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_SOURCE_MISMATCH", "The staged candidate is not the inspected FBX; inspect and stage it again."); }
            // HashFile returns uppercase hex and Sha256Pattern admits only uppercase, so a
            // recorded hash in lowercase already failed above.
            if (!File.Exists(sourcePath) || !string.Equals(HashFile(sourcePath), sourceSha256, StringComparison.Ordinal)) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_SOURCE_CHANGED", "The staged source.fbx is missing or no longer matches its recorded SHA-256."); }
            // The verified bytes are read once and used for both slot discovery and texture
            // discovery.
            var sourceBytes = File.ReadAllBytes(sourcePath);
            IReadOnlyList<string> materialSlots;
            try { materialSlots = DiscoverFbxMaterialSlots(sourceBytes); }
            // Truncated or crafted node data surfaces as one of these from the binary reader.
            catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException or OverflowException or ArgumentException) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_FBX_INVALID", "The staged FBX could not be read: " + exception.Message); }
            var referencedTextures = BuildingAssetSourceInspector.DiscoverReferencedTextureFiles(sourceBytes);
            // Explicit channel names are optional; a value that is missing, empty or not a string
            // leaves that channel to the file-name guess.
            var channels = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only these four channel keys are read; any other key in materialChannels is ignored.
            if (manifest["materialChannels"] is JsonObject explicitChannels)
            {
                foreach (var channel in new[] { "DiffuseColor", "NormalMap", "Roughness", "Metalness" })
                {
                    if (TryReadString(explicitChannels, channel, out var file)) { channels[channel] = file; }
                }
            }
            var plan = BuildMaterialPlan(candidateDirectory, referencedTextures, channels);
            // A missing sboxPreparation value, or one that is not an object, is replaced by a
            // fresh empty object.
            if (manifest["sboxPreparation"] is not JsonObject preparation) { preparation = new JsonObject(); manifest["sboxPreparation"] = preparation; }
            // A yaw chosen earlier is kept; a value that is not a whole number of degrees is
            // refused rather than silently reset.
            var importRotationYawDegrees = 0;
            // An absent or JSON-null value keeps the yaw at 0; 90 is kept, while a string such as
            // "90" is refused.
            if (preparation["importRotationYawDegrees"] is { } yawNode && !(yawNode is JsonValue yawValue && yawValue.TryGetValue(out importRotationYawDegrees))) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_MANIFEST_INVALID", "The recorded import rotation must be a whole number of degrees."); }
            // Files at these paths that this class did not write are never replaced.
            if ((File.Exists(modelPath) || File.Exists(materialPath)) && !IsManagedInspectionOutput(modelPath, materialPath)) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_OUTPUT_CONFLICT", "inspection.vmdl or inspection.vmat already exists and was not written by Genesis Validator; no files were overwritten."); }
            // The material is written before the model that references it, and the manifest last,
            // so the manifest never names a resource that is not yet on disk.
            WriteTextAtomic(materialPath, plan.Text);
            // The yaw is written into the model's import rotation, so a recorded value survives
            // repeated preparation.
            WriteTextAtomic(modelPath, InspectionModel(sourceResource, materialResource, materialSlots, importRotationYawDegrees));
            // An existing orientation file is left exactly as it is, whatever its status or
            // recorded hash.
            if (!File.Exists(orientationPath)) { WriteJsonAtomic(orientationPath, new JsonObject { ["schemaVersion"] = 2, ["candidateId"] = candidateId, ["sourceSha256"] = sourceSha256, ["status"] = "Selecting" }); }
            manifest["status"] = "Prepared";
            manifest["modelResource"] = modelResource;
            // Dependencies list the source, model and material first, then each distinct texture
            // from the plan, which is empty under the neutral fallback.
            manifest["runtimeDependencies"] = new JsonArray(new[] { sourceResource, modelResource, materialResource }.Concat(plan.TextureResources).Select(resource => (JsonNode?)JsonValue.Create(resource)).ToArray());
            preparation["status"] = "Prepared";
            preparation["modelResource"] = modelResource;
            preparation["materialResource"] = materialResource;
            preparation["materialPolicy"] = plan.Policy;
            preparation["materialSlots"] = new JsonArray(materialSlots.Select(slot => (JsonNode?)JsonValue.Create(slot)).ToArray());
            preparation["importRotationYawDegrees"] = importRotationYawDegrees;
            preparation["requiredNextStep"] = "ValidateInSbox";
            // If this write fails, the material and model written above stay on disk while the
            // manifest keeps its earlier content.
            WriteJsonAtomic(manifestPath, manifest);
            // The information issue is added only after every write has succeeded, so a failed run
            // never reports a material plan.
            issues.Add(Information("SBOX_PREP_MATERIAL_PLAN", plan.Message));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return Failed(candidateId, manifestPath, issues, "SBOX_PREP_WRITE_FAILED", "s&box preview preparation failed: " + exception.Message); }
        // On success the issues hold just the material-plan message.
        return new BuildingCandidateSboxPreparationResult(true, candidateId, "Prepared", manifestPath, modelResource, issues.ToArray());
    }

    /// <summary>
    /// Chooses textures for the inspection material from the file names the FBX references. A color
    /// texture is required; without exactly one, the neutral material is used and no textures are
    /// listed.
    /// </summary>
    private static CandidateMaterialPlan BuildMaterialPlan(string candidateResourceDirectory, IReadOnlyList<string> referencedTextures, IReadOnlyDictionary<string, string> channels)
    {
        // An explicit channel name is used only if the FBX references it (case-insensitively) and
        // does not fall back to the name guess; without an explicit name, UniqueChannel guesses
        // from tokens.
        string? ResolveChannel(string channel, params string[] tokens) => channels.TryGetValue(channel, out var exact) ? referencedTextures.Contains(exact, StringComparer.OrdinalIgnoreCase) ? exact : null : UniqueChannel(referencedTextures, tokens);
        var color = ResolveChannel("DiffuseColor", "albedo", "basecolor", "base_color", "diffuse", "color");
        // The neutral fallback ignores any normal, roughness or metalness match.
        if (color is null) { return new CandidateMaterialPlan(NeutralInspectionMaterial(), "NeutralInspectionFallback", [], "A neutral inspection material was applied because the FBX does not identify exactly one color texture."); }
        var normal = ResolveChannel("NormalMap", "normal");
        var roughness = ResolveChannel("Roughness", "roughness");
        var metalness = ResolveChannel("Metalness", "metallic", "metalness");
        var textureDirectory = candidateResourceDirectory + "/source.fbm";
        string Resource(string file) => textureDirectory + "/" + file;
        // Files are de-duplicated case-insensitively, so one image used for both roughness and
        // metalness counts once in the message's channel count.
        var resources = new[] { color, normal, roughness, metalness }.Where(file => file is not null).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).Select(Resource).ToArray();
        var normalLine = normal is null ? string.Empty : $"\tTextureNormal \"{Resource(normal)}\"\n";
        // Without a roughness map the default rough texture is scaled by 0.850; with one, its own
        // values apply at 1.000.
        var roughnessLine = roughness is null ? "\tTextureRoughness \"materials/default/default_rough.tga\"\n\tg_flRoughnessScaleFactor \"0.850\"\n" : $"\tTextureRoughness \"{Resource(roughness)}\"\n\tg_flRoughnessScaleFactor \"1.000\"\n";
        // A metalness map switches on the metalness-texture and specular features; otherwise
        // metalness is a constant 0.
        var metalnessLine = metalness is null ? "\tg_flMetalness \"0.000000\"\n" : $"\tF_METALNESS_TEXTURE 1\n\tF_SPECULAR 1\n\tTextureMetalness \"{Resource(metalness)}\"\n";
        // The leading "// Genesis Validator " text is what IsManagedInspectionOutput looks for, so
        // changing it makes later runs report an output conflict.
        var text = "// Genesis Validator FBX-referenced candidate material.\r\n// Texture paths come from the FBX reference names extracted by s&box into source.fbm.\r\n" +
            $"Layer0\r\n{{\r\n\tshader \"shaders/complex.shader\"\r\n\tTextureColor \"{Resource(color)}\"\r\n{normalLine}{roughnessLine}{metalnessLine}\tg_flModelTintAmount \"0.000\"\r\n\tg_bFogEnabled \"1\"\r\n}}" + Environment.NewLine;
        return new CandidateMaterialPlan(text, "FbxReferencedTextureSet", resources, $"Assigned {resources.Length} FBX-referenced texture channel(s) from the importer-managed source.fbm directory; live material review remains required.");
    }

    private sealed record CandidateMaterialPlan(string Text, string Policy, IReadOnlyList<string> TextureResources, string Message);

    /// <summary>
    /// Returns a file only when exactly one distinct referenced file has a lowercased stem
    /// containing any token. With "wall_albedo.png" and "roof_basecolor.png", both match the color
    /// tokens and the result is null.
    /// </summary>
    private static string? UniqueChannel(IReadOnlyList<string> files, params string[] tokens)
    {
        var matches = files.Where(file =>
        {
            var stem = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            return tokens.Any(token => stem.Contains(token, StringComparison.Ordinal));
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Starts with the same "// Genesis Validator " header as the texture-based material, so either
    /// form is recognised as this class's output.
    /// </summary>
    private static string NeutralInspectionMaterial() => "// Genesis Validator neutral inspection material.\r\n" +
        "// Texture evidence is intentionally not assigned until its identity is verified by an operator.\r\n" +
        "Layer0\r\n{\r\n\tshader \"shaders/complex.shader\"\r\n\tTextureColor \"materials/default/default_color.tga\"\r\n\tg_vColorTint \"[0.650000 0.650000 0.650000 0.000000]\"\r\n\tg_flModelTintAmount \"1.000000\"\r\n\tTextureRoughness \"materials/default/default_rough.tga\"\r\n\tg_flRoughnessScaleFactor \"0.850\"\r\n\tg_flMetalness \"0.000000\"\r\n\tg_bFogEnabled \"1\"\r\n}" + Environment.NewLine;

    /// <summary>
    /// Builds the ModelDoc text: every discovered slot is remapped to the one inspection material,
    /// that material is also the global default, and a render-derived physics mesh is added. With
    /// no slots the remaps block is left out entirely.
    /// </summary>
    private static string InspectionModel(string sourceResource, string materialResource, IReadOnlyList<string> materialSlots, int importRotationYawDegrees)
    {
        // Slot names come from FBX data, so quotes and backslashes in them are escaped before
        // being placed in quoted strings.
        var remaps = materialSlots.Count == 0 ? string.Empty : "\t\t\t\t\t\tremaps =\n\t\t\t\t\t\t[\n" + string.Concat(materialSlots.Select(slot => $"\t\t\t\t\t\t\t{{\n\t\t\t\t\t\t\t\tfrom = \"{EscapeKv3(slot)}\"\n\t\t\t\t\t\t\t\tto = \"{materialResource}\"\n\t\t\t\t\t\t\t}},\n")) + "\t\t\t\t\t\t]\n";
        const string physicsNode = "\t\t\t{\r\n\t\t\t\t_class = \"PhysicsShapeList\"\r\n\t\t\t\tchildren =\r\n\t\t\t\t[\r\n\t\t\t\t\t{\r\n\t\t\t\t\t\t_class = \"PhysicsMeshFromRender\"\r\n\t\t\t\t\t\tparent_bone = \"\"\r\n\t\t\t\t\t\tsurface_prop = \"default\"\r\n\t\t\t\t\t\tcollision_tags = \"solid\"\r\n\t\t\t\t\t\talign_origin_x_type = \"None\"\r\n\t\t\t\t\t\talign_origin_y_type = \"None\"\r\n\t\t\t\t\t\talign_origin_z_type = \"None\"\r\n\t\t\t\t\t},\r\n\t\t\t\t]\r\n\t\t\t},";
        // The "<!-- kv3 encoding:text:" start is what IsManagedInspectionOutput checks for the
        // model. The yaw is formatted with the invariant culture, so 90 becomes "90.0" in the
        // rotation's middle component.
        return "<!-- kv3 encoding:text:version{e21c7f3c-8a33-41c5-9977-a76d3a32aa0d} format:modeldoc30:version{8c2d7a91-9c42-4bf0-883a-5a3b1762d4f1} -->\r\n" +
            "{\r\n\trootNode =\r\n\t{\r\n\t\t_class = \"RootNode\"\r\n\t\tchildren =\r\n\t\t[\r\n" +
            "\t\t\t{\r\n\t\t\t\t_class = \"MaterialGroupList\"\r\n\t\t\t\tchildren =\r\n\t\t\t\t[\r\n\t\t\t\t\t{\r\n\t\t\t\t\t\t_class = \"DefaultMaterialGroup\"\r\n" +
            remaps + "\r\n\t\t\t\t\t\tuse_global_default = true\r\n\t\t\t\t\t\tglobal_default_material = \"" + materialResource + "\"\r\n\t\t\t\t\t},\r\n\t\t\t\t]\r\n\t\t\t},\r\n" + physicsNode +
            "\t\t\t{\r\n\t\t\t\t_class = \"RenderMeshList\"\r\n\t\t\t\tchildren =\r\n\t\t\t\t[\r\n\t\t\t\t\t{\r\n\t\t\t\t\t\t_class = \"RenderMeshFile\"\r\n" +
            "\t\t\t\t\t\tfilename = \"" + sourceResource + "\"\r\n\t\t\t\t\t\timport_translation = [ 0.0, 0.0, 0.0 ]\r\n\t\t\t\t\t\timport_rotation = [ 0.0, " + importRotationYawDegrees.ToString("0.0", CultureInfo.InvariantCulture) + ", 0.0 ]\r\n\t\t\t\t\t\timport_scale = 1.0\r\n\t\t\t\t\t\talign_origin_x_type = \"None\"\r\n\t\t\t\t\t\talign_origin_y_type = \"None\"\r\n\t\t\t\t\t\talign_origin_z_type = \"None\"\r\n\t\t\t\t\t\tparent_bone = \"\"\r\n\t\t\t\t\t},\r\n\t\t\t\t]\r\n\t\t\t},\r\n" +
            "\t\t]\r\n\t\tmodel_archetype = \"\"\r\n\t\tprimary_associated_entity = \"\"\r\n\t\tanim_graph_name = \"\"\r\n\t\tbase_model_name = \"\"\r\n\t}\r\n}" + Environment.NewLine;
    }

    /// <summary>
    /// Collects distinct material slot names, sorted ordinally. Binary FBX files are walked node by
    /// node; anything else is decoded as UTF-8 and scanned with the ASCII material pattern.
    /// </summary>
    private static IReadOnlyList<string> DiscoverFbxMaterialSlots(ReadOnlySpan<byte> sourceBytes)
    {
        var buffer = sourceBytes.ToArray();
        var slots = new HashSet<string>(StringComparer.Ordinal);
        if (buffer.AsSpan().StartsWith("Kaydara FBX Binary  \0\u001A\0"u8))
        {
            // The 23-byte magic matched above leaves bytes 23 to 26 for the version; fewer than 27
            // bytes means the version is cut off.
            if (buffer.Length < 27) { throw new InvalidDataException("Binary FBX header is truncated."); }
            using var stream = new MemoryStream(buffer, writable: false);
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
            stream.Position = 23;
            var version = reader.ReadUInt32();
            stream.Position = 27;
            // Node records begin at byte 27; version 7500 and later use 64-bit offset fields,
            // earlier versions 32-bit ones.
            ReadBinaryNodes(reader, stream.Length, wideOffsets: version >= 7500, slots, 0);
        }
        else
        {
            var text = Encoding.UTF8.GetString(buffer);
            foreach (Match match in AsciiMaterialPattern().Matches(text)) { AddMaterialSlot(slots, match.Groups[1].Value); }
        }
        return slots.OrderBy(value => value, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Walks node records up to the boundary, recursing into child lists with a depth cap of 64.
    /// Each record holds an end offset, a property count, a property-list length and a one-byte
    /// name length.
    /// </summary>
    private static void ReadBinaryNodes(BinaryReader reader, long boundary, bool wideOffsets, ISet<string> slots, int depth)
    {
        if (depth > 64) { throw new InvalidDataException("FBX node nesting exceeds the supported inspection depth."); }
        var stream = reader.BaseStream;
        while (stream.Position < boundary)
        {
            var nodeStart = stream.Position;
            // The checked cast throws OverflowException for offsets above long.MaxValue, which the
            // caller reports as an invalid FBX.
            var endOffset = wideOffsets ? checked((long)reader.ReadUInt64()) : reader.ReadUInt32();
            var propertyCount = wideOffsets ? reader.ReadUInt64() : reader.ReadUInt32();
            var propertyBytes = wideOffsets ? checked((long)reader.ReadUInt64()) : reader.ReadUInt32();
            var nameLength = reader.ReadByte();
            // A zero end offset is the null record that closes a node list; its header bytes have
            // already been consumed.
            if (endOffset == 0) { return; }
            // Requiring the end offset to move forward and stay inside the file guarantees each
            // loop iteration makes progress.
            if (endOffset <= nodeStart || endOffset > stream.Length || propertyBytes < 0) { throw new InvalidDataException("FBX node offsets are invalid."); }
            var name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
            var propertiesStart = stream.Position;
            var properties = new List<string>();
            for (ulong property = 0; property < propertyCount; property++)
            {
                var value = ReadBinaryProperty(reader);
                if (value is not null) { properties.Add(value); }
            }
            var propertiesEnd = propertiesStart + propertyBytes;
            // The declared property-list length must cover what was actually parsed and fit inside
            // the node.
            if (propertiesEnd < stream.Position || propertiesEnd > endOffset) { throw new InvalidDataException("FBX property list length is invalid."); }
            if (name == "Material" && properties.Count > 0) { AddMaterialSlot(slots, properties[0]); }
            stream.Position = propertiesEnd;
            // A null record is 25 bytes with 64-bit fields and 13 with 32-bit ones; children exist
            // only when more than that remains after the properties.
            var nestedSentinelBytes = wideOffsets ? 25 : 13;
            if (propertiesEnd < endOffset - nestedSentinelBytes) { ReadBinaryNodes(reader, endOffset, wideOffsets, slots, depth + 1); }
            // Jumping to the declared end skips anything the recursion did not consume.
            stream.Position = endOffset;
        }
    }

    /// <summary>
    /// Consumes one typed property and returns its text only for string ('S') properties. Other
    /// types are skipped by their fixed sizes; arrays are skipped by their stored byte length after
    /// the count and encoding fields.
    /// </summary>
    private static string? ReadBinaryProperty(BinaryReader reader)
    {
        var type = (char)reader.ReadByte();
        switch (type)
        {
            case 'Y': reader.ReadInt16(); return null;
            case 'C': reader.ReadByte(); return null;
            case 'I' or 'F': reader.ReadBytes(4); return null;
            case 'L' or 'D': reader.ReadBytes(8); return null;
            // The checked cast makes a length of 2^31 or more throw OverflowException rather than
            // wrap negative.
            case 'S': return Encoding.UTF8.GetString(reader.ReadBytes(checked((int)reader.ReadUInt32())));
            case 'R': reader.ReadBytes(checked((int)reader.ReadUInt32())); return null;
            case 'i' or 'l' or 'f' or 'd' or 'b': reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadBytes(checked((int)reader.ReadUInt32())); return null;
            // An unknown type code stops parsing, because the size of the bytes that follow cannot
            // be known.
            default: throw new InvalidDataException($"Unsupported FBX property type '{type}'.");
        }
    }

    /// <summary>
    /// Normalises a raw name and adds it to the set; duplicates collapse. "Material::Brick" becomes
    /// "Brick", and an empty, control-character or over-256-character result is dropped.
    /// </summary>
    private static void AddMaterialSlot(ISet<string> slots, string value)
    {
        var terminator = value.IndexOf('\0');
        if (terminator >= 0) { value = value[..terminator]; }
        var separatorIndex = value.LastIndexOf("::", StringComparison.Ordinal);
        var slot = (separatorIndex >= 0 ? value[(separatorIndex + 2)..] : value).Trim();
        if (slot.Length > 0 && slot.Length <= 256 && slot.All(character => !char.IsControl(character)))
        {
            slots.Add(slot);
        }
    }

    private static string EscapeKv3(string value)
    {
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again; a"b\c becomes a\"b\\c.
        return value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    private static bool IsManagedInspectionOutput(string modelPath, string materialPath)
    {
        // Both files must exist and carry the expected headers; if only one exists the pair counts
        // as foreign and nothing is overwritten.
        return File.Exists(modelPath) &&
            File.Exists(materialPath) &&
            File.ReadAllText(modelPath).StartsWith("<!-- kv3 encoding:text:", StringComparison.Ordinal) &&
            File.ReadAllText(materialPath).StartsWith("// Genesis Validator ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves an Assets-relative resource using either separator and accepts it only if it lands
    /// strictly inside the assets folder, compared case-insensitively. "gv/../../x" and the folder
    /// itself are rejected. The out path is set even when the result is false.
    /// </summary>
    private static bool TryResolveManagedPath(string assetsPath, string resourcePath, out string fullPath)
    {
        fullPath = string.Empty;
        // Rooted input is refused before combining, since Path.Combine would otherwise discard the
        // assets folder.
        if (string.IsNullOrWhiteSpace(resourcePath) || Path.IsPathRooted(resourcePath)) { return false; }
        try
        {
            fullPath = Path.GetFullPath(Path.Combine(assetsPath, resourcePath.Replace('/', Path.DirectorySeparatorChar)));
            return fullPath.StartsWith(assetsPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    private static bool TryReadString(JsonObject value, string property, out string result)
    {
        result = string.Empty;
        // True only for a present, non-empty string; null, missing and empty all read as false.
        try { result = value[property]?.GetValue<string>() ?? string.Empty; return result.Length > 0; }
        // Values that are not JSON strings are treated as omitted instead of
        // aborting the complete preparation.
        catch (Exception exception) when (exception is InvalidOperationException or FormatException) { return false; }
    }

    private static void WriteTextAtomic(string path, string text)
    {
        // The temporary sits beside the target so the move replaces the target in one step on the
        // same volume.
        var temporary = path + ".tmp";
        try
        {
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Runs after both success and failure; after a successful move the temporary no longer
            // exists, so this only clears leftovers from a failed write or move.
            if (File.Exists(temporary)) { File.Delete(temporary); }
        }
    }

    private static void WriteJsonAtomic(string path, JsonObject manifest)
    {
        var temporary = path + ".tmp";
        try
        {
            // Indented JSON in UTF-8 without a byte-order mark, with a trailing newline, replaced
            // through the same temporary-and-move pattern as WriteTextAtomic.
            File.WriteAllText(temporary, manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine, new UTF8Encoding(false));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) { File.Delete(temporary); }
        }
    }

    private static string HashFile(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Produces 64 uppercase hex characters, the form Sha256Pattern accepts and the manifest
        // comparison expects.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Appends the error to the collected issues and returns a snapshot with a "Failed" status and
    /// no model resource.
    /// </summary>
    private static BuildingCandidateSboxPreparationResult Failed(string candidateId, string manifestPath, ICollection<BuildingAssetInspectionIssue> issues, string code, string message)
    {
        issues.Add(new BuildingAssetInspectionIssue(code, BuildingAssetInspectionSeverity.Error, message));
        return new BuildingCandidateSboxPreparationResult(false, candidateId, "Failed", manifestPath, string.Empty, issues.ToArray());
    }

    private static BuildingAssetInspectionIssue Information(string code, string message) => new(code, BuildingAssetInspectionSeverity.Information, message);
    /// <summary>
    /// Lowercase alphanumeric runs joined by single dots or hyphens, with no leading or trailing
    /// separator.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)] private static partial Regex CandidateIdPattern();
    [GeneratedRegex("^[A-F0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex Sha256Pattern();
    /// <summary>
    /// Matches ASCII lines such as Material: 123, "Material::Brick", and captures Brick, the
    /// optional "Material::" prefix being skipped.
    /// </summary>
    [GeneratedRegex(@"Material\s*:\s*-?\d+\s*,\s*""(?:Material::)?([^""]+)""", RegexOptions.CultureInvariant)] private static partial Regex AsciiMaterialPattern();
}
