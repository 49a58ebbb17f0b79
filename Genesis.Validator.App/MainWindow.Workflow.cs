/*
 * Coordinates the window's long-running steps so that only one runs at a time, and carries a
 * building from file checks through an outside decision to saving. File checks are tagged with the
 * input revision, and a result from a superseded selection is discarded; checks that pass feed the
 * geometry budget review. After a session is launched, a two-second timer polls the session and
 * its evidence. An accepted decision becomes a draft on disk, and the user must save it or choose
 * to leave it before the window closes or another draft opens. Saving depends on the target kind:
 * a legacy candidate is finished into a new library folder, and a managed package goes through the
 * wizard, which binds a retained, hashed report to the draft.
 */
using Genesis.BuildingContracts;
using Genesis.Studio.Core;
using Genesis.Validator.Core.BuildingLibrary;
using Genesis.Validator.Intake;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Genesis.Validator.App;

/// <summary>
/// Busy state, file checks, the s&amp;box return watcher and saving of accepted work.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Only one piece of desktop, library or launch work runs at a time.
    /// </summary>
    private bool WorkflowBusy => desktopWorkInProgress || libraryWorkInProgress || sboxLaunchInProgress;

    /// <summary>
    /// Runs after each change of a busy flag, and returns early while WorkflowControls is not set
    /// yet.
    /// </summary>
    private void UpdateWorkflowBusy()
    {
        if (WorkflowControls is null) return;
        // A running validation keeps the controls locked across the separate steps it awaits.
        WorkflowControls.IsEnabled = !WorkflowBusy && !validatingSelection;
        // The budget gate is refreshed each time the lock changes, so both stay in step.
        UpdateBudgetGate();
    }

    /// <summary>
    /// A call made while any work is busy is dropped and the work never runs. An exception from the
    /// work becomes an error message instead of escaping. The finally block clears the flag even
    /// when the work fails.
    /// </summary>
    private async Task RunDesktopWork(string activity, Func<Task> work)
    {
        if (WorkflowBusy) return;
        // Trailing spaces, dashes and ellipses are trimmed so the text reads well in both
        // messages; for example "saving the validated building…" becomes "saving the validated
        // building".
        var description = activity.TrimEnd(' ', '-', '…');
        desktopWorkInProgress = true;
        UpdateWorkflowBusy();
        ApplicationStatusText.Text = "Working - " + description + "…";
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            ShowError("Stopped while " + description + ": " + ex.Message);
        }
        finally
        {
            desktopWorkInProgress = false;
            UpdateWorkflowBusy();
        }
    }

    /// <summary>
    /// Checks the selected input on a pool thread and records whether it passed. The revision taken
    /// at entry is compared both after waiting for the earlier check and after this check, so a
    /// result is only applied to the selection it was made for.
    /// </summary>
    private async Task CheckSelectedInputAsync()
    {
        var revision = inputRevision;
        // Checks run one at a time, so an older check has ended before this one starts.
        await inputCheckTask;
        // The selection may have changed or been cleared while the earlier check was still
        // running.
        if (revision != inputRevision || inputSource is null) return;

        // The legacy tab checks one chosen FBX file; any other tab checks the package folder.
        var legacy = MainTabControl.SelectedItem == LegacyFbxTab;
        var packageRoot = LibraryPackagePathTextBox.Text.Trim();
        var fbxPath = DetectedFbxComboBox.SelectedItem is string fbx
            ? Path.Combine(SourcePathTextBox.Text.Trim(), fbx)
            : null;
        // Passed state and budget review are cleared before checking, so a failed or superseded
        // check leaves nothing from an earlier pass in place.
        basicChecksRunning = true;
        inputChecksPassed = false;
        ResetBudgetReview();
        BasicValidationStatus.Text = "CHECKING FILES…";
        string? problem;
        BuildingGeometryMeasurement? measurement;
        // An exception from either check is shown as the problem text instead of being thrown.
        try
        {
            (problem, measurement) = await Task.Run(() => legacy ? CheckFbxInput(fbxPath) : CheckPackageInput(packageRoot));
        }
        catch (Exception ex)
        {
            (problem, measurement) = (ex.Message, null);
        }
        finally
        {
            basicChecksRunning = false;
        }

        // The selection changed while checking, so this result belongs to an older selection.
        if (revision != inputRevision)
        {
            // With the selection cleared there is nothing to prompt about, so the status text is
            // left unchanged.
            if (inputSource is not null)
                BasicValidationStatus.Text = "Selection changed. Click Check Files Again before continuing.";
            UpdateBudgetGate();
            return;
        }

        // A missing measurement counts as a failure even when no problem text was returned.
        if (problem is not null || measurement is null)
        {
            BasicValidationStatus.Text = "NEEDS ATTENTION\n\n" + problem;
            ApplicationStatusText.Text = "The file checks need attention.";
        }
        else
        {
            inputChecksPassed = true;
            budgetMeasurement = measurement;
            // Only package input gets a suggested budget profile, which is taken from its package
            // root.
            if (!legacy) SuggestBudgetProfile(packageRoot);
            RefreshBudgetReview();
            BasicValidationStatus.Text = "PASSED\n\n" + GeometrySummary(measurement) +
                (budgetNeedsReview ? "\nReview the geometry warning below before validating." : string.Empty);
            ApplicationStatusText.Text = "File checks passed. Select Next.";
        }
        UpdateBudgetGate();
    }

    /// <summary>
    /// Runs the library's contract checks first, then reads the manifest again only to list its FBX
    /// resources for geometry measurement. The .fbx extension is matched without regard to case,
    /// and each resource path is joined to the package root.
    /// </summary>
    private (string? Problem, BuildingGeometryMeasurement? Measurement) CheckPackageInput(string packageRoot)
    {
        var verified = buildingLibraryStore.VerifyPackageInput(packageRoot);
        if (!verified.Succeeded) return ($"{verified.Code}: {verified.Message}", null);
        // ReadPackage returns null on each read failure it catches, and all of those cases are
        // reported here as one message.
        if (ReadPackage(packageRoot) is not { } package) return ("The building package manifest could not be read.", null);
        var models = package.Resources
            .Where(resource => resource.Path.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
            .Select(resource => Path.Combine(packageRoot, resource.Path));
        return (null, BuildingGeometryBudget.Inspect(models));
    }

    /// <summary>
    /// Reads at most the first 1024 bytes. Because throwOnEndOfStream is false, a shorter file is
    /// read in full without error, and length then holds the number of bytes actually read.
    /// </summary>
    private static (string? Problem, BuildingGeometryMeasurement? Measurement) CheckFbxInput(string? fbxPath)
    {
        if (fbxPath is null) return ("Select the FBX file to check.", null);
        var header = new byte[1024];
        int length;
        using (var stream = File.OpenRead(fbxPath))
        {
            length = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }
        // Binary FBX starts with its magic; ASCII FBX starts with its "; FBX" comment line.
        var binary = header.AsSpan(0, length).StartsWith("Kaydara FBX Binary  \0"u8);
        // A byte-order mark and leading whitespace are stripped before the ASCII test, so a file
        // that opens with a BOM and a blank line still passes.
        var text = Encoding.UTF8.GetString(header, 0, length).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (!binary && !text.StartsWith("; FBX", StringComparison.Ordinal))
        {
            return (Path.GetFileName(fbxPath) + " is not a binary or ASCII FBX file.", null);
        }
        return (null, BuildingGeometryBudget.Inspect([fbxPath]));
    }

    /// <summary>
    /// Finds the inner package root and deserializes its manifest. When no root is found, or when
    /// one of the listed IO, access, JSON or format errors occurs, the result is null instead of an
    /// exception.
    /// </summary>
    private static BuildingPackage? ReadPackage(string packagePath)
    {
        try
        {
            var root = FindInternalPackageRoot(packagePath);
            return root is null
                ? null
                : BuildingPackageJson.Deserialize(File.ReadAllText(Path.Combine(root, "building-package.json")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidDataException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when there is no unsaved accepted work, or when the user saved it or chose to leave it.
    /// A left draft stays on disk and listed, so it can be resumed later.
    /// </summary>
    private async Task<bool> ConfirmSaveBeforeLeavingAsync()
    {
        // With no unsaved accepted work there is nothing to ask about, so leaving is allowed.
        if (!HasUnsavedAcceptedWork) return true;
        // A second request while a prompt is already open answers false, so that caller does not
        // leave; the same flag also pauses the return check.
        if (confirmingUnsavedWork) return false;
        confirmingUnsavedWork = true;
        try
        {
            var answer = MessageBox.Show(this,
                $"'{acceptedDraft!.DisplayName}' was accepted in s&box but is not saved yet.\n\n" +
                "Yes saves it to the library. No leaves it unsaved; it stays listed so you can save it later. " +
                "Cancel keeps it open.",
                "Save accepted building?",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question,
                MessageBoxResult.Cancel);
            if (answer == MessageBoxResult.Cancel) return false;
            if (answer == MessageBoxResult.No)
            {
                // Only the draft held in memory is dropped; its file stays on disk, which keeps it
                // listed.
                acceptedDraft = null;
                return true;
            }
            await SaveAcceptedWorkAsync();
            // Saving reports its own errors, so success is judged by whether unsaved work is left
            // afterwards.
            return !HasUnsavedAcceptedWork;
        }
        finally
        {
            confirmingUnsavedWork = false;
        }
    }

    /// <summary>
    /// When unsaved work exists, the close is cancelled first. After the user answers, a new Close
    /// call is queued with closeAfterUnsavedDecision set, so the second Closing event passes
    /// straight through.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || closeAfterUnsavedDecision) return;
        // A decision already made in s&box is received first, so closing does not lose it.
        receivingReturnWhileClosing = true;
        try
        {
            CheckValidationReturn();
        }
        finally
        {
            receivingReturnWhileClosing = false;
        }
        // With nothing accepted and unsaved, the close goes ahead without being cancelled.
        if (!HasUnsavedAcceptedWork) return;

        // This must be set before the await, because the Closing event's handling ends at the
        // first await.
        e.Cancel = true;
        if (!await ConfirmSaveBeforeLeavingAsync()) return;
        closeAfterUnsavedDecision = true;
        // A window cannot be closed again while its Closing event runs.
        _ = Dispatcher.BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// A legacy candidate draft is finished directly into a new library save location. Any other
    /// draft, or no draft at all, goes through managed saving.
    /// </summary>
    private async Task SaveAcceptedWorkAsync()
    {
        if (acceptedDraft is not { TargetKind: "legacy-candidate" } draft)
        {
            // The wizard may have moved on; a managed draft is saved from its own building's row.
            if (acceptedDraft is not null) wizardBuildingId = acceptedDraft.TargetId;
            await SaveManagedOutputAsync();
            return;
        }
        // Legacy saving is skipped while other work or a validation is running.
        if (WorkflowBusy || validatingSelection) return;
        try
        {
            await SaveLegacyFolder(new LegacyValidationCompletion(ValidationAssets), draft.TargetId,
                StudioBuildingLibrary.NewSaveLocation(launchAfterSave: true));
        }
        catch (Exception ex)
        {
            ShowError("Could not save to the Studio library: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs under RunDesktopWork, so a failed result is raised as IOException and then shown as an
    /// error.
    /// </summary>
    private Task SaveLegacyFolder(LegacyValidationCompletion completion, string candidateId, string destination) =>
        RunDesktopWork("saving the validated building…", async () =>
        {
            CheckOutputDestination(destination);
            // An accepted draft for this candidate pins the exact session that was reviewed.
            var draft = acceptedDraft is { TargetKind: "legacy-candidate" } pending && pending.TargetId == candidateId
                ? pending
                : null;
            // A matching draft finishes its exact session id and hash; otherwise completion goes
            // by candidate id alone. Either way the work runs on a pool thread.
            var result = await Task.Run(() => draft is null
                ? completion.Finish(candidateId, destination)
                : completion.FinishExact(draft.SessionId, draft.SessionSha256, destination));
            if (!result.Succeeded || result.Value is null) throw new IOException(result.Message);
            RefreshStatus();
            SetSavedOutput(result.Value);
            LegacySavedPath.Text = result.Value;
            LegacyResultText.Text = result.Message;
        });

    private async Task OpenAcceptedWorkAsync(AcceptedValidationDraft pending)
    {
        // Opening a different session first asks about the current unsaved draft; reopening the
        // same session skips that prompt.
        if (acceptedDraft?.SessionId != pending.SessionId && !await ConfirmSaveBeforeLeavingAsync()) return;
        try
        {
            // Verification happens before any state is replaced, so a failure leaves the current
            // draft as it was.
            VerifyAcceptedWork(pending);
            acceptedDraft = pending;
            currentResultSaved = false;
            var details = $"{pending.DisplayName} was accepted in s&box on {pending.CreatedAtUtc.ToLocalTime():g} and is not saved yet.";
            if (pending.TargetKind != "managed-package")
            {
                ShowReturnedResult(true, details);
                return;
            }

            // A managed building is saved from its validated library row; until its report is
            // bound, the wizard's Complete Validation step comes first.
            wizardBuildingId = pending.TargetId;
            RefreshBuildingLibrary(wizardBuildingId);
            WizardValidationBuildingText.Text = pending.TargetId + " · accepted in s&box";
            WizardValidationReviewText.Text = details;
            // Picks step 3 when the library row is already in a state that has a bound report, and
            // step 2 otherwise; for example, a row still at ValidationPending opens step 2.
            SetWizardStep(WizardLibraryRow()?.Lifecycle is "Validated" or "Approved" or "Inactive" or "Active" ? 3 : 2);
            if (flowPage != 3) ShowFlowPage(2);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            ShowLibraryFailure("Accepted building could not be resumed", "ACCEPTED_WORK_INVALID", ex.Message);
        }
    }

    /// <summary>
    /// Forgets the draft in memory first, then deletes its draft file and its retained report;
    /// File.Delete does not throw when a file is missing.
    /// </summary>
    private void ForgetSavedAcceptedWork()
    {
        if (acceptedDraft is not { } draft) return;
        acceptedDraft = null;
        try
        {
            File.Delete(Path.Combine(AcceptedDrafts.RootPath, draft.SessionId + ".json"));
            File.Delete(PendingManagedReportPath(draft));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The lists already hide a draft whose session or report was saved.
        }
    }

    /// <summary>
    /// The timer only begins ticking once WatchValidationReturn starts it.
    /// </summary>
    private void InitializeValidationReturn()
    {
        validationReturnTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        validationReturnTimer.Tick += (_, _) => CheckValidationReturn();
    }

    /// <summary>
    /// Watches the exact launched session: its id and the hash of its verified bytes.
    /// </summary>
    private void WatchValidationReturn(ValidationSession session)
    {
        // If the launched session cannot be read and verified now, nothing is watched and the
        // timer stays stopped.
        var read = new ValidationSessionStore(ValidationAssets).ReadVerified(session.SessionId);
        returnSessionId = read.Succeeded && read.Value is not null ? session.SessionId : null;
        returnSessionHash = read.Value?.SessionSha256;
        if (returnSessionId is not null) validationReturnTimer?.Start();
    }

    /// <summary>
    /// Driven by the timer and also called once during closing. It returns without acting while
    /// another check, a save prompt or any busy work is running, and tries again on the next tick.
    /// Once a decision has been read, the watch ends before any result is shown.
    /// </summary>
    private async void CheckValidationReturn()
    {
        if (returnSessionId is null)
        {
            validationReturnTimer?.Stop();
            return;
        }
        if (checkingValidationReturn || confirmingUnsavedWork || WorkflowBusy || validatingSelection
            || repositoryRoot is null)
        {
            return;
        }

        checkingValidationReturn = true;
        try
        {
            var read = new ValidationSessionStore(ValidationAssets).ReadVerified(returnSessionId);
            // A session that cannot be read yet is treated as undecided and checked again on the
            // next tick.
            if (!read.Succeeded || read.Value is not { } verified) return;
            // The session bytes hashed at launch must still match; a change ends the watch for
            // good.
            if (!string.Equals(verified.SessionSha256, returnSessionHash, StringComparison.OrdinalIgnoreCase))
            {
                returnSessionId = null;
                validationReturnTimer?.Stop();
                ShowReturnedResult(false, "The validation session changed after s&box was opened. Validate the building again.");
                return;
            }

            // No readable evidence yet means no decision has been made in s&box.
            var evidence = new ValidationSessionEvidenceStore(ValidationAssets).Read(verified);
            if (!evidence.Succeeded || evidence.Value is not { } decision) return;
            returnSessionId = null;
            validationReturnTimer?.Stop();
            // Any decision other than the exact text "Approved" is handled as a rejection.
            if (decision.Decision != "Approved")
            {
                // A rejected managed building goes back to Draft, so its corrected package can be imported.
                if (verified.Session.ManagedPackage is { } rejected) ReturnWizardValidationToDraft(rejected.BuildingId);
                if (!receivingReturnWhileClosing)
                {
                    ShowReturnedResult(false, $"The building was rejected in s&box at {decision.ReviewedAtUtc.ToLocalTime():g}. " +
                        "Correct it, then validate it again.");
                }
                return;
            }

            // The approval is stored as a draft even while closing, so OnClosing then finds
            // unsaved work and prompts about it.
            RememberAcceptedWork(verified);
            if (receivingReturnWhileClosing) return;
            if (verified.Session.TargetKind == "managed-package")
            {
                // The wizard's Complete Validation binds the report and ends on the results page.
                await RunWizardValidationAsync();
            }
            else
            {
                RefreshStatus();
                ShowReturnedResult(true, $"{acceptedDraft?.DisplayName} was accepted in s&box. " +
                    "Save it to the library to create its s&box import folder.");
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            ShowError("The validation result could not be received: " + ex.Message);
        }
        finally
        {
            checkingValidationReturn = false;
        }
    }

    private string PendingManagedReportPath(AcceptedValidationDraft draft) =>
        Path.Combine(AcceptedDrafts.RootPath, "reports", draft.SessionId + ".json");

    /// <summary>
    /// Keeps a copy of the run's report beside the accepted draft and binds its SHA-256 to the draft,
    /// so saving exports exactly this report.
    /// </summary>
    private void BindPendingManagedReport(string reportPath)
    {
        // Binds only for a managed draft of the wizard's current building; in every other case it
        // returns without changing anything.
        if (acceptedDraft is not { TargetKind: "managed-package" } draft || draft.TargetId != wizardBuildingId) return;
        var verified = VerifyAcceptedWork(draft);
        var retained = PendingManagedReportPath(draft);
        // Full paths are compared without regard to case, and the copy is skipped when the given
        // report already is the retained file.
        if (!string.Equals(Path.GetFullPath(reportPath), Path.GetFullPath(retained), StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(retained)!);
            File.Copy(reportPath, retained, overwrite: true);
        }
        // The hash is taken from the retained copy rather than the source, so it matches what
        // ReadPendingManagedReport checks later.
        var reportSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(retained)));
        // Rewrites the draft file with the report hash attached, and the returned draft replaces
        // the one held in memory.
        var remembered = AcceptedDrafts.Remember(verified, draft.DisplayName, reportSha256);
        if (!remembered.Succeeded || remembered.Value is null)
            throw new IOException("Could not bind the validation report: " + remembered.Message);
        acceptedDraft = remembered.Value;
    }

    /// <summary>
    /// The retained report of the accepted draft for the wizard's building, when it still has the
    /// bound hash; otherwise null.
    /// </summary>
    private string? ReadPendingManagedReport()
    {
        // Returns a path only for a managed draft of the wizard's current building that has a
        // bound report hash.
        if (acceptedDraft is not { TargetKind: "managed-package", ManagedReportSha256: { } reportSha256 } draft
            || draft.TargetId != wizardBuildingId)
        {
            return null;
        }
        try
        {
            var retained = PendingManagedReportPath(draft);
            // The file is hashed again on each read, so a retained report changed after binding
            // gives null.
            return File.Exists(retained) && string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(retained))),
                reportSha256, StringComparison.OrdinalIgnoreCase)
                ? retained
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the review panel depends on the step; it is shown for step 2 and above.
    /// </summary>
    private void SetLegacyStep(int step)
    {
        LegacyReviewPanel.Visibility = step >= 2 ? Visibility.Visible : Visibility.Collapsed;
    }
}
