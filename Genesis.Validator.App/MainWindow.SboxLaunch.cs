/*
 * Drives the building intake and s&box validation flow. It picks a source folder or ZIP, lists its
 * top-level FBX files, inspects and stages a candidate, then launches s&box for live review. A
 * passing inspection is kept in lastInspection, and both staging and the legacy launch require it.
 * The managed and legacy launch paths both go through RunValidationLaunchAsync. That method sets
 * sboxLaunchInProgress, runs a prepare step through the launch coordinator, starts the s&box
 * project and polls for the Validator editor window. Once a launch has begun, its finally block
 * restores the busy flags and the status text.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Genesis.Validator.Core.BuildingLibrary;
using Genesis.Validator.Intake;
using Genesis.Validator.Core;
using Genesis.Studio.Core;

namespace Genesis.Validator.App
{
    public partial class MainWindow : Window
    {
        private int flowPage = 1;
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any input check has run
        /// returns at once.
        /// </summary>
        private Task inputCheckTask = Task.CompletedTask;
        /// <summary>
        /// Keys are compared ignoring case, so two IDs that differ only in letter case share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, AcceptedValidationDraft> pendingBuildingRows =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The observable collections are bound as ItemsSource in the constructor, so Clear and Add
        /// calls on them update the grid and combo boxes directly.
        /// </summary>
        private readonly ObservableCollection<BuildingRegistryRow> buildingRegistry = new();
        private readonly ObservableCollection<string> detectedFbxFiles = new();
        private readonly ObservableCollection<string> knownStyles = new();
        private readonly ObservableCollection<BuildingLibraryInventoryRow> buildingLibraryInventory = new();
        private readonly BuildingLibraryStore buildingLibraryStore = new();
        /// <summary>
        /// Built once through CreateDefault; the managed and legacy prepare paths both reuse this
        /// instance.
        /// </summary>
        private readonly ValidationSessionPreparation validationSessionPreparation =
            ValidationSessionPreparation.CreateDefault();
        private readonly ValidationSessionLaunchCoordinator validationSessionLaunchCoordinator = new();
        /// <summary>
        /// Wizard steps count from 1; the highest step reached is tracked separately from the
        /// current one.
        /// </summary>
        private int wizardCurrentStep = 1;
        private int wizardHighestStep = 1;

        /// <summary>
        /// When initializeServices is false, only the XAML is loaded. Sizing, bindings, repository
        /// lookup and all data loading are skipped.
        /// </summary>
        internal MainWindow(bool initializeServices)
        {
            InitializeComponent();
            if (!initializeServices)
            {
                return;
            }

            // Sizes the window to 80% of the desktop work area, but never below
            // MinWidth/MinHeight. For example, a 1920×1040 work area gives 1536×832.
            var workArea = SystemParameters.WorkArea;
            Width = Math.Max(MinWidth, Math.Floor(workArea.Width * 0.8));
            Height = Math.Max(MinHeight, Math.Floor(workArea.Height * 0.8));

            LibraryDataGrid.ItemsSource = buildingRegistry;
            DetectedFbxComboBox.ItemsSource = detectedFbxFiles;
            StyleComboBox.ItemsSource = knownStyles;
            // The repository root is resolved before the refresh calls below, since staging and
            // launch paths read repositoryRoot.
            repositoryRoot = FindRepositoryRoot();
            RefreshStatus();
            RefreshBuildingLibrary(null);
            LoadKnownStyles();
            UpdateGeneratedId();
            SetWizardStep(1);
            InitializeValidationReturn();
            RefreshStudioBuildings();
        }

        /// <summary>
        /// Reloads the studio building list each time the window regains focus. The reload is
        /// skipped while any workflow, selection validation or basic check is running.
        /// </summary>
        private void MainWindow_Activated(object? sender, EventArgs e)
        {
            if (!WorkflowBusy && !validatingSelection && !basicChecksRunning)
            {
                RefreshStudioBuildings();
            }

            // On the Visual Validation step the gate is re-evaluated on every activation, for
            // example when the user switches back from s&box.
            if (wizardCurrentStep == 2)
            {
                RefreshWizardValidationGate();
            }
        }

        /// <summary>
        /// Handles a package passed in from Genesis Studio. It switches to the Add Building tab,
        /// resets the wizard to step 1 and selects the path as a non-temporary source. It returns
        /// whether that selection succeeded.
        /// </summary>
        public bool ApplyStudioPackageHandoff(string packagePath)
        {
            MainTabControl.SelectedItem = AddBuildingTab;
            SetWizardStep(1);

            var selected = SelectBuildingSource(packagePath, false);
            if (selected)
            {
                ApplicationStatusText.Text = "Genesis Studio supplied the building. Basic file checks are running.";
            }

            return selected;
        }

        private void BrowseSource_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Select the folder containing the building FBX and its textures",
                Multiselect = false,
            };

            // Only a confirmed dialog continues. A folder with no top-level FBX is reported as a
            // library failure rather than left silently empty.
            if (dialog.ShowDialog(this) == true)
            {
                if (!TrySelectLegacyFbxSource(dialog.FolderName))
                {
                    ShowLibraryFailure(
                        "Legacy building could not be opened",
                        "LEGACY_FBX_SOURCE_INCOMPLETE",
                        "The selected folder does not contain an FBX file at its top level.");
                }
            }
        }

        /// <summary>
        /// Resets only the intake form. Clearing lastInspection blocks staging and the legacy
        /// launch until a new inspection passes.
        /// </summary>
        private void ClearForm_Click(object sender, RoutedEventArgs e)
        {
            lastInspection = null;
            detectedFbxFiles.Clear();
            SourcePathTextBox.Clear();
            DetectedFbxComboBox.SelectedIndex = -1;
            DisplayNameTextBox.Clear();
            NewStyleTextBox.Clear();
            NewStyleTextBox.Visibility = Visibility.Collapsed;
            // Reselects "Modern" if it is among the known styles. Otherwise FirstOrDefault yields
            // null and the selection is cleared.
            StyleComboBox.SelectedItem = knownStyles.FirstOrDefault(
                value => string.Equals(value, "Modern", StringComparison.OrdinalIgnoreCase));
            LogicalIdTextBox.Text = "—";
            InspectionIssuesList.Clear();
            InspectionSummaryText.Text = "Choose an FBX to begin.";
            StageAssetButton.IsEnabled = false;
            ApplicationStatusText.Text = "Source intake form cleared. Staged candidates, validation records and the building registry were not changed.";
        }

        /// <summary>
        /// Fills the FBX list with file names only, without folder paths. InspectSourceAsync later
        /// rejoins each name with the source path text box.
        /// </summary>
        private void DiscoverFbxFiles(string folderPath)
        {
            // Cleared first, so a missing folder or a folder with no FBX files leaves the combo
            // box empty.
            detectedFbxFiles.Clear();

            if (!Directory.Exists(folderPath))
            {
                InspectionSummaryText.Text = "The selected folder does not exist.";
                return;
            }

            // Only the top level is searched, and names are sorted ignoring case. For example,
            // "b.fbx" and "A.fbx" list as A.fbx, b.fbx.
            foreach (var assetPath in Directory.EnumerateFiles(folderPath, "*.fbx", SearchOption.TopDirectoryOnly)
                                               .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                detectedFbxFiles.Add(Path.GetFileName(assetPath));
            }

            if (detectedFbxFiles.Count == 0)
            {
                InspectionSummaryText.Text = "No FBX files were found in this folder.";
                return;
            }

            // Selecting the first entry raises DetectedFbx_SelectionChanged, which invalidates any
            // earlier inspection and regenerates the ID.
            DetectedFbxComboBox.SelectedIndex = 0;
            InspectionSummaryText.Text = detectedFbxFiles.Count == 1
                ? "One FBX asset detected. Ready to inspect."
                : $"{detectedFbxFiles.Count} FBX assets detected. Choose the building to inspect.";
        }

        /// <summary>
        /// A different FBX means the earlier inspection no longer describes the selection, so it is
        /// invalidated and the ID is rebuilt.
        /// </summary>
        private void DetectedFbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            InvalidateInspection();
            UpdateGeneratedId();
        }

        /// <summary>
        /// The style feeds the generated ID and the staging request, so any change invalidates the
        /// inspection.
        /// </summary>
        private void Style_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            InvalidateInspection();

            // An ordinal match against the AddNewStyleOption entry reveals and focuses the
            // free-text style box; any other choice hides it.
            var addingNewStyle = string.Equals(
                StyleComboBox.SelectedItem as string,
                AddNewStyleOption,
                StringComparison.Ordinal);

            NewStyleTextBox.Visibility = addingNewStyle ? Visibility.Visible : Visibility.Collapsed;
            if (addingNewStyle)
            {
                NewStyleTextBox.Focus();
            }

            UpdateGeneratedId();
        }

        /// <summary>
        /// The logical ID and display name are both part of the inspection request, so editing
        /// either discards the earlier result.
        /// </summary>
        private void IdentityField_TextChanged(object sender, TextChangedEventArgs e)
        {
            InvalidateInspection();
            UpdateGeneratedId();
        }

        private async void InspectSource_Click(object sender, RoutedEventArgs e)
        {
            await InspectSourceAsync();
        }

        /// <summary>
        /// Runs inside RunDesktopWork, which receives the activity label as a prefix.
        /// </summary>
        private async Task InspectSourceAsync()
        {
            await RunDesktopWork("inspecting the source house - ", async () =>
            {
                InspectionIssuesList.Clear();

                var selectedAsset = DetectedFbxComboBox.SelectedItem as string;
                // SelectedItem is null when the folder had no FBX or nothing was chosen.
                if (selectedAsset is null)
                {
                    InspectionSummaryText.Text = "Select a folder containing at least one FBX asset.";
                    ApplicationStatusText.Text = "Asset inspection did not start because no FBX was selected.";
                    return;
                }

                var filePath = Path.Combine(SourcePathTextBox.Text.Trim(), selectedAsset);
                // The access mode is fixed as non-enterable for every inspection started here.
                const BuildingAccessMode accessMode = BuildingAccessMode.NonEnterable;

                var request = new BuildingAssetIntakeRequest(
                    filePath,
                    LogicalIdTextBox.Text,
                    DisplayNameTextBox.Text,
                    accessMode);

                // The inspector runs on a worker thread so the window stays responsive while the
                // file is read.
                var result = await Task.Run(() => BuildingAssetSourceInspector.Inspect(request));
                // Only a passing result is kept. A failed re-inspection clears an earlier success,
                // which also disables staging.
                lastInspection = result.Passed ? result : null;
                StageAssetButton.IsEnabled = result.Passed;
                UpdateIntakeActions();

                foreach (var issue in result.Issues)
                {
                    AppendInspectionIssue($"{issue.Severity}: {issue.Code} — {issue.Message}");
                }

                // N0 groups the byte count by the current culture; for example, 1234567 shows as
                // "1,234,567 bytes".
                InspectionSummaryText.Text = result.Passed
                    ? $"Inspection passed · {result.SourceBytes:N0} bytes · SHA-256 {ShortHash(result.SourceSha256)}"
                    : "Inspection failed. Review the evidence below.";
                RefreshStatus();
                ApplicationStatusText.Text = result.Passed
                    ? result.DisplayName + " passed read-only inspection. Next: stage the candidate, then complete live s&box validation."
                    : result.DisplayName + " did not pass source intake.";
            });
        }

        private async void StageAsset_Click(object sender, RoutedEventArgs e)
        {
            await StageAssetAsync();
        }

        /// <summary>
        /// Stages the inspected asset into the candidates folder of the InteractiveHouse01
        /// prototype under the repository root.
        /// </summary>
        private async Task StageAssetAsync()
        {
            await RunDesktopWork("staging the house for validation - ", async () =>
            {
                // Both the repository root and a passing inspection are required; there is nothing
                // to stage without them.
                if (repositoryRoot is null || lastInspection is null)
                {
                    ApplicationStatusText.Text = "Inspect the asset successfully before staging it.";
                    return;
                }

                var stagingRoot = Path.Combine(
                    repositoryRoot,
                    "prototypes",
                    "InteractiveHouse01",
                    "Assets",
                    "gv",
                    "candidates");

                // The style is read at staging time. Changing it after inspection invalidates the
                // inspection first, so the staged style matches the inspected form.
                var request = new BuildingCandidateStagingRequest(
                    lastInspection,
                    CurrentStyleId(),
                    stagingRoot);

                var result = await Task.Run(() => BuildingCandidateStager.Stage(request));

                foreach (var issue in result.Issues)
                {
                    AppendInspectionIssue($"{issue.Severity}: {issue.Code} — {issue.Message}");
                }

                // A STAGE_DESTINATION_CONFLICT issue gets a targeted message telling the user to
                // rename the building. Any other failure lists every issue code and message, one
                // per line.
                if (!result.Passed)
                {
                    var nameConflict = result.Issues.Any(
                        issue => issue.Code == "STAGE_DESTINATION_CONFLICT");
                    var message = nameConflict
                        ? $"A different FBX is already staged as '{request.Inspection.DisplayName}' ({request.Inspection.LogicalId}). "
                          + "Go back to File Checks, enter a different Building name, and click Check Files Again. The existing building has been kept."
                        : string.Join(
                            Environment.NewLine,
                            result.Issues.Select(issue => $"{issue.Code}: {issue.Message}"));

                    InspectionSummaryText.Text = nameConflict
                        ? "This building name is already used by a different FBX."
                        : "Staging failed.";
                    ShowLibraryFailure(
                        "Building could not be staged",
                        nameConflict ? "STAGE_DESTINATION_CONFLICT" : "CANDIDATE_STAGING_FAILED",
                        message);
                    return;
                }

                // On success the legacy flow advances to step 2 and the stage button is disabled.
                // An "AlreadyStaged" state is reported separately from a fresh copy.
                SetLegacyStep(2);
                StageAssetButton.IsEnabled = false;
                InspectionSummaryText.Text = result.State == "AlreadyStaged"
                    ? "This exact asset is already staged."
                    : $"Staged {result.ManagedFiles.Count} managed files with verified hashes.";
                RefreshStatus();
                ApplicationStatusText.Text = result.CandidateId
                    + " is staged. Click Open in s&box for Visual Validation; preview preparation runs automatically.";
            });
        }

        private async void OpenManagedSbox_Click(
            object sender,
            RoutedEventArgs e)
        {
            await OpenManagedSboxAsync();
        }

        /// <summary>
        /// Launches live review of a managed library building chosen in the wizard.
        /// </summary>
        private async Task OpenManagedSboxAsync()
        {
            var row = WizardLibraryRow();
            // Requires the repository root, wizard step 2 and a row in Draft or ValidationPending.
            // A null row also fails, because a null Lifecycle matches neither pattern.
            if (repositoryRoot is null ||
                wizardCurrentStep != 2 ||
                row?.Lifecycle is not ("Draft" or "ValidationPending"))
            {
                ShowLibraryFailure(
                    "Validation cannot start",
                    "VALIDATION_MANAGED_SELECTION_INVALID",
                    "Select the exact managed building in the Visual Validation step before opening s&box.");
                return;
            }

            var assetsPath = Path.Combine(
                repositoryRoot,
                "prototypes",
                "InteractiveHouse01",
                "Assets");

            // The prepare lambda captures the row and assets path. The coordinator supplies the
            // cancellation token, and the status text is applied only after a successful launch.
            await RunValidationLaunchAsync(cancellationToken =>
                PrepareManagedLaunchAsync(row, assetsPath, cancellationToken),
            "Opened " + row.DisplayName
                + " at native Genesis scale with the 72-unit player and claimed footprint. Complete appearance, scale and Play-mode collision checks, then approve in the viewport.");
        }

        private async void OpenLegacySbox_Click(
            object sender,
            RoutedEventArgs e)
        {
            await OpenLegacySboxAsync();
        }

        /// <summary>
        /// Launches the legacy flow for the FBX that was last inspected and staged.
        /// </summary>
        private async Task OpenLegacySboxAsync()
        {
            if (repositoryRoot is null || lastInspection is null)
            {
                ShowLibraryFailure(
                    "Legacy validation cannot start",
                    "LEGACY_SELECTION_INVALID",
                    "Inspect and stage the exact building FBX before opening s&box.");
                return;
            }

            // Copied to a local so the launch keeps using this inspection even if the form is
            // cleared while it runs.
            var inspection = lastInspection;
            var assetsPath = Path.Combine(
                repositoryRoot,
                "prototypes",
                "InteractiveHouse01",
                "Assets");
            var manifestPath = ResolveInspectedCandidateManifest(
                assetsPath,
                inspection);
            // When no manifest resolves for this inspection, the legacy button is disabled and
            // shows the blocked text until something re-enables it.
            if (manifestPath is null)
            {
                LegacyOpenSboxValidationButton.IsEnabled = false;
                LegacyOpenSboxValidationButton.Content = LegacyLaunchBlockedText();
                ShowLibraryFailure(
                    "Legacy candidate does not match",
                    "LEGACY_SELECTED_CANDIDATE_MISMATCH",
                    "Exactly one staged candidate must match this inspected FBX ID and source hash.");
                return;
            }

            await RunValidationLaunchAsync(cancellationToken =>
                PrepareLegacyLaunchAsync(
                    inspection,
                    manifestPath,
                    assetsPath,
                    cancellationToken),
                "Opened " + inspection.DisplayName
                    + " from its exact prepared candidate resources. Press F3 in s&box to restore the normal editor layout.");
        }

        /// <summary>
        /// Shared launch path. The prepare delegate builds a validation session, and the
        /// coordinator then hands that session to the launch step below.
        /// </summary>
        private async Task RunValidationLaunchAsync(
            Func<CancellationToken, Task<BuildingLibraryResult<ValidationSession>>> prepareAsync,
            string status)
        {
            // A second launch while work is busy returns here. This check sits before the try, so
            // the finally block does not run for it.
            if (WorkflowBusy)
            {
                return;
            }

            // The flag is set before UpdateWorkflowBusy so the busy state includes this launch.
            // Both open buttons are disabled to stop a duplicate click.
            sboxLaunchInProgress = true;
            UpdateWorkflowBusy();
            OpenSboxValidationButton.IsEnabled = false;
            LegacyOpenSboxValidationButton.IsEnabled = false;
            SboxLaunchStatus.Visibility = Visibility.Visible;
            SboxLaunchStatusText.Text = "Preparing your building for s&box. Please wait…";

            try {
            // The launch step ignores its second argument; its cancellation token is not used.
            var result = await validationSessionLaunchCoordinator.RunAsync(prepareAsync,
                async (session, _) =>
            {
                SboxLaunchStatusText.Text = "Opening s&box. Waiting for the Validator editor window…";
                var launch = LaunchSboxValidatorProject(session, status);
                if (!launch.Succeeded)
                {
                    return launch;
                }

                // Polls every 500 ms for up to two minutes, about 240 checks. The delay takes no
                // cancellation token.
                var timer = Stopwatch.StartNew();
                while (timer.Elapsed < TimeSpan.FromMinutes(2))
                {
                    if (IsValidatorEditorVisible())
                    {
                        return launch;
                    }

                    await Task.Delay(500);
                }

                // Returned after a timeout even though s&box was started and the return watch was
                // already registered.
                return SessionFailure(
                    "SBOX_WINDOW_NOT_VISIBLE",
                    "s&box was launched, but its Validator editor window has not appeared after two minutes. Check s&box for a startup dialog before trying again.");
            });

            if (!result.Succeeded)
            {
                ShowLibraryFailure(
                    "s&box validation did not launch",
                    result.Code,
                    result.Message);
                return;
            }

            ApplicationStatusText.Text = status;
            }
            catch (Exception exception)
            {
                ShowLibraryFailure(
                    "s&box validation did not launch",
                    "SBOX_LAUNCH_FAILED",
                    exception.Message);
            }
            finally
            {
                // The status text is saved because SetLibraryBusy and the refresh calls may
                // overwrite it. It is restored as the last step.
                var preservedStatus = ApplicationStatusText.Text;
                sboxLaunchInProgress = false;
                // Clears library busy state that a prepare step may have left set, for example
                // when PrepareManagedLaunchAsync throws between its SetLibraryBusy(true) and
                // SetLibraryBusy(false) calls.
                if (libraryWorkInProgress)
                {
                    SetLibraryBusy(false, preservedStatus);
                }

                UpdateWorkflowBusy();
                RefreshStatus();
                RefreshWizardValidationGate();
                ApplicationStatusText.Text = preservedStatus;
            }
        }

        /// <summary>
        /// Returns true only when an sbox-dev process has a visible, non-minimized main window
        /// whose title contains either project marker, ignoring case.
        /// </summary>
        private static bool IsValidatorEditorVisible()
        {
            foreach (var process in Process.GetProcessesByName("sbox-dev"))
            {
                // Each Process object is disposed after checking, whether or not it matched.
                using (process)
                {
                    try
                    {
                        // A zero handle means the process has no main window yet, so it is
                        // skipped.
                        if (process.MainWindowHandle == nint.Zero)
                        {
                            continue;
                        }

                        if ((process.MainWindowTitle.Contains("interactive-house-01", StringComparison.OrdinalIgnoreCase)
                                || process.MainWindowTitle.Contains("Genesis Validator V2", StringComparison.OrdinalIgnoreCase))
                            && IsWindowVisible(process.MainWindowHandle)
                            && !IsIconic(process.MainWindowHandle))
                        {
                            return true;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // The process may close while its title is being inspected.
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Prepares a managed building. A Draft building is moved into validation first; a
        /// ValidationPending building skips straight to the package check.
        /// </summary>
        private async Task<BuildingLibraryResult<ValidationSession>> PrepareManagedLaunchAsync(
            BuildingLibraryInventoryRow row,
            string assetsPath,
            CancellationToken cancellationToken)
        {
            OpenSboxValidationButton.IsEnabled = false;
            RunWizardValidationButton.IsEnabled = false;

            if (row.Lifecycle == "Draft")
            {
                // If validation cannot begin, the gate is refreshed and the failure returned; the
                // library store is not touched further.
                var started = buildingLibraryStore.BeginValidation(row.BuildingId);
                if (!started.Succeeded)
                {
                    RefreshWizardValidationGate();
                    return SessionFailure(started.Code, started.Message);
                }

                // The library view is reloaded with this building ID, so the row shows its new
                // lifecycle.
                RefreshBuildingLibrary(row.BuildingId);
            }

            SetLibraryBusy(true, "Checking the immutable package before live s&box review…");
            // The token only prevents the runner from starting if cancellation has already been
            // requested; a run in progress is not interrupted.
            var run = await Task.Run(
                () => ManagedBuildingValidationRunner.Run(
                    buildingLibraryStore, row.BuildingId),
                cancellationToken);
            // The runner's report file is deleted whether the run passed or failed, and deletion
            // errors are ignored.
            if (run.ReportPath is not null)
            {
                try
                {
                    File.Delete(run.ReportPath);
                }
                catch (Exception)
                {
                    // The private local report is optional launch evidence.
                }
            }

            // A failed package check puts the building back to Draft and clears the busy state
            // with the failure text before returning.
            if (!run.Succeeded)
            {
                ReturnWizardValidationToDraft(row.BuildingId);
                SetLibraryBusy(
                    false,
                    run.Code + ": " + run.Message + " The building remains Draft.");
                return SessionFailure(run.Code, run.Message);
            }

            // A managed-package request passes no profile, manifest, logical ID or hash; it
            // identifies the building through the store and building ID.
            var request = new ValidationSessionPreparationRequest(
                "managed-package",
                null,
                assetsPath,
                Guid.NewGuid(),
                DateTimeOffset.UtcNow,
                buildingLibraryStore,
                row.BuildingId,
                null,
                null,
                null);
            var prepared = await Task.Run(
                () => validationSessionPreparation.Prepare(request),
                cancellationToken);
            SetLibraryBusy(
                false,
                prepared.Succeeded
                    ? "Package checks passed. Complete appearance, scale and Play-mode collision checks in s&box, then approve in the viewport."
                    : prepared.Code + ": " + prepared.Message);
            // A failed session preparation also returns the building to Draft, so it does not stay
            // pending without a session.
            if (!prepared.Succeeded)
            {
                ReturnWizardValidationToDraft(row.BuildingId);
            }

            return prepared;
        }

        /// <summary>
        /// Prepares a legacy candidate from its manifest, redoing s&amp;box preparation only when
        /// needed, then builds a session with the ExteriorV2 profile.
        /// </summary>
        private async Task<BuildingLibraryResult<ValidationSession>> PrepareLegacyLaunchAsync(
            BuildingAssetInspectionResult inspection,
            string manifestPath,
            string assetsPath,
            CancellationToken cancellationToken)
        {
            LegacyOpenSboxValidationButton.IsEnabled = false;
            LegacyOpenSboxValidationButton.Content = "Preparing s&box preview…";
            ApplicationStatusText.Text = "Preparing the selected FBX for s&box…";

            try
            {
                // Preparation is rerun only when the manifest's sboxPreparation status is
                // "Pending" or its material policy is the neutral fallback; otherwise the existing
                // prepared resources are reused.
                if (ReadNestedString(manifestPath, "sboxPreparation", "status") == "Pending" ||
                    ReadNestedString(manifestPath, "sboxPreparation", "materialPolicy") == "NeutralInspectionFallback")
                {
                    var preparation = await Task.Run(
                        () => BuildingCandidateSboxPreparer.PrepareSelected(
                            assetsPath,
                            manifestPath,
                            inspection.LogicalId,
                            inspection.SourceSha256),
                        cancellationToken);
                    if (!preparation.Passed)
                    {
                        return SessionFailure(
                            "LEGACY_PREVIEW_PREPARATION_FAILED",
                            string.Join(
                                Environment.NewLine,
                                preparation.Issues.Select(
                                    issue => issue.Code + ": " + issue.Message)));
                    }
                }

                // A legacy-candidate request identifies the building by manifest path, logical ID
                // and source hash instead of the library store.
                var request = new ValidationSessionPreparationRequest(
                    "legacy-candidate",
                    BuildingValidationProfiles.ExteriorV2,
                    assetsPath,
                    Guid.NewGuid(),
                    DateTimeOffset.UtcNow,
                    null,
                    null,
                    manifestPath,
                    inspection.LogicalId,
                    inspection.SourceSha256);
                var result = await Task.Run(
                    () => validationSessionPreparation.Prepare(request),
                    cancellationToken);
                if (result.Succeeded)
                {
                    RefreshStatus();
                }

                return result;
            }
            catch (Exception exception) when (
                exception is IOException
                or UnauthorizedAccessException
                or InvalidOperationException)
            {
                return SessionFailure(
                    "LEGACY_PREVIEW_PREPARATION_FAILED",
                    exception.Message);
            }
            finally
            {
                // RefreshStatus runs on every exit, so on success it is called twice.
                RefreshStatus();
            }
        }

        /// <summary>
        /// Starts the InteractiveHouse01 project through SboxInstallation's start info and
        /// registers the session for its return.
        /// </summary>
        private BuildingLibraryResult<ValidationSession> LaunchSboxValidatorProject(
            ValidationSession session,
            string status)
        {
            if (repositoryRoot is null)
            {
                return SessionFailure(
                    "VALIDATOR_REPOSITORY_NOT_FOUND",
                    "The Genesis Validator repository root could not be located.");
            }

            var projectPath = Path.Combine(
                repositoryRoot,
                "prototypes",
                "InteractiveHouse01",
                "interactive-house-01.sbproj");
            // A missing project file fails before any process is started.
            if (!File.Exists(projectPath))
            {
                return SessionFailure(
                    "SBOX_VALIDATOR_NOT_FOUND",
                    "s&box validation could not be opened. Project: " + projectPath);
            }

            try
            {
                // A null process from Process.Start counts as a launch failure, and the session is
                // not watched.
                if (Process.Start(SboxInstallation.ProjectStartInfo(projectPath)) is null)
                {
                    return SessionFailure(
                        "SBOX_VALIDATOR_LAUNCH_FAILED",
                        "Windows did not start the registered s&box project handler.");
                }

                // The return watch is registered before success is reported, so the session is
                // tracked even if the editor window never appears.
                WatchValidationReturn(session);
                ApplicationStatusText.Text = status;
                return BuildingLibraryResult<ValidationSession>.Success(
                    session,
                    "VALIDATION_SESSION_LAUNCHED",
                    "The exact prepared validation session was launched.");
            }
            catch (Exception exception)
                when (exception is InvalidOperationException
                      or System.ComponentModel.Win32Exception)
            {
                return SessionFailure(
                    "SBOX_VALIDATOR_LAUNCH_FAILED",
                    exception.Message);
            }
        }

        private static BuildingLibraryResult<ValidationSession> SessionFailure(
            string code,
            string message)
        {
            return BuildingLibraryResult<ValidationSession>.Failure(code, message);
        }

        /// <summary>
        /// Refreshes the status and the library with no building kept selected.
        /// </summary>
        private void RefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            RefreshStatus();
            RefreshBuildingLibrary(null);
        }

        private void RefreshLibrary_Click(object sender, RoutedEventArgs e)
        {
            RefreshBuildingLibrary(null);
        }

        /// <summary>
        /// Opens a building folder as a non-temporary source. I/O, access and invalid-data errors
        /// are shown as failures; other exceptions propagate.
        /// </summary>
        private void BrowseLibraryPackage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Open building folder",
                Multiselect = false,
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                SelectBuildingSource(dialog.FolderName, false);
            }
            catch (Exception exception) when (
                exception is IOException
                or UnauthorizedAccessException
                or InvalidDataException)
            {
                ShowLibraryFailure(
                    "Building folder could not be opened",
                    "BUILDING_FOLDER_INVALID",
                    exception.Message);
            }
        }

        /// <summary>
        /// Opens a building ZIP by extracting it and selecting the extracted folder as a temporary
        /// source.
        /// </summary>
        private void BrowseBuildingZip_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open building ZIP",
                Filter = "ZIP archives (*.zip)|*.zip",
                CheckFileExists = true,
                Multiselect = false,
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Any earlier temporary submission is released before the new archive is
                // extracted, so only one extracted submission is held at a time.
                ReleaseTemporarySubmission();
                var extractedPath = ExtractBuildingZip(dialog.FileName);
                // The true argument marks this source as the temporary extraction; the folder and
                // Studio handoff paths pass false.
                SelectBuildingSource(extractedPath, true);
            }
            catch (Exception exception) when (
                exception is IOException
                or UnauthorizedAccessException
                or InvalidDataException)
            {
                ShowLibraryFailure(
                    "Building ZIP could not be opened",
                    "BUILDING_ZIP_INVALID",
                    exception.Message);
            }
        }
    }
}
