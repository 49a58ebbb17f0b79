/*
 * Moves one building from an opened folder or ZIP through file checks, a geometry budget review,
 * s&box validation, and saving or deleting the validated output. SelectBuildingSource resets the
 * window, decides whether the input is a package or a single FBX folder, and starts the input
 * checks. UpdateBudgetGate and ValidateSelectedBuilding_Click read the same shared flags
 * (inputChecksPassed, basicChecksRunning, validatingSelection, WorkflowBusy and the budget state),
 * so the launch button and the launch handler both refuse to start early. Saving and deleting
 * check the target against ProtectedOutputSources, so neither can write into or remove the input
 * or the repository.
 */
using Genesis.Validator.Core;
using Genesis.Validator.Intake;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Genesis.Studio.Core;
using Genesis.Validator.Core.BuildingLibrary;
using Genesis.BuildingContracts;

namespace Genesis.Validator.App;

/// <summary>
/// MainWindow.xaml.cs — open → check → s&box validation → accept/reject.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Geometry measured for the current building. While it is null, BudgetAllowsLaunch is false
    /// and validation cannot launch.
    /// </summary>
    private BuildingGeometryMeasurement? budgetMeasurement;
    /// <summary>
    /// True when BuildingGeometryBudget returned a warning for the chosen profile. Launch then also
    /// needs the acknowledgement checkbox.
    /// </summary>
    private bool budgetNeedsReview;
    /// <summary>
    /// Full path of the opened folder, or the ZIP file path when a ZIP was opened.
    /// ProtectedOutputSources keeps it safe from output writes unless the input is itself a saved
    /// output.
    /// </summary>
    private string? inputSource;
    /// <summary>
    /// Full path of the saved output folder, or null. NextImporter, OpenSavedOutput and
    /// DeleteSavedOutput all do nothing while it is null.
    /// </summary>
    private string? savedOutput;
    /// <summary>
    /// Set only when the opened folder holds a receipt that passed SavedBuildingOutput.Verify. The
    /// folder then counts as output, not as a protected source.
    /// </summary>
    private bool openedSavedOutput;
    /// <summary>
    /// Set for the whole run of ValidateSelectedBuilding_Click. It blocks re-entry and the other
    /// open, save and delete actions until the finally block clears it.
    /// </summary>
    private bool validatingSelection;
    private StudioBuildingLibrary.Entry? selectedExternalBuilding;
    private bool basicChecksRunning;
    private bool inputChecksPassed;
    private bool currentResultSaved;
    private int inputRevision;
    /// <summary>
    /// Pending approval. SaveManagedOutputAsync takes the package hash and report hash from it so
    /// the export is tied to what was assessed.
    /// </summary>
    private AcceptedValidationDraft? acceptedDraft;
    private bool confirmingUnsavedWork;
    private bool closeAfterUnsavedDecision;
    private System.Windows.Threading.DispatcherTimer? validationReturnTimer;
    private string? returnSessionId;
    private string? returnSessionHash;
    private bool checkingValidationReturn;
    private bool receivingReturnWhileClosing;
    private bool desktopWorkInProgress;
    private bool libraryWorkInProgress;
    private bool sboxLaunchInProgress;
    /// <summary>
    /// Always included in ProtectedOutputSources, so output can never overlap the repository.
    /// </summary>
    private readonly string repositoryRoot;
    private BuildingAssetInspectionResult? lastInspection;
    private string? wizardBuildingId;
    /// <summary>
    /// Set only when the source is an extracted ZIP that this window now owns.
    /// </summary>
    private string? temporarySubmissionDirectory;

    private const string AssetGeneratorProduct = "Genesis Asset Generator";
    private const string FullWalkthroughInstructions =
        "1. Open the validation preview below.\n" +
        "2. Confirm the front and calibrate the doorway against the player.\n" +
        "3. Press Play to control the player. Walk around the house and into its walls: " +
        "the walls should block you, and the ground should support you.\n" +
        "4. Stop Play. Check the exterior, materials and ground contact. Interiors are not checked.\n" +
        "5. Select Accept Building only if these checks pass; otherwise select Reject Building. " +
        "Your results appear on the next page.";
    private const string AuthoredBuildingInstructions =
        "This house was walked through in the Asset Generator, so it does not need a second walkthrough.\n" +
        "1. Open the validation preview below.\n" +
        "2. s&box sets the front door and scales the house from its own door automatically.\n" +
        "3. Look at the house: materials, ground contact and the yellow city footprint.\n" +
        "4. Select Approve if it looks right; otherwise select Reject. Walking it again in Play is optional. " +
        "Your results appear on the next page.";
    private const string AddNewStyleOption = "Add new style…";

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint window);

    /// <summary>
    /// With no measurement the result is false. With a measurement and no warning it is true. With
    /// a warning it becomes true only after the acknowledgement checkbox is checked.
    /// </summary>
    private bool BudgetAllowsLaunch =>
        budgetMeasurement is not null && (!budgetNeedsReview || BudgetAcknowledgement.IsChecked == true);

    /// <summary>
    /// N0 adds group separators for the current culture, so 12345 triangles reads "12,345" under an
    /// English culture. An incomplete measurement shows only its UnknownReason.
    /// </summary>
    private static string GeometrySummary(BuildingGeometryMeasurement measurement) =>
        measurement.IsComplete
            ? $"Source geometry: {measurement.Triangles:N0} triangles (polygon triangulation), " +
                $"{measurement.Vertices:N0} control vertices across {measurement.Meshes:N0} mesh(es)."
            : "Source geometry could not be fully measured: " + measurement.UnknownReason;

    /// <summary>
    /// Clearing the measurement blocks launch until a new one is set. The null check covers calls
    /// made before the XAML-named elements exist.
    /// </summary>
    private void ResetBudgetReview()
    {
        budgetMeasurement = null;
        budgetNeedsReview = false;
        if (BudgetWarningPanel is null) return;
        BudgetWarningPanel.Visibility = Visibility.Collapsed;
        BudgetAcknowledgement.IsChecked = false;
        UpdateBudgetGate();
    }

    private void RefreshBudgetReview()
    {
        if (budgetMeasurement is null) return;
        // Selecting index 1 (the apartment or commercial profile) passes true. Changing the
        // profile can therefore turn a warning on or off.
        var warning = BuildingGeometryBudget.Warning(budgetMeasurement, BudgetProfile.SelectedIndex == 1);
        budgetNeedsReview = warning is not null;
        // The acknowledgement is cleared on every refresh, so a changed profile or measurement
        // needs a fresh confirmation.
        BudgetAcknowledgement.IsChecked = false;
        BudgetWarningPanel.Visibility = budgetNeedsReview ? Visibility.Visible : Visibility.Collapsed;
        BudgetSummary.Text = warning + "\n" + GeometrySummary(budgetMeasurement) +
            "\nHigh geometry can increase compilation time, memory use and neighborhood rendering cost. " +
            "Collision, texture resolution and material costs have not been measured. " +
            "This check does not modify or optimize the asset.";
        UpdateBudgetGate();
        // Deferred to Loaded priority so layout has already shown the panel before BringIntoView
        // scrolls to it.
        if (budgetNeedsReview) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (BudgetWarningPanel.IsVisible) BudgetWarningPanel.BringIntoView();
        });
    }

    /// <summary>
    /// Next needs only finished, passing input checks with no work running. Launch also needs
    /// BudgetAllowsLaunch. The null check covers calls made before the XAML-named buttons exist.
    /// </summary>
    private void UpdateBudgetGate()
    {
        if (NextValidationButton is null || LaunchValidationButton is null) return;
        bool inputReady = inputChecksPassed && !basicChecksRunning && !WorkflowBusy && !validatingSelection;
        NextValidationButton.IsEnabled = inputReady;
        LaunchValidationButton.IsEnabled = inputReady && BudgetAllowsLaunch;
    }

    /// <summary>
    /// A house selects index 0 and any other readable package selects index 1. An unreadable
    /// package leaves the selection as it is and asks the user to choose. Changing SelectedIndex
    /// raises BudgetProfile_Changed, which refreshes the review.
    /// </summary>
    private void SuggestBudgetProfile(string packagePath)
    {
        var house = PackageIsHouse(packagePath);
        if (house.HasValue) BudgetProfile.SelectedIndex = house.Value ? 0 : 1;
        BudgetProfileHint.Text = house.HasValue
            ? house.Value ? "Set from the building type: a house." : "Set from the building type: an apartment or commercial building."
            : "Choose the profile that matches this building.";
    }

    /// <summary>
    /// Returns null when ReadPackage gives no package. Otherwise it is true when the genre is
    /// "medieval-fantasy" or the compatible profiles contain "modern_residential_v1", compared
    /// ordinally.
    /// </summary>
    private static bool? PackageIsHouse(string packagePath)
    {
        var package = ReadPackage(packagePath);
        return package is null ? null :
            package.GenreId == "medieval-fantasy" ||
            package.CompatibleProfileIds.Contains("modern_residential_v1", StringComparer.Ordinal);
    }

    private void BudgetProfile_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before the warning panel is
        // assigned.
        if (BudgetWarningPanel is not null) RefreshBudgetReview();
    }

    private void BudgetAcknowledgement_Changed(object sender, RoutedEventArgs e) => UpdateBudgetGate();

    /// <summary>
    /// Entry point for a folder passed in from another tool. The folder is not owned, so it is
    /// never deleted here. Only the listed exception types are caught; any other exception reaches
    /// the caller.
    /// </summary>
    public void SelectHandedOverBuilding(string folder)
    {
        try
        {
            if (SelectBuildingSource(folder, ownsTemporaryDirectory: false))
                ApplicationStatusText.Text = "Opened with the building from the previous tool selected. File checks are running.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            ShowInputFailure("Could not open the handed-over building: " + ex.Message);
        }
    }

    private void NextImporter_Click(object sender, RoutedEventArgs e)
    {
        if (WorkflowBusy || savedOutput is null) return;
        try
        {
            // When TryOpen returns false, the status tells the user where to open the importer by
            // hand.
            ApplicationStatusText.Text = StudioToolHandoff.TryOpen("framework-importer", savedOutput)
                ? "Opening Framework Importer with this building selected…"
                : "Open Framework Importer from Genesis Studio. This building is listed there, ready to import.";
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ApplicationStatusText.Text = "Could not open Framework Importer: " + ex.Message;
        }
    }

    /// <summary>
    /// Inspect is enabled only when a string FBX entry is selected. Before the first inspection it
    /// uses the primary style; after that it uses the default Button style, found by type key.
    /// Stage stays disabled while there is no inspection.
    /// </summary>
    private void UpdateIntakeActions()
    {
        if (InspectAssetButton is null || DetectedFbxComboBox is null) return;
        InspectAssetButton.IsEnabled = DetectedFbxComboBox.SelectedItem is string;
        InspectAssetButton.Style = (Style)FindResource(lastInspection is null
            ? "PrimaryButtonStyle"
            : typeof(System.Windows.Controls.Button));
        if (lastInspection is null && StageAssetButton is not null)
            StageAssetButton.IsEnabled = false;
    }

    private async void OpenInputFolder_Click(object sender, RoutedEventArgs e)
    {
        if (WorkflowBusy || validatingSelection) return;
        var dialog = new OpenFolderDialog
        {
            Title = "Open building folder",
            Multiselect = false
        };
        // The dialog comes before the unsaved-work prompt, so cancelling the dialog never asks the
        // user about saving.
        if (dialog.ShowDialog(this) != true) return;
        if (!await ConfirmSaveBeforeLeavingAsync()) return;
        try { SelectBuildingSource(dialog.FolderName, ownsTemporaryDirectory: false); }
        catch (Exception ex) { ShowInputFailure("Could not open building: " + ex.Message); }
    }

    private async void OpenInputZip_Click(object sender, RoutedEventArgs e)
    {
        if (WorkflowBusy || validatingSelection) return;
        var dialog = new OpenFileDialog
        {
            Title = "Open building ZIP",
            Filter = "ZIP archives (*.zip)|*.zip",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        if (!await ConfirmSaveBeforeLeavingAsync()) return;

        string? extractedFolder = null;
        try
        {
            // The extracted copy is deleted in finally unless the folder was taken over.
            extractedFolder = ExtractBuildingZip(dialog.FileName);
            if (SelectBuildingSource(extractedFolder, ownsTemporaryDirectory: true))
            {
                inputSource = dialog.FileName;
                InputSummaryText.Text = dialog.FileName;
                // Clearing the variable hands the extracted folder to
                // temporarySubmissionDirectory, so finally does not delete it. If
                // SelectBuildingSource returned false or threw, the folder is removed.
                extractedFolder = null;
            }
        }
        catch (Exception ex) { ShowInputFailure("Could not open ZIP: " + ex.Message); }
        finally
        {
            if (extractedFolder is not null && Directory.Exists(extractedFolder))
                Directory.Delete(extractedFolder, recursive: true);
        }
    }

    private bool SelectBuildingSource(string selectedPath, bool ownsTemporaryDirectory)
    {
        // Returns false without changing anything while accepted work is unsaved. Ambiguous input
        // throws InvalidDataException.
        if (HasUnsavedAcceptedWork)
        {
            ApplicationStatusText.Text = "Save or leave the accepted building before opening another building.";
            return false;
        }
        InvalidateBasicChecks();
        ShowFlowPage(1);
        selectedPath = Path.GetFullPath(selectedPath);
        // ToArray runs the lazy link checks over the whole tree, so a link anywhere throws before
        // the form is reset.
        string[] files = BuildingInputFiles(selectedPath).ToArray();
        // The file name match is exact and case-sensitive.
        string[] packages = files.Where(path => Path.GetFileName(path) == "building-package.json").ToArray();
        if (packages.Length > 1)
            throw new InvalidDataException("This folder contains multiple buildings. Open one building folder at a time.");

        string? packageFolder = packages.Length == 1 ? Path.GetDirectoryName(packages[0]) : null;
        // FBX folders are compared case-insensitively, so two FBX files in one folder count once.
        // Without a package, FBX files in a\ and b\ are rejected. With a package, FBX folders are
        // not used.
        var fbxFolders = files.Where(path => path.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
            .Select(Path.GetDirectoryName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (packageFolder is null && fbxFolders.Length != 1)
            throw new InvalidDataException(fbxFolders.Length == 0
                ? "No building package or FBX was found."
                : "Open one building folder; FBX files were found in multiple folders.");

        openedSavedOutput = false;
        // A receipt that fails verification is ignored, and the folder is treated as ordinary
        // input.
        if (File.Exists(Path.Combine(selectedPath, SavedBuildingOutput.ReceiptName)))
        {
            try
            {
                SavedBuildingOutput.Verify(selectedPath);
                openedSavedOutput = true;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
            {
            }
        }

        // The old session and form are cleared before the new source fields are assigned below.
        returnSessionId = null;
        ResetLibraryWizardState(clearPackagePath: true);
        ClearForm_Click(this, new RoutedEventArgs());
        inputSource = selectedPath;
        savedOutput = openedSavedOutput ? selectedPath : null;
        DeleteSavedOutputButton.IsEnabled = savedOutput is not null;
        InputSummaryText.Text = selectedPath;
        ManagedSavedPanel.Visibility = Visibility.Collapsed;
        SavedBuildingOutputPanel.Visibility = Visibility.Collapsed;
        FbxInputDetails.Visibility = packageFolder is null ? Visibility.Visible : Visibility.Collapsed;

        if (packageFolder is not null)
        {
            LibraryPackagePathTextBox.Text = packageFolder;
            ImportDraftButton.IsEnabled = true;
            SetWizardStep(1);
        }
        else if (!TrySelectLegacyFbxSource(fbxFolders[0]!))
        {
            throw new InvalidDataException("The FBX folder could not be opened.");
        }

        // Recorded only for ZIP extractions, so user folders are never marked as temporary.
        if (ownsTemporaryDirectory) temporarySubmissionDirectory = selectedPath;
        // A saved output gets no external entry. A package is named after its folder, and an FBX
        // source uses the display name text box.
        selectedExternalBuilding = openedSavedOutput ? null
            : new StudioBuildingLibrary.Entry(packageFolder is null ? DisplayNameTextBox.Text : Path.GetFileName(selectedPath), selectedPath, DateTimeOffset.UtcNow);
        RefreshStudioBuildings();
        // Selects the library entry for this exact folder, compared case-insensitively, or nothing
        // if it is not listed.
        StagedBuildingsList.SelectedItem = StagedBuildingsList.Items.Cast<StudioBuildingLibrary.Entry>().FirstOrDefault(entry =>
            string.Equals(entry.Folder, selectedPath, StringComparison.OrdinalIgnoreCase));
        CheckInputButton.IsEnabled = true;
        // The check task is stored, not awaited, so the selected building shows while the checks
        // run.
        inputCheckTask = CheckSelectedInputAsync();
        ShowSelectedBuilding();
        return true;
    }

    /// <summary>Reject reparse points before the recursion follows them out of the folder.</summary>
    private static IEnumerable<string> BuildingInputFiles(string folder)
    {
        // The root is checked first, then every entry before any recursion into it. Because the
        // method is an iterator, these checks run only as the caller enumerates.
        SavedBuildingOutput.RejectLinks(folder);
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
        {
            SavedBuildingOutput.RejectLinks(entry);
            if (Directory.Exists(entry))
            {
                foreach (var file in BuildingInputFiles(entry)) yield return file;
            }
            else yield return entry;
        }
    }

    private async void ValidateSelectedBuilding_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the UpdateBudgetGate conditions, so a stale click still cannot launch.
        if (WorkflowBusy || validatingSelection || basicChecksRunning ||
            !inputChecksPassed || !BudgetAllowsLaunch) return;
        if (!await ConfirmSaveBeforeLeavingAsync()) return;
        ShowFlowPage(2);
        SaveBuildingOutputButton.IsEnabled = false;
        ApplicationStatusText.Text = "Preparing the building for validation…";
        validatingSelection = true;
        WorkflowControls.IsEnabled = false;
        try
        {
            // The FBX path runs inspect, stage and open in that order. Each stage's visible result
            // is checked before the next stage, and the method stops silently when one did not
            // succeed.
            if (MainTabControl.SelectedItem == LegacyFbxTab)
            {
                await InspectSourceAsync();
                if (lastInspection is null) return;
                SetLegacyStep(1);
                await StageAssetAsync();
                if (LegacyReviewPanel.Visibility != Visibility.Visible) return;
                // Selects the registry row whose Id matches the inspected LogicalId, or none.
                LibraryDataGrid.SelectedItem = buildingRegistry.FirstOrDefault(row => row.Id == lastInspection.LogicalId);
                await OpenLegacySboxAsync();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(LibraryPackagePathTextBox.Text))
                {
                    ApplicationStatusText.Text = "Open a building folder or ZIP first.";
                    return;
                }
                await ImportLibraryPackageAsync();
                // s&box opens only if the import left the wizard on step 2 with a building id.
                if (wizardBuildingId is not null && wizardCurrentStep == 2) await OpenManagedSboxAsync();
            }
        }
        catch (Exception ex)
        {
            ApplicationStatusText.Text = "Validation could not continue: " + ex.Message;
        }
        finally
        {
            // Runs on every exit path, early returns included, so the controls disabled above are
            // recomputed by UpdateWorkflowBusy.
            validatingSelection = false;
            UpdateWorkflowBusy();
        }
    }

    /// <summary>
    /// For a plain folder C:\in this gives C:\in and repositoryRoot. For an opened saved output it
    /// gives only repositoryRoot, so that output can be replaced or deleted. Null and blank paths
    /// are dropped.
    /// </summary>
    private string[] ProtectedOutputSources() =>
        new[] { openedSavedOutput ? null : inputSource, repositoryRoot }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToArray();

    private void CheckOutputDestination(string destination)
    {
        // Links are rejected before the overlap comparison is made.
        SavedBuildingOutput.RejectLinks(destination);
        // Output folders must never overlap the original input, a temporary
        // source copy, or the Validator project.
        if (ProtectedOutputSources().Any(source => SavedBuildingOutput.Overlaps(destination, source)))
            throw new InvalidDataException("Choose a separate output folder outside the source and Validator project.");
    }

    /// <summary>
    /// The button goes through SaveAcceptedWorkAsync rather than calling the export directly.
    /// </summary>
    private async void SaveManagedOutput_Click(object sender, RoutedEventArgs e) =>
        await SaveAcceptedWorkAsync();

    private async Task SaveManagedOutputAsync()
    {
        if (WorkflowBusy || validatingSelection || WizardLibraryRow() is not { } row) return;
        await RunDesktopWork("saving the validated building…", async () =>
        {
            string destination = StudioBuildingLibrary.NewSaveLocation(true);
            // The check uses the building's subfolder, named from id and version, e.g.
            // house-1.2.0, inside the new save location.
            CheckOutputDestination(Path.Combine(destination, $"{row.BuildingId}-{row.PackageVersion}"));
            // Save the exact assessed bytes, not whatever is still on disk.
            var pending = acceptedDraft;
            // Verifying the draft gives the assessed package hash. With no draft, both the package
            // hash and the report hash are passed as null.
            string? packageHash = pending is null ? null : VerifyAcceptedWork(pending).Session.ManagedPackage.PackageSha256;
            // An approval with no bound report is refused, so a package cannot be exported as
            // validated without its report.
            if (pending is not null && pending.ManagedReportSha256 is null)
                throw new InvalidDataException("This approval has no bound validation report. Complete its validation before saving.");
            // The export runs on a worker thread. A failed or empty result becomes an IOException
            // carrying the store's message.
            var result = await Task.Run(() => buildingLibraryStore.ExportValidated(row.BuildingId, destination, packageHash, pending?.ManagedReportSha256));
            if (!result.Succeeded || result.Value is null) throw new IOException(result.Message);
            SetSavedOutput(result.Value);
            ManagedSavedPath.Text = result.Value;
            ManagedSavedPanel.Visibility = Visibility.Visible;
            LibraryOperationStatusText.Text = "Saved to " + result.Value;
        });
    }

    /// <summary>
    /// Registers the folder and records it as the current output. Delete is enabled only when a
    /// receipt exists there. Accepted work is forgotten and the window moves to result page 3.
    /// </summary>
    private void SetSavedOutput(string folder)
    {
        StudioBuildingLibrary.Register(folder, true, null);
        savedOutput = Path.GetFullPath(folder);
        DeleteSavedOutputButton.IsEnabled = File.Exists(Path.Combine(savedOutput, SavedBuildingOutput.ReceiptName));
        ApplicationStatusText.Text = "Saved — " + savedOutput;
        SavedBuildingOutputPath.Text = savedOutput;
        SavedBuildingOutputPanel.Visibility = Visibility.Visible;
        currentResultSaved = true;
        ForgetSavedAcceptedWork();
        RefreshStudioBuildings();
        SaveBuildingOutputButton.IsEnabled = false;
        ReturnedResultTitle.Text = "Saved to Library";
        ShowFlowPage(3);
    }

    private void DeleteSavedOutput_Click(object sender, RoutedEventArgs e)
    {
        if (WorkflowBusy || validatingSelection || savedOutput is null) return;
        string deletedFolder = savedOutput;
        // The default answer is No, so pressing Enter keeps the folder.
        var answer = MessageBox.Show(this,
            "Delete this saved output folder and its contents?\n\n" + deletedFolder +
            "\n\nYour original source will be kept.",
            "Delete saved output",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        try
        {
            // The protected sources are passed along so deletion cannot reach the input or the
            // repository.
            SavedBuildingOutput.Delete(deletedFolder, ProtectedOutputSources());
            savedOutput = null;
            DeleteSavedOutputButton.IsEnabled = false;
            ManagedSavedPanel.Visibility = Visibility.Collapsed;
            LegacySavedPath.Clear();
            LegacyResultText.Text = "The saved output was deleted. The original source was kept.";
            // When the deleted folder was also the opened input, the form and input are cleared,
            // because nothing is left to work on.
            if (openedSavedOutput)
            {
                ClearForm_Click(this, new RoutedEventArgs());
                ResetLibraryWizardState(clearPackagePath: true);
                inputSource = null;
                openedSavedOutput = false;
                InputSummaryText.Text = "Choose a building folder or ZIP.";
            }
            SavedBuildingOutputPanel.Visibility = Visibility.Collapsed;
            // After the branch above, inputSource is null, so the condition still holds once
            // openedSavedOutput has been reset.
            if (openedSavedOutput || inputSource is null) StartAnotherBuilding_Click(this, new RoutedEventArgs());
            ApplicationStatusText.Text = "Deleted saved output: " + deletedFolder + ". Original source preserved.";
            RefreshStudioBuildings();
        }
        catch (Exception ex)
        {
            ApplicationStatusText.Text = "Output was not deleted: " + ex.Message;
        }
    }

    private void OpenSavedOutput_Click(object sender, RoutedEventArgs e)
    {
        if (savedOutput is null || !Directory.Exists(savedOutput)) return;
        try
        {
            // UseShellExecute lets Windows open the folder with its default handler. Failures are
            // shown in the status instead of being thrown.
            Process.Start(new ProcessStartInfo(savedOutput) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ApplicationStatusText.Text = "Could not open output: " + ex.Message;
        }
    }
}
