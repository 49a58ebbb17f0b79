/*
 * Checks the building library core rules through their public calls. It covers lifecycle
 * transitions, profile resolution and support, compatibility lookup, the inventory view,
 * saved-output receipts and the launch coordinator. Each test class instance owns a fresh
 * temporary folder, which Dispose deletes with its contents. xUnit creates a new instance per
 * test, so no test sees another's files. The launch tests use no disk at all; they only record the
 * order of prepare and launch calls.
 */
using Genesis.BuildingContracts;
using Genesis.Validator.Core.BuildingLibrary;
using Origin = Genesis.BuildingContracts.BuildingCatalogOrigin;
using Profiles = Genesis.Validator.Core.BuildingLibrary.BuildingValidationProfiles;
using Result = Genesis.Validator.Core.BuildingLibrary.BuildingLibraryResult<Genesis.Validator.Core.BuildingLibrary.ValidationSession>;
using State = Genesis.BuildingContracts.BuildingCatalogLifecycleState;

namespace Genesis.Validator.Tests;

public sealed class CoreRulesTests : IDisposable
{
    /// <summary>
    /// The random suffix keeps folders from parallel or repeated runs apart.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "gv-core-" + Guid.NewGuid().ToString("N"));

    public CoreRulesTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void LifecycleTransitions_AllowExactlyTheGovernedPairs()
    {
        var states = Enum.GetValues<State>();

        // Every ordered pair is asked, including a state paired with itself. SelectMany keeps enum
        // order (outer state, then requested state). Assert.Equal compares sequences, so
        // reordering the enum members would fail this test even if the allowed pairs stayed the
        // same.
        var allowed = states.SelectMany(current => states.Where(requested => BuildingLifecycleTransitionPolicy.IsAllowed(current, requested))
            .Select(requested => $"{current}->{requested}"));

        // No state may move to itself, and Failed is terminal.
        Assert.Equal(new[]
        {
            "Draft->Registered", "Registered->Draft", "Registered->Preparing", "Preparing->ReadyForValidation",
            "ReadyForValidation->Validating", "ReadyForValidation->Failed", "Validating->Validated",
            "Validated->Validating", "Validated->Failed",
        }, allowed);
    }

    [Fact]
    public void ValidationProfiles_ResolveEveryAccessModeToExteriorAndRefuseUnknownModes()
    {
        // Every defined access mode must resolve successfully, and to the same profile.
        Assert.All(Enum.GetValues<BuildingPackageAccessMode>(), mode => Assert.Equal(Profiles.ExteriorV2, Profiles.Resolve(mode).Value));

        // The previous assert covers every defined member, so 99 can only pass the failure check
        // below if it is not a defined mode. C# allows casting any int to an enum.
        var unknown = Profiles.Resolve((BuildingPackageAccessMode)99);
        // Packing success flag, code and value into one tuple makes a single assert check that the
        // failure carries no profile.
        Assert.Equal((false, "VALIDATION_PROFILE_UNSUPPORTED", (string?)null), (unknown.Succeeded, unknown.Code, unknown.Value));
    }

    /// <summary>
    /// The upper-case row shows that profile IDs are compared case-sensitively. A legacy candidate
    /// accepts both exterior profiles but not the enterable one. An unreal level is refused even
    /// the profile that a legacy candidate accepts.
    /// </summary>
    [Theory]
    [InlineData("managed-package", Profiles.EnterableV1, true)]
    [InlineData("managed-package", "building.unknown.v1", false)]
    [InlineData("legacy-candidate", Profiles.ExteriorV2, true)]
    [InlineData("legacy-candidate", Profiles.ExteriorOnlyV1, true)]
    [InlineData("legacy-candidate", Profiles.EnterableV1, false)]
    [InlineData("legacy-candidate", "BUILDING.EXTERIOR.V2", false)]
    [InlineData("unreal-level", Profiles.ExteriorV2, false)]
    public void ValidationProfiles_SupportOnlyTheProfilesOfEachTarget(string targetKind, string profileId, bool expected) =>
        Assert.Equal(expected, Profiles.SupportsTarget(targetKind, profileId));

    [Fact]
    public void CompatibilityRules_FindMatchesProfileIdExactly()
    {
        var rules = BuildingProfileCompatibilityRules.Version1;
        // Only an exact ID match is found. A case-only difference gives null, and a null ID also
        // gives null rather than throwing. The null-forgiving operator only silences the nullable
        // warning.
        Assert.Equal("modern", BuildingProfileCompatibilityRules.Find(rules, "modern_downtown_v1")?.RequiredGenreId);
        Assert.Null(BuildingProfileCompatibilityRules.Find(rules, "Modern_Downtown_v1"));
        Assert.Null(BuildingProfileCompatibilityRules.Find(rules, null!));
    }

    private static BuildingCatalogEntry Entry(string id, string name, State lifecycle, Origin origin, params string[] profiles) =>
        new(id, name, "1.0.0", new string('A', 64), profiles, lifecycle, origin);

    [Fact]
    public void Inventory_CountsOnlyActiveValidatorEntriesPerProfileAndSortsRowsByName()
    {
        // The policy lists b_profile first, but the view returns a_profile first, so allowance
        // rows are reordered rather than kept in policy order.
        var policy = new BuildingLibraryPolicy([new("b_profile", "Bravo", 2), new("a_profile", "Alpha", 5)]);
        var snapshot = new BuildingCatalogSnapshot([
            Entry("one", "beta house", State.Active, Origin.ValidatorV2, "a_profile", "b_profile"),
            Entry("two", "Alpha house", State.Active, Origin.ValidatorV2, "a_profile"),
            Entry("three", "Gamma", State.Active, Origin.FrameworkImporter, "a_profile", "b_profile"),
            Entry("four", "delta", State.Approved, Origin.ValidatorV2, "a_profile", "b_profile"),
            Entry("five", "Epsilon", State.Archived, Origin.ValidatorV2, "unknown_v1"),
        ]);

        var view = BuildingLibraryInventoryPresenter.Create(snapshot, policy);

        // Trace for a_profile: "one" and "two" are Active and ValidatorV2, giving 2 of 5. "three"
        // is excluded by its FrameworkImporter origin, and "four" because it is only Approved.
        // b_profile has just "one", giving 1 of 2. Summary is "count / allowed".
        Assert.Equal(new[] { ("a_profile", 2, 5, "2 / 5"), ("b_profile", 1, 2, "1 / 2") },
            view.Allowances.Select(row => (row.ProfileId, row.ActiveCustom, row.Allowed, row.Summary)));
        // Names order case-insensitively: Alpha house, beta house, delta, Epsilon, Gamma. An
        // ordinal sort would put Epsilon and Gamma before beta, so this list proves case is
        // ignored.
        Assert.Equal(new[] { "two", "one", "four", "five", "three" }, view.Buildings.Select(row => row.BuildingId));
        var one = view.Buildings.Single(row => row.BuildingId == "one");
        // ActiveSlotUse pairs each profile's display name from the policy with that profile's
        // allowance summary.
        Assert.Equal(("a_profile, b_profile", "Alpha 2 / 5, Bravo 1 / 2"), (one.Profiles, one.ActiveSlotUse));
        // A profile that the policy does not know is shown as its ID followed by "unknown", with
        // no count.
        Assert.Equal("unknown_v1 unknown", view.Buildings.Single(row => row.BuildingId == "five").ActiveSlotUse);
    }

    /// <summary>
    /// The last row shows that a row from another origin offers no action at all, not even Delete.
    /// Unassigned without a profile can get profiles but cannot be activated.
    /// </summary>
    [Theory]
    [InlineData(State.Imported, true, true, "BeginValidation,Delete")]
    [InlineData(State.Validating, true, true, "CancelValidation,Delete")]
    [InlineData(State.ValidationReady, true, true, "Approve,Delete")]
    [InlineData(State.Approved, true, true, "AssignProfiles,Activate,Archive,Delete")]
    [InlineData(State.Unassigned, true, false, "AssignProfiles,Archive,Delete")]
    [InlineData(State.Active, true, true, "Deactivate,Delete")]
    [InlineData(State.Archived, true, true, "Restore,Delete")]
    [InlineData(State.Approved, false, true, "")]
    public void Inventory_RowOffersOnlyTheActionsOfItsLifecycleAndOrigin(State lifecycle, bool validatorV2, bool hasProfile, string expected)
    {
        var entry = Entry("house", "House", lifecycle, validatorV2 ? Origin.ValidatorV2 : Origin.FrameworkImporter,
            hasProfile ? new[] { "modern_downtown_v1" } : []);

        var row = Assert.Single(BuildingLibraryInventoryPresenter.Create(new BuildingCatalogSnapshot([entry]), BuildingLibraryPolicy.Default).Buildings);

        // Collects the names of the row's true bool properties, minus each name's first three
        // characters. The expected string must match the order in which reflection returns those
        // properties.
        var flags = typeof(BuildingLibraryInventoryRow).GetProperties()
            .Where(property => property.PropertyType == typeof(bool) && (bool)property.GetValue(row)!).Select(property => property.Name[3..]);
        Assert.Equal(expected, string.Join(",", flags));
    }

    private string WriteOutput(string name)
    {
        // One nested file makes Record walk subfolders and store paths relative to the folder.
        var folder = Path.Combine(root, name);
        Directory.CreateDirectory(Path.Combine(folder, "materials"));
        File.WriteAllText(Path.Combine(folder, "model.vmdl"), "model");
        File.WriteAllText(Path.Combine(folder, "materials", "wall.vmat"), "wall");
        return folder;
    }

    [Fact]
    public void SavedOutput_RecordsAndVerifiesTheExactFiles()
    {
        var folder = WriteOutput("out");
        // A folder with no files cannot be recorded and throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SavedBuildingOutput.Record(Directory.CreateDirectory(Path.Combine(root, "empty")).FullName));

        SavedBuildingOutput.Record(folder);
        var receipt = SavedBuildingOutput.Verify(folder);
        // Recording an already recorded folder again must not throw.
        SavedBuildingOutput.Record(folder);

        Assert.Equal(Path.GetFullPath(folder), receipt.Folder);
        // Only the two content files appear, so the receipt file written into the folder is not
        // listed in itself.
        Assert.Equal(new[] { Path.Combine("materials", "wall.vmat"), "model.vmdl" }, receipt.Files.Select(file => file.Path));
    }

    [Theory]
    [InlineData("edited")]
    [InlineData("added")]
    [InlineData("removed")]
    [InlineData("nested-receipt-name")]
    [InlineData("moved")]
    public void SavedOutput_VerifyRefusesAChangedFolder(string change)
    {
        var folder = WriteOutput("out");
        SavedBuildingOutput.Record(folder);
        // Each case changes the folder after Record. "nested-receipt-name" puts a file with the
        // receipt's name in a subfolder; it counts as an extra file, not as a receipt.
        switch (change)
        {
            case "edited": File.WriteAllText(Path.Combine(folder, "model.vmdl"), "other"); break;
            case "added": File.WriteAllText(Path.Combine(folder, "extra.txt"), "x"); break;
            case "removed": File.Delete(Path.Combine(folder, "materials", "wall.vmat")); break;
            case "nested-receipt-name": File.WriteAllText(Path.Combine(folder, "materials", SavedBuildingOutput.ReceiptName), "{}"); break;
            // The assignment inside the call moves the folder and points the test at the new
            // place. The receipt still holds the old full path, so Verify must refuse.
            case "moved": Directory.Move(folder, folder = Path.Combine(root, "elsewhere")); break;
        }

        Assert.Throws<InvalidDataException>(() => SavedBuildingOutput.Verify(folder));
        // Delete verifies first, so a changed folder is refused and left in place.
        Assert.Throws<InvalidDataException>(() => SavedBuildingOutput.Delete(folder));
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void SavedOutput_DeleteRefusesOverlappingProtectedSourceAndDeletesOtherwise()
    {
        var folder = WriteOutput("out");
        SavedBuildingOutput.Record(folder);

        // The protected source may equal the folder, lie inside it, or contain it. Each overlap
        // refuses deletion and keeps the folder.
        foreach (var source in new[] { folder, Path.Combine(folder, "materials"), root })
        {
            Assert.Throws<InvalidDataException>(() => SavedBuildingOutput.Delete(folder, source));
            Assert.True(Directory.Exists(folder));
        }

        // A sibling whose name only starts with the folder's name does not overlap.
        SavedBuildingOutput.Delete(folder, "", Path.Combine(root, "out2"));
        // With no overlapping source, Delete removes the folder.
        Assert.False(Directory.Exists(folder));
    }

    /// <summary>
    /// Each call gets a fresh session ID, so the two sessions in a test are distinct.
    /// </summary>
    private static ValidationSession Session() => new(2, "genesis-validation-session", Guid.NewGuid().ToString("D"),
        DateTimeOffset.UtcNow, "legacy-candidate", null, null, Profiles.ExteriorV2, 1);

    private static Result Ok(ValidationSession session) =>
        Result.Success(session, "OK", "ok");

    [Fact]
    public async Task LaunchCoordinator_SecondCommandPreparesOnlyAfterFirstLaunchReturns()
    {
        var coordinator = new ValidationSessionLaunchCoordinator();
        // Asynchronous continuations keep SetResult from running the rest of the first launch
        // inline on the test thread.
        var releaseFirstLaunch = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var events = new List<string>();
        // A local function that builds a prepare delegate. It logs its name and completes
        // synchronously with a successful session.
        Func<CancellationToken, Task<Result>> Prepare(string name) =>
            _ => { events.Add("prepare " + name); return Task.FromResult(Ok(Session())); };

        var first = coordinator.RunAsync(Prepare("first"), async (session, _) =>
        {
            events.Add("launch first");
            await releaseFirstLaunch.Task;
            return Ok(session);
        });
        var second = coordinator.RunAsync(Prepare("second"), (session, _) => { events.Add("launch second"); return Task.FromResult(Ok(session)); });

        // The first command ran prepare and launch before RunAsync returned, and is now blocked on
        // the release. The second has not even prepared, so the gate covers preparation as well as
        // launch.
        Assert.Equal(new[] { "prepare first", "launch first" }, events);
        Assert.False(second.IsCompleted);
        releaseFirstLaunch.SetResult();
        // The timeout turns a gate that never opens into a test failure instead of a hang.
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(new[] { "prepare first", "launch first", "prepare second", "launch second" }, events);
    }

    [Fact]
    public async Task LaunchCoordinator_NeverLaunchesAFailedPreparationAndFreesTheGate()
    {
        var coordinator = new ValidationSessionLaunchCoordinator();
        var launches = 0;
        // Every run is wrapped in a ten-second timeout, and each launch increments the counter.
        Task<Result> Run(Func<CancellationToken, Task<Result>> prepare) => coordinator.RunAsync(prepare, (session, _) =>
            { launches++; return Task.FromResult(Ok(session)); }).WaitAsync(TimeSpan.FromSeconds(10));
        var failed = Result.Failure("PREPARE_FAILED", "not prepared");
        // This result claims success but carries no session. Like the failure above it, it must
        // not be launched.
        var noSession = new Result(true, "EMPTY", "no session", null);

        // Each call would time out if an earlier one had kept the gate.
        Assert.Same(failed, await Run(_ => Task.FromResult(failed)));
        Assert.Same(noSession, await Run(_ => Task.FromResult(noSession)));
        // An exception from prepare reaches the caller and must still release the gate.
        await Assert.ThrowsAsync<IOException>(() => Run(_ => throw new IOException("disk")));
        Assert.Equal(0, launches);

        // After three runs that never launched, a good preparation launches exactly once.
        Assert.True((await Run(_ => Task.FromResult(Ok(Session())))).Succeeded);
        Assert.Equal(1, launches);
    }
}
