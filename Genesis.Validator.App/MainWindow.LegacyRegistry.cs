/*
 * Drives the legacy registry side of the validator window: it finds the repository root by walking
 * up from the application folder, then reads candidate manifests and a building catalog under the
 * prototype's Assets folder and turns them into registry rows, button states and status texts.
 * RefreshStatus is the hub: it resets the status texts, resolves the single candidate manifest
 * that matches the last inspection, and enables the s&box launch button only when that manifest's
 * status, preparation state, id and source hash all agree. It then rebuilds the registry and
 * restores the selection. The small JSON readers reopen and parse the file on every call and turn
 * read or parse failures into null. Finishing validation saves a candidate to the Studio library
 * only when its legacy state is Approved or Finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Genesis.Studio.Core;
using Genesis.Validator.Core;
using Genesis.Validator.Core.BuildingLibrary;

namespace Genesis.Validator.App;

public partial class MainWindow
{
    private void RefreshStatus()
    {
        // Captured before the registry is cleared, because the rows are rebuilt as new objects and
        // the selection can only be restored by id.
        var selectedCandidateId = (LibraryDataGrid.SelectedItem as BuildingRegistryRow)?.Id;
        CalibrationStatusText.Text = "Waiting for explicit-session review.";
        ReviewStatusText.Text = "Waiting for explicit-session review.";
        ValidatorWorkflowStatusText.Text = "Waiting for explicit-session review.";
        // Cleared before the repository check, so with no repository the grid is left empty.
        buildingRegistry.Clear();
        if (repositoryRoot is null)
        {
            CandidateNameText.Text = "Repository unavailable";
            LibrarySummaryText.Text = "Building registry unavailable.";
            ApplicationStatusText.Text = "GenesisValidator.sln was not found above the application directory.";
            return;
        }

        var assetsPath = Path.Combine(repositoryRoot, "prototypes", "InteractiveHouse01", "Assets");
        // With no inspection there is nothing to match against, so the launch button falls into
        // the blocked branch.
        string? candidateManifestPath = lastInspection is null
            ? null
            : ResolveInspectedCandidateManifest(assetsPath, lastInspection);
        if (candidateManifestPath is null)
        {
            CandidateNameText.Text = "No active candidate";
            LegacyOpenSboxValidationButton.IsEnabled = false;
            LegacyOpenSboxValidationButton.Content = LegacyLaunchBlockedText();
        }
        else
        {
            CandidateNameText.Text = ReadString(candidateManifestPath, "displayName") ?? "Invalid active candidate";
            var sessionCandidateId = ReadString(candidateManifestPath, "id");
            // Recorded evidence replaces the three waiting texts only when a session record exists
            // for this candidate id; otherwise they keep the reset text.
            if (sessionCandidateId is not null && TryReadSessionEvidence(assetsPath, "legacy-candidate", sessionCandidateId, out var evidence, out _))
            {
                CalibrationStatusText.Text = evidence.UniformScale is { } scale ? $"Recorded scale · {scale:0.####}×" : "Waiting for explicit-session review.";
                ReviewStatusText.Text = evidence.Decision;
                ValidatorWorkflowStatusText.Text = evidence.Decision + " · session " + evidence.SessionId;
            }
            var status = ReadString(candidateManifestPath, "status");
            var preparation = ReadNestedString(candidateManifestPath, "sboxPreparation", "status");
            var modelResource = ReadString(candidateManifestPath, "modelResource");
            // Example: status "Staged" with preparation "Pending" is launchable, while preparation
            // "Prepared" also needs a modelResource value. Any other status, or a missing manifest
            // field, leaves the button disabled.
            var ready = (status == "Staged" || status == "Prepared")
                && (preparation == "Pending" || (preparation == "Prepared" && modelResource != null));
            var matchesInspection = LegacyInspectionMatchesCandidate(candidateManifestPath, lastInspection);
            // The button also stays disabled while an s&box launch is already in progress.
            LegacyOpenSboxValidationButton.IsEnabled = !sboxLaunchInProgress && ready && matchesInspection;
            LegacyOpenSboxValidationButton.Content = matchesInspection
                ? "Open in s&box for Visual Validation"
                : LegacyLaunchBlockedText();
        }
        LoadBuildingRegistry(assetsPath);
        // Selection fallback order: the previously selected id, then the row for the inspected
        // logical id, then the only row if there is exactly one; otherwise nothing is selected.
        LibraryDataGrid.SelectedItem = buildingRegistry.FirstOrDefault(row => row.Id == selectedCandidateId)
            ?? buildingRegistry.FirstOrDefault(row => row.Id == lastInspection?.LogicalId)
            ?? (buildingRegistry.Count == 1 ? buildingRegistry[0] : null);
        LibrarySummaryText.Text = buildingRegistry.Count == 0
            ? "No managed building candidates."
            : $"{buildingRegistry.Count} managed building{(buildingRegistry.Count == 1 ? string.Empty : "s")} across all styles. Active buildings are available to Genesis Studio.";
        // When session evidence was found, the application status repeats the workflow text;
        // otherwise it shows a ready summary with the repository folder name and row count.
        ApplicationStatusText.Text = ValidatorWorkflowStatusText.Text != null && ValidatorWorkflowStatusText.Text != "Waiting for explicit-session review."
            ? ValidatorWorkflowStatusText.Text
            : $"Ready · {Path.GetFileName(repositoryRoot)} · building registry {buildingRegistry.Count} item(s).";
    }
    private void InvalidateInspection()
    {
        // Clearing lastInspection means later refreshes cannot resolve a candidate manifest, so
        // the launch button stays blocked until a new inspection is made.
        InvalidateBasicChecks();
        lastInspection = null;
        UpdateIntakeActions();
        if (StageAssetButton is not null) StageAssetButton.IsEnabled = false;
        // These null checks let the method run even when the buttons are still null.
        if (LegacyOpenSboxValidationButton is not null)
        {
            LegacyOpenSboxValidationButton.IsEnabled = false;
            LegacyOpenSboxValidationButton.Content = LegacyLaunchBlockedText();
        }
    }
    private static bool LegacyInspectionMatchesCandidate(string candidateManifestPath, BuildingAssetInspectionResult? inspection)
    {
        if (!File.Exists(candidateManifestPath)) return false;
        var id = ReadString(candidateManifestPath, "id");
        var sourceHash = ReadString(candidateManifestPath, "sourceSha256");
        // Both id and sourceSha256 must match exactly, using case-sensitive ordinal comparison. A
        // re-exported FBX with the same id but a new hash therefore does not match.
        return string.Equals(id, inspection?.LogicalId, StringComparison.Ordinal)
            && string.Equals(sourceHash, inspection?.SourceSha256, StringComparison.Ordinal);
    }
    private string LegacyLaunchBlockedText() =>
        lastInspection is null ? "Inspect and Stage This FBX First" : "Stage " + lastInspection.DisplayName + " for Validation First";
    private static string? ResolveInspectedCandidateManifest(string assetsPath, BuildingAssetInspectionResult inspection)
    {
        try
        {
            var candidatesPath = Path.Combine(assetsPath, "gv", "candidates");
            if (!Directory.Exists(candidatesPath)) return null;
            // Take(2) stops the scan once a second match shows ambiguity. Zero or several matches
            // return null, just as I/O or JSON errors do.
            var matches = Directory.EnumerateDirectories(candidatesPath)
                .Select(directory => Path.Combine(directory, "candidate.json"))
                .Where(path => LegacyInspectionMatchesCandidate(path, inspection))
                .Take(2)
                .ToArray();
            return matches.Length == 1 ? matches[0] : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }
    private void LoadKnownStyles()
    {
        // Modern and Apocalypse are always offered. Registry styles are added in display form, and
        // the case-insensitive set merges "modern" with "Modern".
        var styles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Modern", "Apocalypse" };
        foreach (var row in buildingRegistry)
        {
            if (!string.IsNullOrWhiteSpace(row.StyleId)) styles.Add(ToDisplayWords(row.StyleId));
        }
        knownStyles.Clear();
        foreach (var style in styles.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
        {
            knownStyles.Add(style);
        }
        // The add-new-style entry is appended after sorting, so it always comes last.
        knownStyles.Add(AddNewStyleOption);
        // Modern is preferred. The index-0 fallback only runs when no Modern entry was selected
        // and at least one real style precedes the add-new entry.
        StyleComboBox.SelectedItem = knownStyles.FirstOrDefault(value => string.Equals(value, "Modern", StringComparison.OrdinalIgnoreCase));
        if (StyleComboBox.SelectedIndex < 0 && knownStyles.Count > 1) StyleComboBox.SelectedIndex = 0;
    }
    private void UpdateGeneratedId()
    {
        if (LogicalIdTextBox is null || DisplayNameTextBox is null || StyleComboBox is null || NewStyleTextBox is null) return;
        var style = CurrentStyleId();
        var name = Slug(DisplayNameTextBox.Text);
        // Example: style "Modern" slugs to "modern", and the name "Modern Corner Shop" slugs to
        // "modern-corner-shop". The duplicated "modern-" prefix is stripped, which gives
        // "modern.corner-shop". If either part is empty, an em dash is shown instead.
        if (style.Length > 0 && name.StartsWith(style + "-", StringComparison.Ordinal)) name = name[(style.Length + 1)..];
        LogicalIdTextBox.Text = style.Length == 0 || name.Length == 0 ? "—" : style + "." + name;
    }
    private string CurrentStyleId()
    {
        var selected = StyleComboBox.SelectedItem as string;
        // When the add-new option is selected, the style id comes from the free-text box instead
        // of the combo item.
        return string.Equals(selected, AddNewStyleOption, StringComparison.Ordinal) ? Slug(NewStyleTextBox.Text) : Slug(selected ?? string.Empty);
    }
    private static string Slug(string value)
    {
        var result = new StringBuilder();
        var separator = false;
        // Lowercases the text and collapses each run of non-alphanumeric characters into a single
        // hyphen. Example: "  Old  Town_Hall! " becomes "old-town-hall". Leading separators are
        // skipped because the result is still empty, and a trailing "!" sets the flag but nothing
        // follows it, so no hyphen is added.
        foreach (var character in value.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character))
            {
                if (separator && result.Length > 0) result.Append('-');
                result.Append(character);
                separator = false;
            }
            else separator = result.Length > 0;
        }
        return result.ToString();
    }
    private static string ToDisplayWords(string value)
    {
        // Example: "corner_shop-v2" becomes "Corner Shop V2"; ToTitleCase leaves words that are
        // already all uppercase unchanged.
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Replace('-', ' ').Replace('_', ' '));
    }
    private async void FinishLegacyValidation_Click(object sender, RoutedEventArgs e)
    {
        await FinishLegacyValidationAsync();
    }
    private async Task FinishLegacyValidationAsync()
    {
        if (WorkflowBusy) return;
        // Uses the same fallback chain as RefreshStatus, starting from the current grid selection.
        var row = LibraryDataGrid.SelectedItem as BuildingRegistryRow
            ?? buildingRegistry.FirstOrDefault(item => item.Id == lastInspection?.LogicalId)
            ?? (buildingRegistry.Count == 1 ? buildingRegistry[0] : null);
        if (repositoryRoot is null || row is null)
        {
            ShowError("Select a building in the legacy registry first.");
            return;
        }

        // Writes the chosen row back to the grid so that the selection shows which building is
        // being finished.
        LibraryDataGrid.SelectedItem = row;
        var candidateId = row.Id;
        var assetsPath = Path.Combine(repositoryRoot, "prototypes", "InteractiveHouse01", "Assets");
        var completion = new LegacyValidationCompletion(assetsPath);
        var legacyState = completion.Read(candidateId);
        // Only Approved or Finished candidates go on to be saved. Any other state shows the
        // message returned by the completion reader.
        if (legacyState.Status is not ("Approved" or "Finished"))
        {
            ShowError("Could not finish validation: " + legacyState.Message);
            return;
        }

        try
        {
            // Save failures are caught and shown below, so the async void click handler does not
            // surface them.
            await SaveLegacyFolder(completion, candidateId, StudioBuildingLibrary.NewSaveLocation(launchAfterSave: true));
        }
        catch (Exception saveException)
        {
            ShowError("Could not save to the Studio library: " + saveException.Message);
        }
    }
    private void LoadBuildingRegistry(string assetsPath)
    {
        // Ids are compared case-insensitively, so catalog and candidate entries that differ only
        // in letter case collapse into one row.
        var rows = new Dictionary<string, BuildingRegistryRow>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var catalogPath = Path.Combine(assetsPath, "gv", "library", "buildings.catalog.json");
            var buildings = File.Exists(catalogPath) ? JsonNode.Parse(File.ReadAllText(catalogPath))?["buildings"]?.AsArray() : null;
            if (buildings is not null)
            {
                foreach (var building in buildings)
                {
                    if (building is null) continue;
                    var id = building["id"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    // Catalog entries are listed as Active; a later candidate with the same id may
                    // replace this row.
                    rows[id] = new BuildingRegistryRow(
                        id,
                        building["displayName"]?.GetValue<string>() ?? "Unnamed",
                        building["styleId"]?.GetValue<string>() ?? "—",
                        building["accessMode"]?.GetValue<string>() ?? "—",
                        "Active");
                }
            }

            var candidatesPath = Path.Combine(assetsPath, "gv", "candidates");
            if (Directory.Exists(candidatesPath))
            {
                // Candidate folders are visited in case-insensitive name order.
                foreach (var candidatePath in Directory.EnumerateDirectories(candidatesPath).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    var manifest = Path.Combine(candidatePath, "candidate.json");
                    if (!File.Exists(manifest)) continue;
                    var candidate = JsonNode.Parse(File.ReadAllText(manifest));
                    var id = candidate?["id"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    var legacyState = new LegacyValidationCompletion(assetsPath).Read(id);
                    // A candidate missing from the catalog is always added. One already in the
                    // catalog replaces the Active row only when its legacy state carries a
                    // session.
                    if (!rows.ContainsKey(id) || legacyState.Session is not null)
                    {
                        rows[id] = new BuildingRegistryRow(
                            id,
                            candidate?["displayName"]?.GetValue<string>() ?? "Unnamed",
                            candidate?["styleId"]?.GetValue<string>() ?? "—",
                            candidate?["accessMode"]?.GetValue<string>() ?? "—",
                            legacyState.Status);
                    }
                }
            }

            // Rows are copied into the bound collection only after every source has been read. A
            // read or parse error therefore leaves the registry empty and reports the error in the
            // status bar.
            foreach (var row in rows.Values.OrderBy(row => StatusOrder(row.Status)).ThenBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase)) buildingRegistry.Add(row);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ApplicationStatusText.Text = "Building registry could not be read: " + ex.Message;
        }
    }
    /// <summary>
    /// Sorting rank: pending work first and declined entries near the end. Unknown statuses sort
    /// after every known one.
    /// </summary>
    private static int StatusOrder(string status) => status switch
    {
        "Pending" => 0,
        "Approved" => 1,
        "Finished" => 2,
        "Active" => 3,
        "Declined" => 4,
        _ => 5,
    };
    private void ShowError(string message)
    {
        // The status bar gets a single-line copy, while the dialog shows the full message.
        ApplicationStatusText.Text = message.Replace(Environment.NewLine, " ");
        MessageBox.Show(this, message, "Genesis Validator V2", MessageBoxButton.OK, MessageBoxImage.Error);
    }
    private static string? ReadString(string path, string property)
    {
        // Each call parses the whole file again, and RefreshStatus reads the same manifest several
        // times. A missing file, an I/O error or invalid JSON gives null.
        if (!File.Exists(path)) return null;
        try
        {
            return JsonNode.Parse(File.ReadAllText(path))?[property]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    private static double? ReadNumber(string path, string property)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonNode.Parse(File.ReadAllText(path))?[property]?.GetValue<double>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    private static string? ReadNestedString(string path, string parent, string property)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonNode.Parse(File.ReadAllText(path))?[parent]?[property]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    /// <summary>
    /// Keeps the first 12 characters and adds an ellipsis; shorter values are returned unchanged.
    /// </summary>
    private static string ShortHash(string value) => value.Length < 12 ? value : value[..12] + "…";
    private static string? FindRepositoryRoot()
    {
        // Walks from the application's base directory up to the filesystem root. The first
        // ancestor that contains the solution file wins, and null means none was found.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "GenesisValidator.sln"))) return directory.FullName;
        }
        return null;
    }
    private void LeaveUnapproved_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while another workflow step is running.
        if (WorkflowBusy) return;
        ResetLibraryWizardState(true, true);
    }

    private void RefreshBuildingLibrary(string? selectBuildingId = null)
    {
        var result = buildingLibraryStore.EnsureInitialized();
        // The inventory is cleared before the result is checked, so a failed initialization leaves
        // it empty and shows the store's message.
        buildingLibraryInventory.Clear();
        if (!result.Succeeded || result.Value is null)
        {
            LibraryOperationStatusText.Text = result.Message;
            UpdateLibraryActionState();
            return;
        }

        var inventory = BuildingLibraryInventoryPresenter.Create(result.Value, buildingLibraryStore.Policy);
        foreach (var row in inventory.Buildings) buildingLibraryInventory.Add(row);
        UpdateLibraryActionState();
    }
    private void UpdateLibraryActionState()
    {
        // The import button only requires non-whitespace text in the package path box; whether the
        // file exists is not checked here.
        ImportDraftButton.IsEnabled = !string.IsNullOrWhiteSpace(LibraryPackagePathTextBox.Text);
    }
}
