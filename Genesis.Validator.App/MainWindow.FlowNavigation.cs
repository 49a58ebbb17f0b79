/*
 * Builds the three-step wizard (select, validate, results and save) and the library overlay of the
 * main window. RefreshStudioBuildings fills both building lists: it hashes saved validation
 * outputs, adds accepted but unsaved drafts, and hides staged packages that a saved or pending
 * validation already covers. List handlers send pending rows to resume accepted work and other
 * rows to source selection. Shared fields such as flowPage, inputSource, currentResultSaved,
 * acceptedDraft and pendingBuildingRows carry state between steps, and busy flags block most
 * handlers while work runs. RememberAcceptedWork and VerifyAcceptedWork store an approval and
 * check it again before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Genesis.Studio.Core;
using Genesis.Validator.Core.BuildingLibrary;
using Microsoft.Win32;

namespace Genesis.Validator.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the staged and validated lists from disk and keeps the user's selections. On any
    /// failure the old ItemsSource values stay in place and only the status text changes.
    /// </summary>
    private void RefreshStudioBuildings()
    {
        // Returns early while the named list control is still null, so a call made before the
        // window content is created does nothing.
        if (StagedBuildingsList is null) return;
        try
        {
            // Selections are captured as folder paths before the lists are replaced, because List
            // returns new Entry objects. They are matched again later by exact string equality.
            var selectedStaged = (StagedBuildingsList.SelectedItem as StudioBuildingLibrary.Entry)?.Folder;
            var selectedSaved = (ValidatedBuildingsList.SelectedItem as StudioBuildingLibrary.Entry)?.Folder;
            var staged = StudioBuildingLibrary.List(false);
            var saved = StudioBuildingLibrary.List(true);
            // An external building stays at the top of the staged list only while it is the
            // current input, nothing has been saved or opened from saved output, no accepted draft
            // is waiting, its folder still exists, and no staged entry already has that folder
            // (compared case-insensitively).
            var external = selectedExternalBuilding;
            if (external is not null &&
                inputSource is not null &&
                !openedSavedOutput &&
                !currentResultSaved &&
                !HasUnsavedAcceptedWork &&
                Directory.Exists(external.Folder) &&
                !staged.Any(entry => string.Equals(
                    entry.Folder,
                    external.Folder,
                    StringComparison.OrdinalIgnoreCase)))
            {
                staged = new[] { external }.Concat(staged).ToArray();
            }

            // Only approved reports count their package as completed.
            var completedSessions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The three sets hold upper-case hex SHA-256 strings from Convert.ToHexString. They
            // compare case-insensitively, so a packageSha256 written in lower case in a report
            // still matches.
            var completedPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var completedReports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in saved)
            {
                try
                {
                    // Verify runs first. A folder that fails it is skipped only if the exception
                    // is one of the filtered types below; any other exception reaches the outer
                    // catch and stops the whole refresh.
                    SavedBuildingOutput.Verify(entry.Folder);
                    var sessionPath = Path.Combine(
                        entry.Folder, "validation", "session.json");
                    // When session.json exists, its hash marks the session as completed, and a
                    // folder without report.json stops there. Without session.json, report.json is
                    // read anyway, and a missing file raises an IOException that the filter skips.
                    if (File.Exists(sessionPath))
                    {
                        completedSessions.Add(Convert.ToHexString(
                            SHA256.HashData(File.ReadAllBytes(sessionPath))));
                        if (!File.Exists(Path.Combine(entry.Folder, "validation", "report.json"))) continue;
                    }
                    var report = File.ReadAllBytes(Path.Combine(entry.Folder, "validation", "report.json"));
                    completedReports.Add(Convert.ToHexString(SHA256.HashData(report)));
                    using var document = JsonDocument.Parse(report);
                    // A missing "decision" throws KeyNotFoundException and a non-string value
                    // throws InvalidOperationException, and both are skipped. The package counts
                    // only for the exact, case-sensitive value "approved" with a string
                    // packageSha256.
                    if (document.RootElement.GetProperty(
                            "decision").GetString() == "approved" &&
                        document.RootElement.TryGetProperty("packageSha256", out var package) &&
                        package.GetString() is { } packageHash)
                    {
                        completedPackages.Add(packageHash);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                               JsonException or InvalidOperationException or KeyNotFoundException)
                {
                    // A damaged folder is not counted as a completed
                    // validation.
                }
            }

            // Maps each pending row's Folder value, which is the draft's JSON path rather than a
            // directory, to its draft. OpenListedBuildingAsync uses this map to tell these rows
            // apart from real folders.
            pendingBuildingRows.Clear();
            var pendingPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pendingEntries = new List<StudioBuildingLibrary.Entry>();
            // Drafts are read only when repositoryRoot is set, because AcceptedDrafts goes through
            // ValidationAssets, which throws without it.
            if (repositoryRoot is not null)
            {
                var pending = AcceptedDrafts.List();
                // An in-memory accepted draft that the store does not list yet goes first.
                // acceptedDraft is non-null here because HasUnsavedAcceptedWork checks it.
                if (HasUnsavedAcceptedWork &&
                    !pending.Any(item => item.SessionId == acceptedDraft!.SessionId))
                {
                    pending = new[] { acceptedDraft! }.Concat(pending).ToArray();
                }

                foreach (var draft in pending)
                {
                    // A draft is hidden once a saved output has the same session.json hash, or a
                    // report.json hash equal to the draft's report hash.
                    if (completedSessions.Contains(draft.SessionSha256)) continue;
                    if (draft.ManagedReportSha256 is { } reportHash &&
                        completedReports.Contains(reportHash)) continue;
                    var path = Path.Combine(AcceptedDrafts.RootPath, draft.SessionId + ".json");
                    pendingBuildingRows[path] = draft;
                    pendingEntries.Add(new StudioBuildingLibrary.Entry(
                        draft.DisplayName + " — Accepted, not saved", path,
                        draft.CreatedAtUtc));
                    // For managed-package drafts the package hash is collected so the same package
                    // does not also appear as a normal staged item. A draft that fails
                    // ReadVerified adds nothing.
                    if (draft.TargetKind == "managed-package")
                    {
                        var target = AcceptedDrafts.ReadVerified(draft).Value?.Session.ManagedPackage;
                        if (target is not null) pendingPackages.Add(target.PackageSha256);
                    }
                }
            }

            staged = staged
                .Where(entry =>
                {
                    // The filter removes an entry only when its package verifies and the hash is
                    // in the completed or pending set. Entries that fail verification or have no
                    // hash stay visible. Verification runs again for every entry on each refresh.
                    var verified = buildingLibraryStore.VerifyPackageInput(entry.Folder);
                    return !verified.Succeeded ||
                           verified.Value is null ||
                           (!completedPackages.Contains(verified.Value) &&
                            !pendingPackages.Contains(verified.Value));
                })
                .ToArray();

            // Newly staged content and accepted work requiring a save stay in
            // the same validation list. Normal staged assets follow them,
            // excluding packages already represented by a saved or pending
            // validation.
            staged = pendingEntries.Concat(staged).ToArray();

            // After the sources are replaced, FirstOrDefault gives null when the previous folder
            // is gone, which clears that selection.
            StagedBuildingsList.ItemsSource = staged;
            ValidatedBuildingsList.ItemsSource = saved;
            StagedBuildingsList.SelectedItem = staged.FirstOrDefault(
                entry => entry.Folder == selectedStaged);
            ValidatedBuildingsList.SelectedItem = saved.FirstOrDefault(
                entry => entry.Folder == selectedSaved);
            BuildingLibraryStatus.Text =
                $"{staged.Count} ready to check · {saved.Count} validated {(saved.Count == 1 ? "house" : "houses")} in your library";
            OpenLibraryButton.ToolTip = "Open, check again or delete validated houses. Saved automatically under " +
                                        StudioBuildingLibrary.Root;
        }
        catch (Exception ex)
        {
            // Reports any failure left after the inner per-folder catch, including a failure while
            // building the pending rows.
            BuildingLibraryStatus.Text = "Could not load building lists: " + ex.Message;
        }
    }

    private void RefreshStudioBuildings_Click(object sender, RoutedEventArgs e) => RefreshStudioBuildings();

    /// <summary>
    /// Resumes a pending row before any save prompt. Re-selecting the current external building
    /// changes nothing. Any other entry is opened only after ConfirmSaveBeforeLeavingAsync agrees,
    /// and errors go to ShowInputFailure, which clears the input and returns to step 1.
    /// </summary>
    private async Task OpenListedBuildingAsync(object? selected)
    {
        if (WorkflowBusy || validatingSelection || basicChecksRunning)
        {
            return;
        }
        if (selected is not StudioBuildingLibrary.Entry entry)
        {
            ApplicationStatusText.Text = "Select a building in the list first.";
            return;
        }

        // Work accepted in s&box but not yet saved is represented by a private
        // pointer. Selecting it resumes the exact verified decision.
        if (pendingBuildingRows.TryGetValue(entry.Folder, out var pending))
        {
            await OpenAcceptedWorkAsync(pending);
            return;
        }

        // ReferenceEquals works because RefreshStudioBuildings puts the same
        // selectedExternalBuilding object into the staged list.
        if (ReferenceEquals(entry, selectedExternalBuilding) &&
            inputSource is not null)
        {
            ApplicationStatusText.Text = "This building is already selected. Continue with the file checks below.";
            return;
        }

        // If the user chooses to stay, the current building and its unsaved work are left
        // unchanged.
        if (!await ConfirmSaveBeforeLeavingAsync()) return;
        try
        {
            SelectBuildingSource(entry.Folder, false);
        }
        catch (Exception ex)
        {
            ShowInputFailure("Could not open building: " + ex.Message);
        }
    }

    private async void OpenStagedBuilding_Click(object sender, RoutedEventArgs e) =>
        await OpenListedBuildingAsync(StagedBuildingsList.SelectedItem);

    private async void OpenValidatedBuilding_Click(object sender, RoutedEventArgs e) =>
        await OpenListedBuildingAsync(ValidatedBuildingsList.SelectedItem);

    private void DeleteListedBuilding_Click(object sender, RoutedEventArgs e)
    {
        if (WorkflowBusy || validatingSelection || basicChecksRunning)
        {
            return;
        }
        if (ValidatedBuildingsList.SelectedItem is not StudioBuildingLibrary.Entry entry)
        {
            ApplicationStatusText.Text = "Select a validated house first.";
            return;
        }

        var answer = MessageBox.Show(this,
            $"Delete validated house '{entry.Name}'?\n\n{entry.Folder}\n\nStaged sources, Framework copies and existing cities are kept.",
            "Delete validated house", MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        try
        {
            // The repository root is passed in a one-element collection, or an empty string when
            // it is unknown.
            SavedBuildingOutput.Delete(entry.Folder, [repositoryRoot ?? ""]);
            // Resets the wizard only when the deleted folder is the saved output currently open,
            // compared case-insensitively.
            if (string.Equals(savedOutput, entry.Folder, StringComparison.OrdinalIgnoreCase))
                StartAnotherBuilding_Click(this, new RoutedEventArgs());
            RefreshStudioBuildings();
            ApplicationStatusText.Text = "Deleted validated house: " + entry.Name + ". Staged sources and Framework copies were kept.";
        }
        catch (Exception ex)
        {
            ApplicationStatusText.Text = "House was not deleted: " + ex.Message;
        }
    }

    /// <summary>
    /// Pages 1 to 3 are expected. Any other number hides all three pages, and the title falls to
    /// "Review results and save". For example, page 2 shows Back and Start Another, hides Next, and
    /// sets "STEP 2 OF 3 · VALIDATE".
    /// </summary>
    private void ShowFlowPage(int page)
    {
        flowPage = page;
        LibraryPage.Visibility = CloseLibraryButton.Visibility = Visibility.Collapsed;
        InputSummaryText.Visibility = Visibility.Visible;
        // Clearing the local value removes the Collapsed set by OpenLibrary_Click, so the button's
        // visibility comes from its lower-precedence sources again.
        DeleteSavedOutputButton.ClearValue(UIElement.VisibilityProperty);
        FlowBackButton.Visibility = page > 1 ? Visibility.Visible : Visibility.Collapsed;
        StartAnotherBuildingButton.Visibility = page > 1 ? Visibility.Visible : Visibility.Collapsed;
        NextValidationButton.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        // The importer step is offered only on page 3, after the result is saved and its folder is
        // known.
        NextImporterButton.Visibility =
            page == 3 && currentResultSaved && savedOutput is not null
                ? Visibility.Visible
                : Visibility.Collapsed;
        SelectBuildingPage.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        ValidateBuildingPage.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
        SaveBuildingPage.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;
        FlowStepText.Text =
            "STEP " + page + " OF 3 · " + (page == 1 ? "SELECT BUILDING" : page == 2 ? "VALIDATE" : "RESULTS AND SAVE");
        FlowTitleText.Text = page == 1 ? "Select your building" : page == 2 ? "Validate your building" : "Review results and save";
    }

    // The library is an overlay of the current wizard step. Returning from it
    // restores that step without clearing a selected or saved building.
    private void OpenLibrary_Click(object sender, RoutedEventArgs e)
    {
        // flowPage is not changed here, so CloseLibrary_Click can return to the same step.
        if (WorkflowBusy || basicChecksRunning || validatingSelection)
        {
            return;
        }
        RefreshStudioBuildings();
        SelectBuildingPage.Visibility = ValidateBuildingPage.Visibility = SaveBuildingPage.Visibility =
            Visibility.Collapsed;
        FlowBackButton.Visibility = StartAnotherBuildingButton.Visibility = NextValidationButton.Visibility =
            NextImporterButton.Visibility = DeleteSavedOutputButton.Visibility = Visibility.Collapsed;
        LibraryPage.Visibility = CloseLibraryButton.Visibility = Visibility.Visible;
        InputSummaryText.Visibility = Visibility.Collapsed;
        FlowStepText.Text = "LIBRARY · VALIDATED HOUSES";
        FlowTitleText.Text = "Validated houses";
        ApplicationStatusText.Text = "Select a house to open or delete it. Back to Validation returns to your current building.";
    }

    private void CloseLibrary_Click(object sender, RoutedEventArgs e) => ShowFlowPage(flowPage);

    /// <summary>
    /// Marks every earlier check as stale. It increments inputRevision and clears the pass and
    /// saved flags, so Next and Save must be earned again.
    /// </summary>
    private void InvalidateBasicChecks()
    {
        inputRevision++;
        ResetBudgetReview();
        currentResultSaved = false;
        inputChecksPassed = false;
        // The flags are reset even when called before the buttons exist.
        if (NextValidationButton is null) return;
        NextValidationButton.IsEnabled = false;
        SaveBuildingOutputButton.IsEnabled = false;
        // The message appears only when a source is selected and no check is running, so it never
        // overwrites a running check's own status.
        if (inputSource is not null && !basicChecksRunning)
        {
            BasicValidationStatus.Text =
                "Selection changed. Click Check Files Again before continuing.";
        }
    }

    private void ShowSelectedBuilding()
    {
        // Loaded priority waits for layout, so visibility changes made by ShowFlowPage apply
        // before scrolling. The IsVisible check avoids scrolling to a hidden panel.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (SelectedBuildingPanel.IsVisible) SelectedBuildingPanel.BringIntoView();
        }));
    }

    private void ShowInputFailure(string message)
    {
        // Both references are cleared before the refresh, so a failed external building is not put
        // back into the staged list.
        inputSource = null;
        selectedExternalBuilding = null;
        RefreshStudioBuildings();
        returnSessionId = null;
        InvalidateBasicChecks();
        CheckInputButton.IsEnabled = false;
        BasicValidationStatus.Text = "NEEDS ATTENTION\n\n" + message +
                                     "\n\nSelect a folder containing one building package or FBX model.";
        ApplicationStatusText.Text = message;
        ShowFlowPage(1);
        ShowSelectedBuilding();
    }

    private async void CheckInput_Click(object sender, RoutedEventArgs e)
    {
        // The running check is kept in inputCheckTask while this handler awaits it.
        inputCheckTask = CheckSelectedInputAsync();
        await inputCheckTask;
    }

    private void NextValidation_Click(object sender, RoutedEventArgs e)
    {
        if (!inputChecksPassed || basicChecksRunning || WorkflowBusy)
        {
            return;
        }
        ShowFlowPage(2);
        // BudgetAllowsLaunch only picks the wording; the move to page 2 happens either way.
        ApplicationStatusText.Text = BudgetAllowsLaunch
            ? "Ready. Click Open s&box and Start Validation."
            : "Review the triangle budget warning, then click Open s&box and Start Validation.";
    }

    private void FlowBack_Click(object sender, RoutedEventArgs e)
    {
        if (WorkflowBusy || basicChecksRunning || validatingSelection)
        {
            return;
        }
        // Math.Max stops at page 1, so Back from the first step stays there.
        ShowFlowPage(Math.Max(1, flowPage - 1));
    }

    private void BackToInput_Click(object sender, RoutedEventArgs e) => ShowFlowPage(1);

    private void BackToValidation_Click(object sender, RoutedEventArgs e) => ShowFlowPage(2);

    private void ShowReturnedResult(bool approved, string details)
    {
        // In this branch ReturnedResultTitle and ReturnedResultStatus keep their current text;
        // only the Save button and the page change.
        if (approved && currentResultSaved)
        {
            // An approved decision is not a second step — it was saved into the
            // reusable library moments ago. Show that result rather than
            // inviting the user to press Save again.
            SaveBuildingOutputButton.IsEnabled = false;
            ShowFlowPage(3);
            return;
        }
        ReturnedResultTitle.Text = approved ? "Validation passed — ready to save" : "Validation needs attention";
        ReturnedResultStatus.Text = details;
        ApplicationStatusText.Text = approved
            ? "Validation passed. Choose Save to Library. Studio chooses the storage folder automatically."
            : "Validation is incomplete or rejected. Review the result above before trying again.";
        // Save is enabled only for an approved result that is not yet saved.
        SaveBuildingOutputButton.IsEnabled = approved;
        ShowFlowPage(3);
    }

    private void CheckReturnedResults_Click(object sender, RoutedEventArgs e)
    {
        CheckValidationReturn();
        // CheckValidationReturn moves to page 3 when a verified result is found. Still being
        // elsewhere while not busy means nothing has returned yet.
        if (flowPage != 3 && !WorkflowBusy)
        {
            ApplicationStatusText.Text =
                "No verified result has returned yet. In s&box, complete the exterior checks and select Accept Building. Then return here.";
        }
    }

    private async void SaveBuildingOutput_Click(object sender, RoutedEventArgs e)
    {
        // Checks the button state and busy flags again, so a click while other work runs does
        // nothing.
        if (!SaveBuildingOutputButton.IsEnabled || WorkflowBusy || validatingSelection)
            return;
        await SaveAcceptedWorkAsync();
    }

    private void CloseValidator_Click(object sender, RoutedEventArgs e) => Close();

    private async void StartAnotherBuilding_Click(object sender, RoutedEventArgs e)
    {
        if (WorkflowBusy || basicChecksRunning || validatingSelection)
        {
            return;
        }

        if (!await ConfirmSaveBeforeLeavingAsync())
        {
            return;
        }

        // Only in-memory references are cleared here; the saved output on disk is kept.
        // selectedExternalBuilding is cleared before the refresh so that building drops out of the
        // staged list.
        inputSource = null;
        selectedExternalBuilding = null;
        RefreshStudioBuildings();
        returnSessionId = null;
        savedOutput = null;
        openedSavedOutput = false;
        ResetLibraryWizardState(true, true);
        ClearForm_Click(sender, e);
        InvalidateBasicChecks();
        CheckInputButton.IsEnabled = false;
        DeleteSavedOutputButton.IsEnabled = false;
        SavedBuildingOutputPanel.Visibility = Visibility.Collapsed;
        FbxInputDetails.Visibility = Visibility.Collapsed;
        InputSummaryText.Text = "Select a staged build, or open an external asset.";
        BasicValidationStatus.Text = "Not started — select a building folder or ZIP.";
        ApplicationStatusText.Text = "Ready to select another building. Previous saved output is preserved.";
        ShowFlowPage(1);
    }

    /// <summary>
    /// True from RememberAcceptedWork until currentResultSaved becomes true.
    /// </summary>
    private bool HasUnsavedAcceptedWork =>
        acceptedDraft is not null && !currentResultSaved;

    /// <summary>
    /// Throws when repositoryRoot is unknown, so every use of AcceptedDrafts throws in that case
    /// too.
    /// </summary>
    private string ValidationAssets => repositoryRoot is not null
        ? Path.Combine(repositoryRoot, "prototypes", "InteractiveHouse01", "Assets")
        : throw new InvalidOperationException("The validation project could not be located.");

    /// <summary>
    /// A new store is created on each access, rooted at PendingValidation under the library root.
    /// </summary>
    private AcceptedValidationDraftStore AcceptedDrafts => new(
        Path.Combine(StudioBuildingLibrary.Root, "PendingValidation"), ValidationAssets);

    private void RememberAcceptedWork(
        ValidationSessionStore.VerifiedValidationSession verified)
    {
        var session = verified.Session;
        // The name comes from the managed package preview, then from ReadString on the candidate's
        // manifest resource, then from the candidate id.
        var displayName = session.ManagedPackage?.Preview.DisplayName ??
                          ReadString(Path.Combine(ValidationAssets,
                              session.LegacyCandidate.CandidateManifest.ResourcePath),
                              "displayName") ?? session.LegacyCandidate.CandidateId;
        // The draft is set in memory and marked unsaved before Remember. Even if storing fails,
        // the refresh then lists it as pending through HasUnsavedAcceptedWork, and the in-memory
        // draft remains after the IOException.
        acceptedDraft = new AcceptedValidationDraft(
            session.SessionId, verified.SessionSha256, session.TargetKind,
            session.ManagedPackage?.BuildingId ?? session.LegacyCandidate.CandidateId,
            displayName, session.CreatedAtUtc, null);
        currentResultSaved = false;
        var remembered = AcceptedDrafts.Remember(verified, displayName, null);
        RefreshStudioBuildings();
        if (!remembered.Succeeded)
            throw new IOException("Could not retain accepted work: " + remembered.Message);
        // On success the in-memory draft is replaced by the value the store returned.
        acceptedDraft = remembered.Value!;
        // Select the pending row; an empty selection leaves the user unsure
        // whether the accepted work is available to resume.
        StagedBuildingsList.SelectedItem = StagedBuildingsList.Items.Cast<StudioBuildingLibrary.Entry>()
            .FirstOrDefault(entry => pendingBuildingRows.TryGetValue(entry.Folder, out var pending) &&
                                     pending.SessionId == session.SessionId);
    }

    /// <summary>
    /// Reads the draft back from the store and throws InvalidDataException if that fails. For
    /// managed packages, the current catalog snapshot must also list the same building id with an
    /// equal version and package hash (hash compared case-insensitively). For example, an approval
    /// for version 3 is refused once version 4 is installed. Other target kinds skip the catalog
    /// check.
    /// </summary>
    private ValidationSessionStore.VerifiedValidationSession VerifyAcceptedWork(
        AcceptedValidationDraft draft)
    {
        var read = AcceptedDrafts.ReadVerified(draft);
        if (!read.Succeeded || read.Value is null) throw new InvalidDataException(read.Message);
        if (draft.TargetKind == "managed-package")
        {
            var target = read.Value.Session.ManagedPackage!;
            var catalog = buildingLibraryStore.ReadCurrentSnapshot();
            if (!catalog.Succeeded || catalog.Value?.Buildings.FirstOrDefault(
                    item => item.BuildingId == target.BuildingId) is not { } installed ||
                installed.PackageVersion != target.PackageVersion ||
                !string.Equals(installed.PackageSha256, target.PackageSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The managed building no longer matches this exact approval. Validate the current building before saving.");
            }
        }
        return read.Value;
    }
}
