/*
 * Drives the intake steps for FBX sources: inspection, staging, deletion of managed buildings, and
 * geometry measurement with its budget warnings. Sources are built in memory by TestFbx and
 * written under a per-instance temporary root, which Dispose removes. Staging writes under
 * Assets/gv/candidates and updates Assets/gv/active-candidate.json; the deletion tests seed that
 * same layout by hand. Most assertions compare exact codes, file lists and hashes, so a test fails
 * on any extra issue or file, not just on a missing one.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Genesis.Validator.Core;
using Genesis.Validator.Intake;
using Node = Genesis.Validator.Tests.TestFbx.Node;

namespace Genesis.Validator.Tests;

public sealed class IntakeTests : IDisposable
{
    // A PNG signature, a few bytes and the IEND chunk.
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 4, 73, 72, 68, 82, 1, 2, 3, 4, 0, 0, 0, 0, 73, 69, 78, 68, 174, 66, 96, 130];
    private readonly string root = Path.Combine(Path.GetTempPath(), "gv-intake-" + Guid.NewGuid().ToString("N"));

    public IntakeTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// The assets folder and the gv paths under it mirror where staging publishes candidates and
    /// the active pointer.
    /// </summary>
    private string Assets => Path.Combine(root, "assets");
    private string CandidatesRoot => Path.Combine(Assets, "gv", "candidates");
    private string ActivePointer => Path.Combine(Assets, "gv", "active-candidate.json");

    private string WriteFile(string relative, byte[] bytes)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private string WriteText(string relative, string text) => WriteFile(relative, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Defaults give a valid ID and name with NonEnterable access, so a test changes only the input
    /// it is probing.
    /// </summary>
    private static BuildingAssetInspectionResult Inspect(string path, string id = "modern.town_hall", string name = "Town Hall") =>
        BuildingAssetSourceInspector.Inspect(new BuildingAssetIntakeRequest(path, id, name, BuildingAccessMode.NonEnterable));

    /// <summary>
    /// With the default ID modern.town_hall and style "modern", the tests expect the candidate
    /// folder modern-town-hall.
    /// </summary>
    private BuildingCandidateStagingResult Stage(BuildingAssetInspectionResult inspection, string style = "modern") =>
        BuildingCandidateStager.Stage(new BuildingCandidateStagingRequest(inspection, style, CandidatesRoot));

    private static JsonNode Json(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    /// <summary>
    /// Keeps only error-severity codes. Warnings such as unresolved texture references are left
    /// out, and they do not stop Passed.
    /// </summary>
    private static string[] Errors(IEnumerable<BuildingAssetInspectionIssue> issues) =>
        issues.Where(issue => issue.Severity == BuildingAssetInspectionSeverity.Error).Select(issue => issue.Code).ToArray();

    [Fact]
    public void Inspect_PassesBinaryFbxWithAdjacentTexture()
    {
        // The model references two textures, but only the albedo file is written beside it.
        var bytes = TestFbx.House(["Wall"], "wall_albedo.png", "roof_normal.png");
        var path = WriteFile("src/house.fbx", bytes);
        WriteFile("src/wall_albedo.png", Png);

        var result = Inspect(path);

        Assert.True(result.Passed);
        // SourceBytes is the file length, and SourceSha256 is the SHA-256 of the bytes as
        // upper-case hex, the form Convert.ToHexString produces.
        Assert.Equal(("fbx", bytes.LongLength, Convert.ToHexString(SHA256.HashData(bytes))), (result.SourceFormat, result.SourceBytes, result.SourceSha256));
        Assert.Equal(new[] { "wall_albedo.png" }, result.CandidateTextureFiles);
        Assert.Equal(new[] { "roof_normal.png", "wall_albedo.png" }, result.ReferencedTextureFiles);
        // "normal" is listed although roof_normal.png is missing, so channels come from the
        // references, not from the files found.
        Assert.Equal(new[] { "albedo", "normal" }, result.TextureChannels);
        // Passed is still true with this issue, and only the missing name is reported.
        var unresolved = Assert.Single(result.Issues, issue => issue.Code == "INTAKE_TEXTURE_REFERENCES_UNRESOLVED");
        Assert.Contains("roof_normal.png", unresolved.Message);
        Assert.DoesNotContain("wall_albedo.png", unresolved.Message);
    }

    [Fact]
    public void Inspect_MatchesEmbeddedPngToAdjacentFileByBytes()
    {
        // PNG bytes appended after the FBX data must be detected as one embedded texture.
        var path = WriteFile("src/house.fbx", [.. TestFbx.House(["Wall"]), .. Png]);
        WriteFile("src/wall.png", Png);
        // other.png differs by one trailing byte, so its hash differs. It stays unmatched, which
        // shows matching goes by content, not by name.
        WriteFile("src/other.png", [.. Png, 0]);

        var result = Inspect(path);

        var embedded = Assert.Single(result.EmbeddedTextures);
        // The first embedded image has ordinal 0. Its size and hash are those of the appended PNG.
        Assert.Equal((0, (long)Png.Length, Convert.ToHexString(SHA256.HashData(Png))), (embedded.Ordinal, embedded.Bytes, embedded.Sha256));
        Assert.Equal(new[] { "wall.png" }, embedded.MatchingCandidateFiles);
        Assert.Equal(new[] { "other.png" }, result.UnmatchedCandidateTextureFiles);
    }

    [Theory]
    [InlineData("no-name", "INTAKE_DISPLAY_NAME_REQUIRED")]
    [InlineData("bad-id", "INTAKE_LOGICAL_ID_INVALID")]
    [InlineData("missing", "INTAKE_SOURCE_MISSING")]
    [InlineData("empty", "INTAKE_SOURCE_EMPTY")]
    [InlineData("wrong-extension", "INTAKE_FORMAT_UNSUPPORTED")]
    [InlineData("bad-header", "INTAKE_FBX_HEADER_INVALID")]
    public void Inspect_ReportsExactlyTheInputError(string fault, string expectedCode)
    {
        // The default arm, for no-name and bad-id, writes a valid FBX, so only the ID or name is
        // at fault.
        var path = fault switch
        {
            "missing" => Path.Combine(root, "src", "absent.fbx"),
            "empty" => WriteFile("src/house.fbx", []),
            "wrong-extension" => WriteFile("src/house.obj", TestFbx.House(["Wall"])),
            "bad-header" => WriteText("src/house.fbx", "not an fbx file"),
            _ => WriteFile("src/house.fbx", TestFbx.House(["Wall"])),
        };

        // "Modern..Hall" breaks the ID rules. A name of only spaces counts as missing.
        var result = Inspect(path, fault == "bad-id" ? "Modern..Hall" : "modern.hall", fault == "no-name" ? "  " : "Hall");

        Assert.False(result.Passed);
        // Exactly one error each. A wrong extension on valid FBX content, for example, gives only
        // INTAKE_FORMAT_UNSUPPORTED.
        Assert.Equal(new[] { expectedCode }, Errors(result.Issues));
    }

    [Fact]
    public void Stage_PublishesFolderManifestAndActivePointer()
    {
        var source = WriteFile("src/house.fbx", TestFbx.House(["Wall"], "wall_albedo.png"));
        WriteFile("src/wall_albedo.png", Png);
        var inspection = Inspect(source);

        var result = Stage(inspection);

        Assert.Equal((true, "Staged", Path.Combine(CandidatesRoot, "modern-town-hall")), (result.Passed, result.State, result.CandidateDirectory));
        // The source is copied as source.fbx and the found texture as a numbered evidence file.
        // Paths are relative with forward slashes.
        Assert.Equal(new[] { "candidate.json", "source.fbx", "texture-evidence/texture-001.png" }, result.ManagedFiles);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(result.CandidateDirectory, "source.fbx")));
        var manifest = Json(result.ManifestPath);
        Assert.Equal(("modern.town_hall", "NonEnterable", "Staged", inspection.SourceSha256),
            ((string?)manifest["id"], (string?)manifest["accessMode"], (string?)manifest["status"], (string?)manifest["sourceSha256"]));
        var pointer = Json(ActivePointer);
        // The pointer's manifest path is relative to the assets folder and uses forward slashes on
        // every platform.
        Assert.Equal(("modern.town_hall", "gv/candidates/modern-town-hall/candidate.json"), ((string?)pointer["candidateId"], (string?)pointer["manifest"]));
        // No temporary staging folder is left behind.
        Assert.Single(Directory.GetDirectories(CandidatesRoot));
    }

    [Fact]
    public void Stage_SameFileIsAlreadyStagedAndAnotherFileUnderTheSameIdConflicts()
    {
        var first = Inspect(WriteFile("a/house.fbx", TestFbx.House(["Wall"])));
        Assert.Equal("Staged", Stage(first).State);
        // Removing the pointer lets the repeat stage show that it writes the pointer again.
        File.Delete(ActivePointer);

        var again = Stage(first);
        // Staging the same inspection again succeeds as AlreadyStaged instead of failing or making
        // a second folder.
        Assert.Equal((true, "AlreadyStaged"), (again.Passed, again.State));
        Assert.True(File.Exists(ActivePointer));

        // A different source under the same ID is a conflict, and the first manifest keeps its
        // hash.
        var conflict = Stage(Inspect(WriteFile("b/house.fbx", TestFbx.House(["Roof"]))));
        Assert.False(conflict.Passed);
        Assert.Equal(new[] { "STAGE_DESTINATION_CONFLICT" }, Errors(conflict.Issues));
        Assert.Equal(first.SourceSha256, (string?)Json(again.ManifestPath)["sourceSha256"]);
    }

    [Fact]
    public void Stage_RefusesSourceChangedAfterInspection()
    {
        var path = WriteFile("src/house.fbx", TestFbx.House(["Wall"]));
        var inspection = Inspect(path);
        // The file changes after inspection, so staging must rehash the source and compare it with
        // the inspected hash.
        File.WriteAllBytes(path, TestFbx.House(["Roof"]));

        var result = Stage(inspection);

        Assert.False(result.Passed);
        Assert.Equal(new[] { "STAGE_SOURCE_CHANGED" }, Errors(result.Issues));
        // The refusal creates nothing, not even the candidates root.
        Assert.False(Directory.Exists(CandidatesRoot));
    }

    private void WriteManagedBuildings(string? catalog = null)
    {
        // Two candidates, a catalog listing both, a pointer to modern.house and a status marker
        // naming other.one. Deleting modern.house must clear only markers that name it.
        WriteText("assets/gv/candidates/modern-house/candidate.json", """{"id":"modern.house"}""");
        WriteText("assets/gv/candidates/modern-house/source.fbx", "x");
        WriteText("assets/gv/candidates/other-one/candidate.json", """{"id":"other.one"}""");
        WriteText("assets/gv/library/buildings.catalog.json", catalog ?? """{"schemaVersion":1,"buildings":[{"id":"modern.house"},{"id":"other.one"}]}""");
        WriteText("assets/gv/active-candidate.json", """{"schemaVersion":1,"candidateId":"modern.house"}""");
        WriteText("assets/gv/validator-status.json", """{"candidateId":"other.one"}""");
    }

    [Fact]
    public void Delete_RemovesFolderCatalogEntryAndMatchingMarkersOnly()
    {
        WriteManagedBuildings();

        var result = ManagedBuildingDeletion.Delete(Assets, "modern.house");

        Assert.True(result.Succeeded && result.CatalogEntryRemoved && result.CandidateFolderRemoved && result.ActivePointerRemoved, result.Message);
        Assert.Equal(new[] { "other-one" }, Directory.GetDirectories(CandidatesRoot).Select(Path.GetFileName));
        var catalog = Json(Path.Combine(Assets, "gv", "library", "buildings.catalog.json"));
        Assert.Equal(new[] { "other.one" }, catalog["buildings"]!.AsArray().Select(node => (string?)node!["id"]));
        Assert.False(File.Exists(ActivePointer));
        Assert.True(File.Exists(Path.Combine(Assets, "gv", "validator-status.json")));
        // No temporary ".deleting-" folder may remain under gv after a successful delete.
        Assert.DoesNotContain(Directory.GetDirectories(Path.Combine(Assets, "gv")), path => Path.GetFileName(path).StartsWith(".deleting-"));
    }

    /// <summary>
    /// Rows in order: a path-escaping ID, an unknown ID, an unsupported catalog schema, and a
    /// catalog that lists the ID twice. Each must be refused before anything on disk changes.
    /// </summary>
    [Theory]
    [InlineData("../modern.house", null)]
    [InlineData("missing.one", null)]
    [InlineData("modern.house", """{"schemaVersion":2,"buildings":[{"id":"modern.house"}]}""")]
    [InlineData("modern.house", """{"schemaVersion":1,"buildings":[{"id":"modern.house"},{"id":"modern.house"}]}""")]
    public void Delete_RefusesWithoutChangingAnything(string id, string? catalog)
    {
        WriteManagedBuildings(catalog);
        var catalogPath = Path.Combine(Assets, "gv", "library", "buildings.catalog.json");
        var catalogBefore = File.ReadAllText(catalogPath);

        var result = ManagedBuildingDeletion.Delete(Assets, id);

        Assert.False(result.Succeeded);
        Assert.True(Directory.Exists(Path.Combine(CandidatesRoot, "modern-house")));
        Assert.Equal(catalogBefore, File.ReadAllText(catalogPath));
        Assert.True(File.Exists(ActivePointer));
    }

    [Fact]
    public void GeometryInspect_CountsTrianglesVerticesAndMeshesOnceEachFile()
    {
        // A pentagon (3 triangles) and a quad (2).
        var path = WriteFile("geo/block.fbx", TestFbx.Write(new Node("Objects", [], new Node("Geometry", ["Geometry::A"],
            new Node("Vertices", [new double[15]]), new Node("PolygonVertexIndex", [new[] { 0, 1, 2, 3, -5, 0, 1, 2, -4 }])))));
        var house = WriteFile("geo/house.fbx", TestFbx.House(["Wall"]));

        // The block path is passed twice but counted once.
        var measurement = BuildingGeometryBudget.Inspect([path, house, path]);

        // Fields are triangles, vertices, meshes. The block gives 5 triangles and 5 vertices, so
        // the house accounts for the other 3 triangles and 5 vertices, and each file adds one
        // mesh.
        Assert.Equal(new BuildingGeometryMeasurement(8, 10, 2), measurement);
        Assert.True(measurement.IsComplete);
    }

    [Theory]
    [InlineData("ascii")]
    [InlineData("no-mesh")]
    [InlineData("unterminated")]
    [InlineData("missing")]
    public void GeometryInspect_ReportsIncompleteMeasurement(string fault)
    {
        // Nine doubles make 3 vertices. Without a negative index the polygon is never closed,
        // which is the "unterminated" fault.
        Node Polygons(params int[] indices) => new("Objects", [], new Node("Geometry", ["Geometry::A"],
            new Node("Vertices", [new double[9]]), new Node("PolygonVertexIndex", [indices])));
        var path = fault switch
        {
            "ascii" => WriteText("geo/house.fbx", "; FBX 7.4.0 project file\n"),
            "no-mesh" => WriteFile("geo/house.fbx", TestFbx.Write(new Node("Objects", [], new Node("Model", ["Model::Empty"])))),
            "unterminated" => WriteFile("geo/house.fbx", TestFbx.Write(Polygons(0, 1, 2))),
            _ => Path.Combine(root, "geo", "absent.fbx"),
        };

        var measurement = BuildingGeometryBudget.Inspect([path]);

        Assert.False(measurement.IsComplete);
        // Any incomplete measurement gives this warning, even though the downtown budget is the
        // looser one.
        Assert.StartsWith("GEOMETRY NOT FULLY MEASURED", BuildingGeometryBudget.Warning(measurement, downtown: true));
    }

    /// <summary>
    /// Ordinary limits are 50,000 suggested and 100,000 high, while downtown doubles both. A count
    /// equal to the limit gives no warning; one more triangle crosses it.
    /// </summary>
    [Theory]
    [InlineData(50_000, false, null)]
    [InlineData(50_001, false, "OVER SUGGESTED BUDGET")]
    [InlineData(100_001, false, "HIGH GEOMETRY COST")]
    [InlineData(100_000, true, null)]
    [InlineData(200_000, true, "OVER SUGGESTED BUDGET")]
    [InlineData(200_001, true, "HIGH GEOMETRY COST")]
    public void GeometryWarning_UsesDowntownAndOrdinaryThresholds(long triangles, bool downtown, string? expectedPrefix)
    {
        var warning = BuildingGeometryBudget.Warning(new BuildingGeometryMeasurement(triangles, 1, 1), downtown);

        if (expectedPrefix is null) Assert.Null(warning);
        else Assert.StartsWith(expectedPrefix, warning);
    }
}
