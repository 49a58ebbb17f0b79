/*
 * Drives a three-step add-building wizard: a chosen folder or ZIP is imported as a Draft in the
 * building library store, then validated once approved visual session evidence exists, then shown
 * for review. The shared fields wizardBuildingId, wizardCurrentStep, wizardHighestStep and
 * libraryWorkInProgress carry state between steps. Most decisions re-read the cached inventory row
 * through WizardLibraryRow and branch on its Lifecycle string. Long store calls run on Task.Run
 * between SetLibraryBusy(true) and SetLibraryBusy(false), and both async workflows clear a
 * leftover busy flag in their finally blocks. ZIP uploads are unpacked into per-upload temp
 * folders, and ReleaseTemporarySubmission removes the one held in temporarySubmissionDirectory.
 */
using Genesis.BuildingContracts;
using Genesis.Validator.Core.BuildingLibrary;
using System.Windows;
using System.IO;
using System.IO.Compression;

namespace Genesis.Validator.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns false and changes nothing unless the path is an existing folder with at least one
    /// .fbx directly inside it, because subfolders are not searched. On success it resets the
    /// wizard, loads the FBX list and opens the legacy tab at step 1. The display name defaults to
    /// the folder's own name, so C:\Models\Barn yields "Barn".
    /// </summary>
    private bool TrySelectLegacyFbxSource(string selectedPath)
    {
        if (!Directory.Exists(selectedPath)
            || !Directory.EnumerateFiles(selectedPath, "*.fbx", SearchOption.TopDirectoryOnly).Any())
        {
            return false;
        }

        // Resetting first means no stale wizard building id or package path survives into the
        // legacy flow.
        ResetLibraryWizardState(clearPackagePath: true);
        InvalidateInspection();
        SourcePathTextBox.Text = selectedPath;
        DiscoverFbxFiles(selectedPath);
        DisplayNameTextBox.Text = new DirectoryInfo(selectedPath).Name;
        InspectionIssuesList.Clear();
        MainTabControl.SelectedItem = LegacyFbxTab;
        SetLegacyStep(1);
        ApplicationStatusText.Text = "Ready. Select Validate Building.";
        return true;
    }

    /// <summary>
    /// An async void handler cannot be awaited, so all error handling lives in the Task-returning
    /// method it calls.
    /// </summary>
    private async void ImportLibraryPackage_Click(object sender, RoutedEventArgs e)
    {
        await ImportLibraryPackageAsync();
    }

    /// <summary>
    /// If the wizard already has a building in the inventory, this acts as "Continue": it jumps to
    /// step 3 for lifecycles that have a result and to step 2 otherwise, with no re-import.
    /// Otherwise it imports the path on a worker thread and refreshes the inventory. On failure it
    /// first tries to resume an existing record for the same package, and only then reports the
    /// error.
    /// </summary>
    private async Task ImportLibraryPackageAsync()
    {
        // Repeated clicks during any running workflow are ignored instead of starting a second
        // import.
        if (WorkflowBusy)
        {
            return;
        }

        try
        {
            // This branch matches SetWizardStep labelling the button "Continue" whenever a
            // building id is set.
            if (wizardBuildingId != null)
            {
                var existing = WizardLibraryRow();
                if (existing != null)
                {
                    // Example: a row in "ValidationPending" goes to step 2, and one in "Approved"
                    // goes to step 3.
                    SetWizardStep(
                        existing.Lifecycle is "Validated" or "Approved" or "Inactive" or "Active"
                            ? 3
                            : 2);
                    return;
                }
            }

            // Trimming makes a whitespace-only path count as empty.
            var path = LibraryPackagePathTextBox.Text.Trim();
            if (path.Length == 0)
            {
                LibraryOperationStatusText.Text = "Choose a building folder or ZIP before continuing.";
                return;
            }

            ImportDraftButton.Content = "Inspecting…";
            SetLibraryBusy(true, "Inspecting the building and preparing its managed validation record…");
            // ImportDraft runs off the UI thread, and the code after the await runs back on the UI
            // context so it can touch controls.
            var result = await Task.Run(() => buildingLibraryStore.ImportDraft(path));
            SetLibraryBusy(false, $"{result.Code}: {result.Message}");
            ImportDraftButton.Content = "Inspect and Continue";
            // The inventory is refreshed even on failure, when the id may be null, so the list
            // reflects whatever the store now holds.
            RefreshBuildingLibrary(result.Value?.BuildingId);
            if (!result.Succeeded || result.Value == null)
            {
                // When the package already exists in the library with the same id, version and
                // manifest hash, its record is resumed instead of a failure being shown.
                if (TryResumeExistingWizardPackage(path))
                {
                    return;
                }

                ShowLibraryFailure("Building intake failed", result.Code, result.Message);
                return;
            }

            // From here on, WizardLibraryRow and the later steps locate the row by this id.
            wizardBuildingId = result.Value.BuildingId;
            WizardValidationBuildingText.Text = wizardBuildingId + " · ready for validation";
            WizardValidationReviewText.Text = "Ready to validate. The exact report will be resolved and verified automatically.";
            SetWizardStep(2);
        }
        catch (Exception exception)
        {
            // On an unexpected error the wizard step is left unchanged and the message appears in
            // both status texts.
            ApplicationStatusText.Text = "Needs attention - " + exception.Message;
            LibraryOperationStatusText.Text = ApplicationStatusText.Text;
        }
        finally
        {
            // This only matters when an exception skipped the explicit SetLibraryBusy(false), for
            // example one thrown by ImportDraft.
            if (libraryWorkInProgress) SetLibraryBusy(false, LibraryOperationStatusText.Text);
        }
    }

    /// <summary>
    /// Expects packageRoot to contain building-package.json directly. A match needs an identical
    /// building id, package version and manifest hash, plus a lifecycle among Draft,
    /// ValidationPending, Validated, Approved and Inactive; an Active row is never resumed. The
    /// wizard resumes at step 3 if the row has a report hash, otherwise at step 2.
    /// </summary>
    private bool TryResumeExistingWizardPackage(string packageRoot)
    {
        try
        {
            // An input that fails verification cannot be resumed, so the caller shows the original
            // import error.
            var verified = buildingLibraryStore.VerifyPackageInput(packageRoot);
            if (!verified.Succeeded)
            {
                return false;
            }

            var manifestBytes = File.ReadAllBytes(Path.Combine(packageRoot, "building-package.json"));
            var package = BuildingPackageJson.Deserialize(System.Text.Encoding.UTF8.GetString(manifestBytes));
            // The hash is computed from the raw manifest bytes read above, the same bytes that
            // were deserialized.
            var packageSha256 = BuildingPackageIdentity.ComputeManifestSha256(manifestBytes);
            var snapshotResult = buildingLibraryStore.ReadCurrentSnapshot();
            var existing = snapshotResult.Value?.Buildings.SingleOrDefault(item =>
                string.Equals(item.BuildingId, package.BuildingId, StringComparison.Ordinal)
                && string.Equals(item.PackageVersion, package.PackageVersion, StringComparison.Ordinal)
                && string.Equals(item.PackageSha256, packageSha256, StringComparison.Ordinal)
                && item.Lifecycle is BuildingCatalogLifecycleState.Draft
                    or BuildingCatalogLifecycleState.ValidationPending
                    or BuildingCatalogLifecycleState.Validated
                    or BuildingCatalogLifecycleState.Approved
                    or BuildingCatalogLifecycleState.Inactive);
            // A failed snapshot read also leaves existing null, so both cases fall back to the
            // import failure.
            if (!snapshotResult.Succeeded || existing == null)
            {
                return false;
            }

            wizardBuildingId = existing.BuildingId;
            WizardValidationBuildingText.Text = existing.BuildingId + " · validation resumed";
            WizardValidationReviewText.Text = "The saved validation record for this exact building was restored.";
            SetWizardStep(existing.ValidationReportSha256 == null ? 2 : 3);
            LibraryOperationStatusText.Text = "Resumed the exact existing building validation. No package was duplicated.";
            return true;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException
            or InvalidDataException
            or ArgumentException)
        {
            return false;
        }
    }

    private async void RunWizardValidation_Click(object sender, RoutedEventArgs e)
    {
        await RunWizardValidationAsync();
    }

    /// <summary>
    /// Requires the wizard row to reach ValidationPending and approved session evidence to match
    /// it. A pending report is reused if one exists; otherwise the runner builds a new report from
    /// the evidence. That report is then applied to the store. Failures after the pending state
    /// return the row to Draft, except missing evidence, which leaves it pending. Success moves to
    /// step 3 with a summary.
    /// </summary>
    private async Task RunWizardValidationAsync()
    {
        if (WorkflowBusy) return;
        try
        {
            RunWizardValidationButton.IsEnabled = false;
            RunWizardValidationButton.Content = "Validating…";
            var row = WizardLibraryRow();
            var retainedReport = ReadPendingManagedReport();
            // A Draft row that still has a pending managed report is moved back to
            // ValidationPending, so that report can be applied without running validation again.
            if (row?.Lifecycle == "Draft" && retainedReport != null)
            {
                var resumed = buildingLibraryStore.BeginValidation(row.BuildingId);
                if (!resumed.Succeeded)
                    throw new IOException(resumed.Message);
                RefreshBuildingLibrary(row.BuildingId);
                // The row is read again so the lifecycle check below sees the state after
                // BeginValidation.
                row = WizardLibraryRow();
            }

            // This also covers having no wizard building at all, or a row already past validation,
            // such as "Validated".
            if (row == null || row.Lifecycle != "ValidationPending")
            {
                RestoreValidationButton();
                ShowLibraryFailure("Validation cannot start", "WIZARD_BUILDING_NOT_FOUND",
                    "Open the managed Draft in s&box and complete its visual validation first.");
                return;
            }
            // Session evidence is read from a fixed project Assets folder under the repository
            // root; RefreshWizardValidationGate builds the same path.
            var assetsPath = repositoryRoot == null
                ? null
                : Path.Combine(repositoryRoot, "prototypes", "InteractiveHouse01", "Assets");
            if (assetsPath == null)
            {
                ReturnWizardValidationToDraft(row.BuildingId);
                RestoreValidationButton();
                ShowLibraryFailure("Validation cannot start", "VALIDATOR_REPOSITORY_NOT_FOUND",
                    "The dedicated s&box validation project could not be located.");
                return;
            }

            // Unlike the other failures, missing evidence leaves the row ValidationPending, so the
            // visual check can still be finished and the gate can later enable this button.
            if (!TryReadManagedSessionEvidence(row, assetsPath, out var sboxEvidence, out _))
            {
                RestoreValidationButton();
                ShowLibraryFailure("Visual validation is incomplete", "SBOX_VISUAL_APPROVAL_REQUIRED",
                    "Complete the visual and Play-mode checks in s&box, then approve the building in the viewport.");
                return;
            }

            SetLibraryBusy(true, "Binding exact live s&box evidence to the immutable package copy…");
            var reportPath = retainedReport;
            if (reportPath == null)
            {
                // sboxEvidence is non-null here because TryReadManagedSessionEvidence returns true
                // only after assigning it.
                var validation = await Task.Run(() => ManagedBuildingValidationRunner.RunWithSboxEvidence(
                    buildingLibraryStore,
                    row.BuildingId,
                    sboxEvidence!));
                if (!validation.Succeeded || validation.ReportPath == null)
                {
                    ReturnWizardValidationToDraft(row.BuildingId);
                    RestoreValidationButton();
                    SetLibraryBusy(false, $"{validation.Code}: {validation.Message} The building remains Draft.");
                    ShowLibraryFailure("Building validation failed", validation.Code, validation.Message);
                    return;
                }

                reportPath = validation.ReportPath;
            }

            // This runs before the apply step, so a run that fails after this point can pick up a
            // pending report through ReadPendingManagedReport instead of revalidating.
            BindPendingManagedReport(reportPath);
            SetLibraryBusy(true, "Binding Validator-owned evidence to the exact package hash…");
            var result = await Task.Run(() => buildingLibraryStore.ApplyApprovedValidationReport(reportPath));
            // The summary text is read before the report file may be deleted just below.
            var review = ValidationReview(reportPath);
            // Only a report produced by this run is deleted, and a delete error is swallowed so it
            // cannot change the outcome. A retained report stays on disk.
            if (retainedReport == null)
            {
                try { File.Delete(reportPath); } catch (Exception) { }
            }

            SetLibraryBusy(false, $"{result.Code}: {result.Message}");
            RefreshBuildingLibrary(row.BuildingId);
            // A rejected report sends the row back to Draft, and the button is re-gated.
            if (!result.Succeeded)
            {
                ReturnWizardValidationToDraft(row.BuildingId);
                RestoreValidationButton();
                ShowLibraryFailure("Validation failed", result.Code, result.Message);
                return;
            }

            WizardValidationReviewText.Text = review;
            RunWizardValidationButton.Content = "Complete Validation";
            SetWizardStep(3);
        }
        catch (Exception exception)
        {
            RestoreValidationButton();
            ApplicationStatusText.Text = "Needs attention - " + exception.Message;
            LibraryOperationStatusText.Text = ApplicationStatusText.Text;
        }
        finally
        {
            if (libraryWorkInProgress) SetLibraryBusy(false, LibraryOperationStatusText.Text);
        }
    }

    /// <summary>
    /// Resets the label, and recomputes enablement rather than forcing it on.
    /// </summary>
    private void RestoreValidationButton()
    {
        RunWizardValidationButton.Content = "Complete Validation";
        RefreshWizardValidationGate();
    }

    /// <summary>
    /// The open button is enabled only when no launch is running, the row is Draft or
    /// ValidationPending, and approval is not yet present. Complete Validation is enabled only for
    /// ValidationPending with matching approved evidence. Example: a Draft row gets open on and
    /// complete off, while a pending row with approved evidence gets open off and complete on.
    /// </summary>
    private void RefreshWizardValidationGate()
    {
        var row = WizardLibraryRow();
        var awaitingValidation = row?.Lifecycle is "Draft" or "ValidationPending";
        var assetsPath = repositoryRoot == null
            ? null
            : Path.Combine(repositoryRoot, "prototypes", "InteractiveHouse01", "Assets");
        // Short-circuiting skips reading evidence files unless the row is pending and the path is
        // known.
        var sboxApproved = row?.Lifecycle == "ValidationPending"
            && assetsPath != null
            && TryReadManagedSessionEvidence(row, assetsPath, out _, out _);
        OpenSboxValidationButton.IsEnabled = !sboxLaunchInProgress && awaitingValidation && !sboxApproved;
        RunWizardValidationButton.Content = "Complete Validation";
        RunWizardValidationButton.IsEnabled = sboxApproved;
        if (sboxApproved)
        {
            LibraryOperationStatusText.Text =
                "s&box visual approval received. Complete Validation is now available.";
        }
    }

    /// <summary>
    /// The evidence must carry an Approved decision and a package version equal to the row's. The
    /// building id is already checked inside TryReadSessionEvidence. Each nullable value is
    /// unwrapped with .Value, which throws InvalidOperationException when it is missing. The
    /// checked cast of the yaw throws OverflowException when it is out of int range. Both
    /// exceptions become "incomplete" and return false.
    /// </summary>
    private bool TryReadManagedSessionEvidence(
        BuildingLibraryInventoryRow row,
        string assetsPath,
        out ManagedBuildingSboxEvidence? managedEvidence,
        out string issue)
    {
        managedEvidence = null;
        if (!TryReadSessionEvidence(assetsPath, "managed-package", row.BuildingId, out var evidence, out issue)
            || evidence == null || evidence.Decision != "Approved"
            || evidence.ManagedPackage?.PackageVersion != row.PackageVersion)
        {
            // The session read may succeed while the decision or version differs, leaving issue
            // empty, so a generic message is filled in.
            if (string.IsNullOrEmpty(issue))
            {
                issue = "The approved evidence does not match the selected managed package.";
            }
            return false;
        }

        try
        {
            managedEvidence = new ManagedBuildingSboxEvidence(
                BuildingId: evidence.ManagedPackage!.BuildingId,
                PackageVersion: evidence.ManagedPackage.PackageVersion,
                PackageSha256: evidence.ManagedPackage.PackageSha256,
                Decision: evidence.Decision,
                FrontConfirmed: evidence.FrontConfirmed!.Value,
                OrientationYawDegrees: checked((int)evidence.OrientationYawDegrees!.Value),
                ObservedRenderWidth: evidence.ObservedRenderWidth!.Value,
                ObservedRenderDepth: evidence.ObservedRenderDepth!.Value,
                ObservedRenderHeight: evidence.ObservedRenderHeight!.Value,
                CalibrationMethod: evidence.CalibrationMethod!,
                DoorGeometrySource: evidence.DoorGeometrySource!,
                MeasuredNativeDoorClearHeight: evidence.MeasuredNativeDoorClearHeight!.Value,
                NativeBuildingHeight: evidence.NativeBuildingHeight!.Value,
                DoorToBuildingHeightRatio: evidence.DoorToBuildingHeightRatio!.Value,
                PlayerReferenceHeight: evidence.PlayerReferenceHeight!.Value,
                PlayerVisualMeasurementMethod: evidence.PlayerVisualMeasurementMethod!,
                PlayerVisualSource: evidence.PlayerVisualSource!,
                PlayerVisualRootZ: evidence.PlayerVisualRootZ!.Value,
                PlayerVisualBottomZ: evidence.PlayerVisualBottomZ!.Value,
                PlayerVisualTopZ: evidence.PlayerVisualTopZ!.Value,
                MeasuredStandardPlayerVisualHeight: evidence.MeasuredStandardPlayerVisualHeight!.Value,
                DoorHeightMultiplier: evidence.DoorHeightMultiplier!.Value,
                TargetDoorClearHeight: evidence.TargetDoorClearHeight!.Value,
                UniformScale: evidence.UniformScale!.Value,
                ReviewedAtUtc: evidence.ReviewedAtUtc);

            issue = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or OverflowException)
        {
            issue = "The session evidence is incomplete: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// If acceptedDraft targets this exact kind and id, it is read through AcceptedDrafts.
    /// Otherwise the current session is read from the store under assetsPath. The verified
    /// session's own target must then match. Only "managed-package" and "legacy-candidate" kinds
    /// are recognised, and any other kind fails. Finally, the evidence stored for that verified
    /// session is read.
    /// </summary>
    private bool TryReadSessionEvidence(
        string assetsPath,
        string targetKind,
        string targetId,
        out ValidationSessionEvidence? evidence,
        out string issue)
    {
        evidence = null;
        var verified = acceptedDraft is { } accepted
            && accepted.TargetKind == targetKind
            && accepted.TargetId == targetId
                ? AcceptedDrafts.ReadVerified(accepted)
                : new ValidationSessionStore(assetsPath).ReadCurrentVerified();
        if (!verified.Succeeded || verified.Value is not { } verifiedSession)
        {
            issue = verified.Message;
            return false;
        }

        var session = verifiedSession.Session;
        // Example: the kind "managed-package" with id "B1" matches only if
        // session.ManagedPackage.BuildingId is "B1"; a null ManagedPackage never matches.
        var targetMatches = session.TargetKind == targetKind
            && targetKind switch
            {
                "managed-package" => session.ManagedPackage?.BuildingId == targetId,
                "legacy-candidate" => session.LegacyCandidate?.CandidateId == targetId,
                _ => false
            };
        if (!targetMatches)
        {
            issue = "The current validation session belongs to a different target.";
            return false;
        }
        var result = new ValidationSessionEvidenceStore(assetsPath).Read(verifiedSession);
        if (!result.Succeeded || result.Value == null)
        {
            issue = result.Message;
            return false;
        }

        evidence = result.Value;
        issue = string.Empty;
        return true;
    }

    /// <summary>
    /// The decision uses the cached inventory row, not a fresh snapshot. Only a ValidationPending
    /// row is cancelled back to Draft, and any other lifecycle is left as it is. The inventory is
    /// refreshed in every case.
    /// </summary>
    private void ReturnWizardValidationToDraft(string buildingId)
    {
        if (buildingLibraryInventory.FirstOrDefault(item => item.BuildingId == buildingId)?.Lifecycle
            == "ValidationPending")
        {
            buildingLibraryStore.CancelValidation(buildingId);
        }
        RefreshBuildingLibrary(buildingId);
    }

    private void ResetLibraryWizard_Click(object sender, RoutedEventArgs e)
    {
        ResetLibraryWizardState(clearPackagePath: true);
    }

    private bool ConfirmLibraryAction(string title, string message)
    {
        // No is the default button, so pressing Enter declines the action.
        return MessageBox.Show(this, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            == MessageBoxResult.Yes;
    }

    /// <summary>
    /// libraryWorkInProgress feeds UpdateWorkflowBusy and the finally blocks of the async
    /// workflows. While a launch is running, the launch status text is left alone. When busy, both
    /// validation buttons are disabled. When idle, they are re-gated only if the step-2 panel is
    /// visible. Import stays disabled without a non-blank path.
    /// </summary>
    private void SetLibraryBusy(bool busy, string message)
    {
        libraryWorkInProgress = busy;
        if (!sboxLaunchInProgress)
        {
            SboxLaunchStatusText.Text = (busy ? "Working  -  " : "") + message;
        }
        UpdateWorkflowBusy();
        LibraryProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        LibraryProgressBar.IsIndeterminate = busy;
        ImportDraftButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(LibraryPackagePathTextBox.Text);
        if (busy)
        {
            OpenSboxValidationButton.IsEnabled = false;
            RunWizardValidationButton.IsEnabled = false;
        }
        else if (WizardValidationPanel.Visibility == Visibility.Visible)
        {
            RefreshWizardValidationGate();
        }
        LibraryOperationStatusText.Text = message;
    }

    private void SetWizardStep(int step)
    {
        MainTabControl.SelectedItem = AddBuildingTab;
        // Clamping maps 0 to 1 and 5 to 3, so the default switch arms below are not reached from
        // this method.
        step = Math.Clamp(step, 1, 3);
        wizardCurrentStep = step;
        // wizardHighestStep only grows, so going back to an earlier step keeps the furthest step
        // reached.
        wizardHighestStep = Math.Max(wizardHighestStep, step);
        WizardStepText.Text = step switch { 1 => "STEP 1 OF 3", 2 => "STEP 2 OF 3", 3 => "STEP 3 OF 3", _ => "Add a building" };
        WizardQuestionTitle.Text = step switch
        {
            1 => "Choose a building",
            2 => "Visual validation",
            3 => "Review validation",
            _ => "Add a building"
        };
        WizardQuestionHint.Text = step switch
        {
            1 => "Select a local building folder or upload a ZIP.",
            2 => "Open the building in s&box first. Complete Validation becomes available only after visual and Play-mode approval.",
            3 => "Review the saved validation results. Production approval happens in Genesis Framework Importer.",
            _ => string.Empty
        };

        WizardPackagePanel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        WizardValidationPanel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        WizardReviewPanel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        ImportDraftButton.Content = wizardBuildingId == null ? "Inspect and Continue" : "Continue";
        ApproveAndContinueButton.Content = "Save to Library";
        // Save is enabled only for lifecycles that already have a validation result; with no
        // wizard building the row is null, so Save is disabled.
        ApproveAndContinueButton.IsEnabled =
            WizardLibraryRow()?.Lifecycle is "Validated" or "Approved" or "Inactive" or "Active";
        if (step == 2)
        {
            RefreshWizardValidationGate();
        }
        // The returned result is shown only when step 3 has a saveable row, using whatever review
        // text is currently set.
        if (step == 3 && ApproveAndContinueButton.IsEnabled)
        {
            ShowReturnedResult(true, WizardValidationReviewText.Text);
        }
    }

    /// <summary>
    /// wizardBuildingId is cleared before SetWizardStep(1), so WizardLibraryRow returns null and
    /// the import button reads "Inspect and Continue". The status text is written after
    /// SetWizardStep so it replaces any step text. Passing false for releaseTemporarySubmission
    /// keeps the extracted upload folder on disk.
    /// </summary>
    private void ResetLibraryWizardState(bool clearPackagePath, bool releaseTemporarySubmission = true)
    {
        wizardBuildingId = null;
        wizardCurrentStep = 1;
        wizardHighestStep = 1;
        if (clearPackagePath)
        {
            LibraryPackagePathTextBox.Clear();
        }
        WizardValidationReviewText.Text = "Validation has not run yet.";
        RunWizardValidationButton.IsEnabled = false;
        RunWizardValidationButton.Content = "Complete Validation";
        ApproveAndContinueButton.Content = "Save to Library";
        ApproveAndContinueButton.IsEnabled = true;
        SetWizardStep(1);
        LibraryOperationStatusText.Text = "Select a building folder or ZIP to begin.";
        ImportDraftButton.IsEnabled = !string.IsNullOrWhiteSpace(LibraryPackagePathTextBox.Text);
        if (releaseTemporarySubmission)
        {
            ReleaseTemporarySubmission();
        }
    }

    /// <summary>
    /// Looks only in the cached inventory. It returns null when no wizard id is set or when no row
    /// with that id is present after a refresh.
    /// </summary>
    private BuildingLibraryInventoryRow? WizardLibraryRow()
    {
        return wizardBuildingId == null
            ? null
            : buildingLibraryInventory.FirstOrDefault(row => row.BuildingId == wizardBuildingId);
    }

    /// <summary>
    /// Builds the step-3 summary from the report file, for example "Validation passed · 12 passed ·
    /// 1 warnings · 0 failures". Read and parse errors return fallback text instead of throwing,
    /// because the report has already been applied when this is called.
    /// </summary>
    private static string ValidationReview(string reportPath)
    {
        try
        {
            var report = BuildingValidationReportJson.Deserialize(File.ReadAllText(reportPath));
            return $"Validation passed · {report.Summary.Passed} passed · {report.Summary.Warnings} warnings · {report.Summary.Failures} failures. Exact report {report.ReportId} is bound behind the scenes.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidDataException)
        {
            return "The exact approved report was bound, but its display summary could not be reopened: " + exception.Message;
        }
    }

    /// <summary>
    /// The message box is modal, so the caller pauses here until it is dismissed.
    /// </summary>
    private void ShowLibraryFailure(string title, string code, string message)
    {
        LibraryOperationStatusText.Text = $"{code}: {message}";
        ApplicationStatusText.Text = title + ": " + message;
        MessageBox.Show(this, message + $"\n\nCode: {code}", title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Returns the folder itself if the manifest sits at its top. Otherwise it searches every
    /// subfolder but stops after two hits. Exactly one hit returns that manifest's folder, so an
    /// upload wrapped in a single Barn folder resolves to .../Barn. Zero hits, or two or more,
    /// return null.
    /// </summary>
    private static string? FindInternalPackageRoot(string selectedPath)
    {
        if (!Directory.Exists(selectedPath))
        {
            return null;
        }
        if (File.Exists(Path.Combine(selectedPath, "building-package.json")))
        {
            return selectedPath;
        }

        var manifests = Directory.EnumerateFiles(selectedPath, "building-package.json", SearchOption.AllDirectories)
            .Take(2)
            .ToArray();
        return manifests.Length == 1 ? Path.GetDirectoryName(manifests[0]) : null;
    }

    /// <summary>
    /// Each call unpacks into a new folder named by a 32-hex-digit GUID under the temp uploads
    /// root. Every entry path is normalised and must stay inside that folder, so an entry such as
    /// ../x aborts the extraction. Files are never overwritten, so a duplicate entry throws. On any
    /// error the whole folder is deleted and the exception is rethrown.
    /// </summary>
    private static string ExtractBuildingZip(string zipPath)
    {
        var uploadsRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Genesis", "ValidatorV2", "BuildingUploads"));
        Directory.CreateDirectory(uploadsRoot);
        var destination = Path.Combine(uploadsRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(destination);
        // The trailing separator stops a sibling folder with a longer name sharing the same prefix
        // from passing the StartsWith check.
        var root = destination.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The ZIP contains a path outside its building folder.");
                }
                // Entries whose name ends in '/' have an empty Name and stand for directories.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: false);
                }
            }
            return destination;
        }
        catch
        {
            Directory.Delete(destination, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// Deletes only a folder that resolves inside the uploads root, compared case-insensitively.
    /// The field is cleared even when the path lies elsewhere or no longer exists, so the next call
    /// does nothing.
    /// </summary>
    private void ReleaseTemporarySubmission()
    {
        if (temporarySubmissionDirectory == null)
        {
            return;
        }
        var uploadsRoot = Path.GetFullPath(Path.Combine(
            Path.GetTempPath(),
            "Genesis",
            "ValidatorV2",
            "BuildingUploads"))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(temporarySubmissionDirectory);
        if (target.StartsWith(uploadsRoot, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(target))
        {
            Directory.Delete(target, recursive: true);
        }
        temporarySubmissionDirectory = null;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer is stopped before cleanup, and the temp upload is removed before the base
        // close handling runs.
        validationReturnTimer?.Stop();
        ReleaseTemporarySubmission();
        base.OnClosed(e);
    }

    /// <summary>
    /// A newline is inserted only between issues, so the list never starts with an empty line. It
    /// then scrolls so the newest issue is visible.
    /// </summary>
    private void AppendInspectionIssue(string message)
    {
        if (InspectionIssuesList.Text.Length > 0)
        {
            InspectionIssuesList.AppendText(Environment.NewLine);
        }
        InspectionIssuesList.AppendText(message);
        InspectionIssuesList.ScrollToEnd();
    }
}
