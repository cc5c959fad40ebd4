/*
 * Builds the window's tool pages inside the shared `page` panel: draft comparison, screen-region
 * and screenshot-folder text recognition, action extraction, clipboard history, text cleaning, the
 * launcher, the module list, and settings with update checks. Each page adds inputs and buttons
 * whose handlers mostly run through `Protect` and report through `Status`. Several fields outlive
 * a single page: `textComparison` keeps the last comparison for export, and the update fields keep
 * catalog and public-release results so a redrawn Settings page shows them again. The internal
 * smoke methods drive these pages by raising Click events on buttons they find by caption or
 * automation name, then check fields, saved settings and exported files.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using Microsoft.Win32;
using Toolbox.Core;

namespace Cynofen.Toolbox;

public sealed partial class MainWindow : Window
{
    private const string SampleOriginal = "Checklist\nReview requests within two business days.\nReply by name.\nEmail the weekly status reminder.\nClose tickets.";
    private const string SampleRevised = "Checklist\nReview requests within one business day.\nReply by name.\nClose tickets.\nAdd a support link to the download page.";

    private void ShowTextCompare()
    {
        var original = Input("Original draft", multiline: true);
        var revised = Input("Revised draft", multiline: true);
        var output = new StackPanel();
        var actions = ButtonRow(page);
        AddButton(actions, "Load sample", () => (original.Text, revised.Text) = (SampleOriginal, SampleRevised));
        AddButton(actions, "Compare drafts", () => Protect(() =>
        {
            // The result is also kept in `textComparison`, which is what Export writes. Pressing
            // Export before any comparison throws in `ExportComparison`.
            var comparison = textComparison = TextComparison.Compare(original.Text, revised.Text);
            output.Children.Clear();
            // Groups are always listed Changed, Removed, Added. Each changed pair becomes two
            // lines, Before (flagged original) and then After, so the highlighted words of a pair
            // come out in that order.
            foreach (var (heading, lines) in new (string, (TextLine Line, bool Original)[])[]
            {
                ("Changed", [.. comparison.Changed.SelectMany(pair => new[] { (pair.Before, true), (pair.After, false) })]),
                ("Removed", [.. comparison.Removed.Select(line => (line, true))]),
                ("Added", [.. comparison.Added.Select(line => (line, false))]),
            })
            {
                // A group with no lines adds no heading, so an unchanged pair of drafts renders
                // nothing under the buttons.
                if (lines.Length == 0) continue;
                var group = new StackPanel();
                output.Children.Add(group);
                AddCopy(group, heading, true);
                foreach (var (line, before) in lines) AddDraftLine(group, line.Text, line.Number, line.Spans, before);
            }
            Status(comparison.Summary);
        }));
        AddButton(actions, "Export comparison…", () => Protect(() =>
        {
            var dialog = new SaveFileDialog { FileName = "comparison.txt", Filter = "Text|*.txt" };
            if (dialog.ShowDialog(this) is true) { ExportComparison(dialog.FileName); Status("Comparison exported."); }
        }));
        page.Children.Add(output);
    }

    /// <summary>
    /// Renders one draft line as a label with runs. With `spans` null the whole text is one plain
    /// run. Otherwise each span is its own run, and changed spans get a red-toned background for
    /// the original or a green-toned one for the revision, plus semi-bold weight.
    /// </summary>
    private static void AddDraftLine(Panel group, string text, int line, TextSpan[]? spans, bool original)
    {
        var prefix = original ? "Original" : "Revised";
        var label = AddCopy(group, "", false);
        label.Inlines.Add(new Run($"{prefix} · Line {line} · "));
        if (spans is null) { label.Inlines.Add(new Run(text)); return; }
        var brush = ColorBrush(original ? "#633745" : "#255947");
        foreach (var span in spans)
        {
            var run = new Run(span.Text);
            if (span.Changed) { run.Background = brush; run.FontWeight = FontWeights.SemiBold; }
            label.Inlines.Add(run);
        }
        // Builds the screen-reader name from the changed spans, trimmed, with empty results
        // dropped. If no span is changed, or every changed span is only whitespace, the name ends
        // with "Changed spacing or punctuation." instead of listing words.
        var changed = string.Join(", ", spans.Where(span => span.Changed)
            .Select(span => span.Text.Trim()).Where(word => word.Length > 0));
        AutomationProperties.SetName(label, prefix + ", line " + line + ". " + text +
            (changed.Length == 0 ? " Changed spacing or punctuation." : " Changed: " + changed + "."));
    }

    private void ExportComparison(string filename)
    {
        File.WriteAllText(filename, (textComparison ?? throw new InvalidOperationException("Compare both drafts first.")).Report());
    }

    /// <summary>
    /// Smoke entry point. It installs the text-compare package with every capability its manifest
    /// lists, opens the tool, and clicks Load sample and Compare drafts through the local `Press`
    /// helper. It then checks the summary, the group order, the highlighted words and the exported
    /// report, throwing on the first mismatch.
    /// </summary>
    internal void OpenTextCompareSmoke(string reportPath)
    {
        var package = packages["text-compare"];
        var manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        OpenTool("text-compare");
        Press("Load sample");
        Press("Compare drafts");
        // The comparison output is the last StackPanel on the page, because `ShowTextCompare` adds
        // it after the button row.
        var output = page.Children.OfType<StackPanel>().Last();
        if (textComparison?.Summary != "1 added · 1 removed · 1 changed" ||
            !output.Children.OfType<StackPanel>().Select(group => group.Children.OfType<TextBlock>().First().Text)
                .SequenceEqual(["Changed", "Removed", "Added"]))
            throw new InvalidDataException("Text Compare did not display the three expected changes.");
        // Only the first group (Changed) is inspected. Its Before line highlights "two" and "days"
        // and its After line highlights "one" and "day", which gives the expected order two, days,
        // one, day.
        var highlighted = output.Children.OfType<StackPanel>().First().Children.OfType<TextBlock>()
            .SelectMany(line => line.Inlines.OfType<Run>()).Where(run => run.Background is not null).Select(run => run.Text).ToArray();
        if (!highlighted.SequenceEqual(["two", "days", "one", "day"]))
            throw new InvalidDataException("Text Compare did not highlight the four expected words.");
        ExportComparison(reportPath);
        var report = File.ReadAllText(reportPath);
        if (!report.Contains("Before 2: Review requests within two business days.") ||
            !report.Contains("After 2: Review requests within one business day.") ||
            !report.Contains("Before 4: Email the weekly status reminder.") ||
            !report.Contains("After 5: Add a support link to the download page."))
            throw new InvalidDataException("The Text Compare export lost an exact source line.");
        // Finds the button whose Content equals the caption among every StackPanel's buttons.
        // `Single` throws if no button or more than one button matches.
        void Press(string name) => page.Children.OfType<StackPanel>()
            .SelectMany(row => row.Children.OfType<Button>())
            .Single(button => Equals(button.Content, name)).RaiseEvent(
                new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    /// <summary>
    /// Runs after the compare smoke. It uninstalls the module and requires that `Installed` then
    /// returns null for it.
    /// </summary>
    internal void FinishTextCompareSmoke()
    {
        modules.Uninstall("text-compare");
        if (modules.Installed("text-compare") is not null) throw new InvalidOperationException("Text Compare did not uninstall independently.");
    }

    private void ShowRegionOcr()
    {
        var result = Input("Recognized text", multiline: true);
        var actions = ButtonRow(page);
        AddButton(actions, "Select screen region", async () =>
        {
            await Protect(async () =>
            {
                // A new recognition service is created for each selection and disposed when the
                // handler's scope ends.
                using var service = new OcrService();
                result.Text = await service.RecognizeRegion(); Status("Region recognized. Review before copying or sending it anywhere.");
            });
        });
        AddButton(actions, "Copy text", () => CopyText(result.Text));
        // The send buttons are added only for modules installed when the page is built. Installing
        // one later has no effect until the page is opened again.
        if (IsInstalled("notes-to-actions")) AddButton(actions, "Send to Notes to Actions", () => ShowActions(result.Text));
        if (IsInstalled("text-cleaner")) AddButton(actions, "Send to Text Cleaner", () => ShowTextCleaner(result.Text));
    }

    private void ShowScreenshotFinder()
    {
        // The folder field starts from the saved setting. A successful search overwrites that
        // setting with the full path of the folder it searched.
        var folder = Input("Screenshot folder", ReadSetting<string>("screenshot-folder"));
        AddButton(page, "Choose folder…", () => PickFolder(folder));
        var query = Input("Remembered words or filename");
        var results = new StackPanel();
        // `searchedFor` and `displayed` are shared by the search and ranking handlers. Ranking
        // refuses to run unless `displayed` is non-empty and the query text still equals what was
        // searched.
        var searchedFor = "";
        var displayed = new List<(string Path, string Text, int Score)>();
        AddButton(page, "Search screenshots", async () =>
        {
            await Protect(async () =>
            {
                var root = Path.GetFullPath(folder.Text.Trim());
                if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Choose an existing screenshot folder.");
                await SaveSettingAsync("screenshot-folder", root);
                results.Children.Clear(); displayed.Clear(); Status("Indexing screenshots…");
                using var ocr = new OcrService();
                // Only the 100 most recently written image files directly in the folder are
                // recognized. Subfolders are not searched.
                var files = Directory.EnumerateFiles(root, "*.*").Where(IsImage).OrderByDescending(File.GetLastWriteTimeUtc).Take(100);
                foreach (var file in files)
                {
                    var text = await ocr.RecognizeFile(file);
                    var score = ScreenshotIndex.Score(query.Text, text, file);
                    // A file whose score is zero or below is skipped, so the numbering (#1, #2, …)
                    // counts only matches.
                    if (score <= 0) continue;
                    displayed.Add((file, text, score));
                    var row = ButtonRow(results);
                    AddCopy(row, $"#{displayed.Count}. {Path.GetFileName(file)} · score {score}", false);
                    AddButton(row, "Open", () => OpenPath(file));
                    AddButton(row, "Copy text", () => CopyText(text));
                }
                searchedFor = query.Text;
                Status(displayed.Count == 0 ? "No screenshot matched." : displayed.Count + " matching screenshots.");
            });
        });
        if (ModelConfigured())
            AddButton(page, "Rank these matches with AI…", async () =>
            {
                await Protect(async () =>
                {
                    if (displayed.Count == 0 || searchedFor != query.Text)
                        throw new InvalidOperationException("Search for screenshot matches before AI ranking.");
                    var result = await new ModelRanking(ModelSettings(), Network()).Rank(searchedFor, displayed);
                    // `Order` holds 1-based positions into `displayed`; for example an order of
                    // 3,1,2 puts the third match first. The count check that follows rejects an
                    // order that is shorter or longer than the list on screen.
                    var ranked = result.Order.Select(index => displayed[index - 1]).ToArray();
                    if (ranked.Length != displayed.Count) throw new InvalidOperationException("AI ranking didn’t return the displayed results safely.");
                    results.Children.Clear(); displayed.Clear();
                    for (var index = 0; index < ranked.Length; index++)
                    {
                        var (file, text, score) = ranked[index];
                        // Reasons are looked up by the new 1-based rank (index + 1), not by the
                        // match's old position. A missing reason leaves the row text without a
                        // reason suffix.
                        var reason = result.Reasons.GetValueOrDefault(index + 1);
                        displayed.Add((file, text, score));
                        var row = ButtonRow(results);
                        AddCopy(row, $"#{index + 1}. {Path.GetFileName(file)} · score {score}{(reason is null ? "" : " · " + reason)}", false);
                        AddButton(row, "Open", () => OpenPath(file));
                        AddButton(row, "Copy text", () => CopyText(text));
                    }
                    Status("Ranked the displayed matches locally. Nothing was uploaded.");
                });
            });
        page.Children.Add(results);
    }

    /// <summary>
    /// The extension is lowercased first, so ".PNG" and ".png" both count as images.
    /// </summary>
    private static bool IsImage(string file) => Path.GetExtension(file).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff" or ".gif";

    private void ShowActions(string? seed)
    {
        var source = Input("Notes", seed, multiline: true);
        AddCopy(page, "The local mode reads lines marked TODO, Action, or [ ]. Use owner=Name and due=YYYY-MM-DD for explicit metadata.");
        var rows = new StackPanel();
        // Each entry ties a row's editors to the source quote of its action. Export reads the
        // editors' current values, so changes the user makes to the fields are what get written.
        var items = new List<(CheckBox Accept, TextBox Owner, TextBox Due, TextBox Task, string Quote)>();
        AddButton(page, "Extract actions locally", () =>
        {
            Protect(() =>
            {
                rows.Children.Clear(); items.Clear();
                foreach (var action in ActionExtractor.Extract(source.Text))
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    // Rows start out accepted. The 1-based number in each automation name is the
                    // row's position, taken from `items.Count` before the row is added.
                    var accept = new CheckBox { IsChecked = true, Margin = new Thickness(0, 8, 8, 0) };
                    AutomationProperties.SetName(accept, "Accept action " + (items.Count + 1));
                    var task = new TextBox { Text = action.Task, MinWidth = 320 };
                    AutomationProperties.SetName(task, "Edited action " + (items.Count + 1));
                    var owner = new TextBox { Text = action.Owner ?? "", MinWidth = 100 };
                    AutomationProperties.SetName(owner, "Owner for action " + (items.Count + 1));
                    var due = new TextBox { Text = action.Due ?? "", MinWidth = 110 };
                    AutomationProperties.SetName(due, "Due date for action " + (items.Count + 1));
                    row.Children.Add(accept); row.Children.Add(task); row.Children.Add(owner); row.Children.Add(due);
                    rows.Children.Add(row);
                    items.Add((accept, owner, due, task, action.SourceQuote));
                }
                Status(items.Count + " action" + (items.Count == 1 ? "" : "s") + " found locally. Review before exporting.");
            });
        });
        if (ModelConfigured()) AddButton(page, "Extract with AI…", async () =>
        {
            await Protect(async () => { var result = await new ModelActions(ModelSettings(), Network()).Extract(source.Text);
                rows.Children.Clear(); items.Clear();
                foreach (var action in result.Actions)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    var accept = new CheckBox { IsChecked = true, Margin = new Thickness(0, 8, 8, 0) };
                    AutomationProperties.SetName(accept, "Accept action " + (items.Count + 1));
                    var task = new TextBox { Text = action.Task, MinWidth = 320 }; AutomationProperties.SetName(task, "Edited action " + (items.Count + 1));
                    var owner = new TextBox { Text = action.Owner ?? "", MinWidth = 100 }; AutomationProperties.SetName(owner, "Owner for action " + (items.Count + 1));
                    var due = new TextBox { Text = action.Due ?? "", MinWidth = 110 }; AutomationProperties.SetName(due, "Due date for action " + (items.Count + 1));
                    row.Children.Add(accept); row.Children.Add(task); row.Children.Add(owner); row.Children.Add(due); rows.Children.Add(row);
                    items.Add((accept, owner, due, task, action.SourceQuote));
                }
                Status(items.Count + " action" + (items.Count == 1 ? "" : "s") + " extracted. Every field remains editable."); });
        });
        AddButton(page, "Export selected Markdown…", async () => await Protect(async () => {
            // An item is exported only if it is checked, has a non-empty source quote and has a
            // task that is non-empty after trimming. An empty owner or due date becomes null.
            var extracted = items.Where(item => item.Accept.IsChecked == true && item.Quote.Length > 0 && item.Task.Text.Trim().Length > 0).Select(item => new ActionItem(item.Task.Text.Trim(), item.Owner.Text.Trim().NullIfEmpty(), item.Due.Text.Trim().NullIfEmpty(), item.Quote)).ToArray();
            if (extracted.Length == 0) throw new InvalidOperationException("Accept at least one action with a non-empty task.");
            var dialog = new SaveFileDialog { FileName = "actions.md", Filter = "Markdown|*.md" };
            if (dialog.ShowDialog(this) is true) { await File.WriteAllTextAsync(dialog.FileName, ActionExtractor.Markdown(extracted)); Status("Exported " + extracted.Length + " accepted action" + (extracted.Length == 1 ? "" : "s") + "."); }
        }));
        page.Children.Add(rows);
    }

    private void ShowClipboard()
    {
        // `rows` is added to the page before `Refresh` first runs, so the initial history appears
        // under the search box.
        var actions = ButtonRow(page); var query = Input("Search clipboard history"); var rows = new StackPanel();
        page.Children.Add(rows);
        // Capture is switched by the `clipboardCapture` field, which these two buttons set for the
        // session. Each button then redraws the list.
        AddButton(actions, "Enable capture for this session", () => { clipboardCapture = true; Refresh(); });
        AddButton(actions, "Pause capture", () => { clipboardCapture = false; Refresh(); });
        AddButton(actions, "Refresh", Refresh);
        AddButton(actions, "Clear history, including pins", () => Protect(() => { modules.History("clipboard-history").Clear(); Status("Clipboard history cleared."); Refresh(); }));
        query.TextChanged += (_, _) => Refresh();
        Refresh();

        // Rebuilds the history list from a fresh search on each call. It runs on every change to
        // the search text and after each pin, delete or clear, so rows always reflect the stored
        // history.
        void Refresh()
        {
            Protect(() => { rows.Children.Clear();
                foreach (var entry in modules.History("clipboard-history").Search(query.Text))
                {
                    var row = ButtonRow(rows);
                    AddCopy(row, (entry.Pinned ? "Pinned · " : "") + entry.CapturedAtUtc.ToLocalTime().ToString("g") + " · " + entry.Preview + (entry.ContainsSensitiveData ? " · Sensitive" : ""));
                    // The stored payload is unprotected and decoded as UTF-8 before it is placed
                    // on the clipboard. Entries of kind "Image" go through
                    // `ClipboardMonitor.SetText`; other kinds go through `CopyText`.
                    AddButton(row, "Restore", () => Protect(() => { var payload = modules.Protection.Unprotect(entry.PayloadBase64); if (entry.ContentKind == "Image") ClipboardMonitor.SetText(System.Text.Encoding.UTF8.GetString(payload)); else CopyText(System.Text.Encoding.UTF8.GetString(payload)); }));
                    // The new pin state is the opposite of the entry's state when this row was
                    // drawn. The refresh afterwards redraws the row with the updated state.
                    AddButton(row, entry.Pinned ? "Unpin" : "Pin", () => { modules.History("clipboard-history").Pin(entry.Id, !entry.Pinned); Refresh(); });
                    AddButton(row, "Delete", () => { modules.History("clipboard-history").Delete(entry.Id); Refresh(); });
                }
            });
        }
    }

    private void ShowTextCleaner(string? seed)
    {
        var original = Input("Original text", seed, multiline: true);
        var preview = Input("Cleaned preview", multiline: true); preview.IsReadOnly = true;
        // The preview box is read-only, so Copy always copies the last cleaned result, not text
        // the user typed.
        AddButton(page, "Preview clean text", () => preview.Text = TextTools.Clean(original.Text));
        AddButton(page, "Copy cleaned text", () => CopyText(preview.Text));
    }

    private void CopyText(string text)
    {
        Protect(() =>
        {
            // Empty or null text raises an error instead of putting an empty string on the
            // clipboard.
            if (string.IsNullOrEmpty(text)) throw new InvalidOperationException("There is no text to copy.");
            System.Windows.Clipboard.SetText(text); Status("Copied.");
        });
    }

    private void PickFolder(TextBox field)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) is true) field.Text = dialog.FolderName;
    }

    private void OpenPath(string path)
    {
        // Shell execution lets Windows open the file with its associated application.
        Protect(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }));
    }

    private void ShowLauncher()
    {
        ShowPage("Launcher");
        AddCopy(page, KeyLabel(preferredHotkey) + " opens the Launcher.");
        var tools = ButtonRow(page);
        foreach (var module in modules.Installed()) AddButton(tools, module.Name, () => OpenTool(module.Id));
    }

    private void ShowModules()
    {
        ShowPage("Modules");
        // Every package is verified each time the page is drawn, and each package's row is built
        // in its own `Protect` call.
        foreach (var package in packages.Values) Protect(() =>
        {
            var manifest = modules.Verify(package);
            var installed = IsInstalled(package.Id);
            var row = ButtonRow(page);
            AddCopy(row, $"{manifest.Name} {manifest.Version} · {(installed ? "Installed" : string.Join(", ", manifest.Capabilities))}");
            if (!installed) AddButton(row, "Install", () => Protect(() =>
            {
                // Installation asks for consent with the manifest's capability list. If consent is
                // given, exactly those capabilities are granted as an ordinal (case-sensitive)
                // set, and the page is redrawn to show the new state.
                if (MessageBox.Show(this, $"Allow {manifest.Name} to use {string.Join(", ", manifest.Capabilities)}?", "Install", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
                ShowModules();
            }));
            else
            {
                AddButton(row, "Open", () => OpenTool(package.Id));
                AddButton(row, "Uninstall", () => Protect(() => { modules.Uninstall(package.Id); ShowModules(); }));
            }
        });
    }

    private void ShowSettings()
    {
        ShowPage("Settings");
        var startup = new CheckBox { Content = "Open the Launcher when Toolbox starts", Foreground = Foreground, IsChecked = ReadSetting<bool?>("start-in-launcher") == true };
        AutomationProperties.SetName(startup, "Open the Launcher when Toolbox starts");
        page.Children.Add(startup);
        startup.Click += (_, _) => Protect(() => SaveSetting("start-in-launcher", startup.IsChecked == true));
        AddCopy(page, "Launcher shortcut");
        // The choices are the default launcher key followed by twelve consecutive key codes
        // starting at 0x70. The combo box shows their labels, and Save maps the chosen label back
        // to the first key with that label.
        uint[] keys = [DefaultLauncherKey, .. Enumerable.Range(0x70, 12).Select(key => (uint)key)];
        var selector = new ComboBox { ItemsSource = keys.Select(KeyLabel).ToArray(), SelectedItem = KeyLabel(preferredHotkey) };
        AutomationProperties.SetName(selector, "Launcher shortcut");
        page.Children.Add(selector);
        AddButton(ButtonRow(page), "Save launcher shortcut", () => Protect(() =>
        {
            var key = keys.First(key => Equals(KeyLabel(key), selector.SelectedItem));
            // If registration fails, the selection reverts to the current key's label and nothing
            // is saved. The hotkey setting is written only after a successful registration.
            if (!RegisterLauncher(key, interactive: true)) { selector.SelectedItem = KeyLabel(preferredHotkey); return; }
            SaveSetting("hotkey", key);
            Status(KeyLabel(key) + " opens the Launcher.");
        }));
        var endpoint = Input("Local model address", ReadSetting<string>("model-endpoint"));
        var model = Input("Local model name", ReadSetting<string>("model-name"));
        AddButton(ButtonRow(page), "Save model settings", () => Protect(() =>
        {
            SaveSetting("model-endpoint", endpoint.Text.Trim());
            SaveSetting("model-name", model.Text.Trim());
            Status("Model settings saved.");
        }));
        ShowUpdateSettings(page);
        // The summary is limited to the app's version, the platform, the background-update state
        // and the installed module ids ("none" when the list is empty). `OpenUpdatesSmoke`
        // compares it against exactly these fields.
        AddButton(ButtonRow(page), "Copy troubleshooting summary", () => CopyText("Cynofen Toolbox troubleshooting summary\n" +
            $"Toolbox version: {CurrentRelease}\nPlatform: Windows x64\nBackground update checks: {(BackgroundUpdateChecksEnabled ? "On" : "Off")}\n" +
            $"Installed modules: {string.Join(", ", modules.Installed().Select(module => module.Id)).NullIfEmpty() ?? "none"}\n"));
    }

    private void RenderSettings()
    {
        // Redraws Settings only when the page's first text block reads "Settings". Update checks
        // started from elsewhere therefore never switch pages.
        if (page.Children.OfType<TextBlock>().FirstOrDefault()?.Text == "Settings") ShowSettings();
    }

    private static string ChannelPath => Path.Combine(AppContext.BaseDirectory, "Release", "update-channel.json");
    private UpdateChannel? ConfiguredChannel() => File.Exists(ChannelPath) ? LocalJson.Read<UpdateChannel>(ChannelPath) : null;
    /// <summary>
    /// A saved "check-updates" value always wins. With no saved value, background checks are on
    /// only when no update-channel file exists.
    /// </summary>
    private bool BackgroundUpdateChecksEnabled => ReadSetting<bool?>("check-updates") ?? !File.Exists(ChannelPath);

    private void StartBackgroundUpdateChecks()
    {
        if (!BackgroundUpdateChecksEnabled) return;
        _ = CheckForUpdates(quiet: true);
        updateTimer.Start();
    }

    private void ShowUpdateSettings(Panel target)
    {
        // With no channel file, the page shows public-release status. Otherwise it shows the
        // signed-catalog status and any candidate release.
        var preview = !File.Exists(ChannelPath);
        AddCopy(target, "Updates", true);
        if (!preview) AddCopy(target, updateStatus);
        var background = new CheckBox
        {
            Content = new TextBlock { Text = "Check for updates in the background", Foreground = Foreground },
            IsChecked = BackgroundUpdateChecksEnabled,
        };
        AutomationProperties.SetName(background, "Check for updates in the background");
        target.Children.Add(background);
        background.Click += (_, _) => Protect(() =>
        {
            SaveSetting("check-updates", background.IsChecked == true);
            if (background.IsChecked == true) StartBackgroundUpdateChecks();
            else updateTimer.Stop();
        });
        var checkButton = AddButton(target, "Check for updates", async () => await CheckForUpdates(false));
        if (preview)
        {
            AddCopy(target, "Toolbox checks cynofen.com for releases. Preview updates are installed from the website.");
            // The text blocks and button are kept in fields so `CheckPublicRelease` can update
            // them in place while the page stays open.
            publicStatusText = AddCopy(target, publicUpdateStatus);
            publicNotesText = AddCopy(target, publicReleaseNotes);
            publicCheckButton = checkButton;
            ShowPublicUpdateResult();
            AddButton(target, "Open Cynofen downloads",
                () => Protect(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://cynofen.com/apps/toolbox/#downloads") { UseShellExecute = true })));
            return;
        }
        if (candidate is { } release)
        {
            AddCopy(target, "Version " + release.Version + " is available.", true);
            if (!string.IsNullOrWhiteSpace(release.Notes)) AddCopy(target, release.Notes);
            AddButton(target, "Download and install verified update", async () => await LaunchUpdate(release));
        }
    }

    /// <summary>
    /// With no channel file, a quiet check does nothing and an interactive check falls back to the
    /// public-release check. Quiet checks time out after 15 seconds, while interactive ones pass
    /// null as the timeout.
    /// </summary>
    private async Task CheckForUpdates(bool quiet) => await Protect(async () =>
    {
        var channel = ConfiguredChannel();
        if (channel is null)
        {
            if (!quiet) await CheckPublicRelease();
            return;
        }
        updateStatus = "Checking for updates…";
        if (!quiet) RenderSettings();
        var source = await Network().Get(UpdateCatalog.Uri(channel), default, JsonContentLimit, quiet ? TimeSpan.FromSeconds(15) : null);
        var catalogUri = UpdateCatalog.Uri(channel);
        // The signature is fetched only if the channel names a signature location. Otherwise
        // `VerifyCatalog` receives null.
        var location = channel.Signature is null ? null : new Uri(channel.Signature, UriKind.Absolute);
        var signature = location is null ? null : await Network().Get(location, default, SignatureLimit, quiet ? TimeSpan.FromSeconds(15) : null);
        // `candidate` is null when the catalog offers nothing newer than `CurrentRelease`. The
        // settings page shows an install button only when it is not null.
        candidate = channel.VerifyCatalog(source, signature, catalogUri, currentRelease: CurrentRelease);
        updateStatus = candidate is null ? "You have the latest version of Toolbox Core." : "Version " + candidate.Version + " is available.";
        if (!quiet) RenderSettings();
    });

    private async Task LaunchUpdate(UpdateRelease release) => await Protect(async () =>
    {
        // The download is capped at 1L << 30, or 1,073,741,824 bytes. The installer is verified
        // before anything is written to disk.
        var installer = await Network().Get(new(release.Installer), default, 1L << 30);
        release.VerifyInstaller(installer);
        // The temp file is named after the last segment of the installer URL's path. After the
        // installer is started, the application shuts down.
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(release.Installer).LocalPath));
        await File.WriteAllBytesAsync(path, installer);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        Application.Current.Shutdown();
    });

    private async Task CheckPublicRelease()
    {
        // The `checkingPublicRelease` flag makes a second call return at once while a check is
        // running. While the flag is set, the check button is disabled through
        // `ShowPublicUpdateResult`.
        if (checkingPublicRelease) return;
        checkingPublicRelease = true;
        publicUpdateStatus = "Checking cynofen.com…";
        publicReleaseNotes = "";
        ShowPublicUpdateResult();
        try
        {
            var check = await PublicReleases.Check("win-x64");
            publicReleaseNotes = check.Update is null ? "" : string.Join(Environment.NewLine, check.Update.Notes);
            // Only a successful check appends " Checked <local time>."; `OpenUpdatesSmoke` uses
            // that suffix to tell success from the failure message.
            publicUpdateStatus = (check.Update is null
                ? "You have the latest preview for Windows x64."
                : "Toolbox " + check.Update.Version + " is available.") + " Checked " + DateTime.Now.ToString("g") + ".";
        }
        catch (Exception)
        {
            publicUpdateStatus = "Couldn’t check for updates. Try again or open Cynofen downloads.";
        }
        finally
        {
            // The flag is reset and the display redrawn even when the check throws, so the button
            // is enabled again.
            checkingPublicRelease = false;
            ShowPublicUpdateResult();
        }
    }

    private void ShowPublicUpdateResult()
    {
        // Each target is null until a Settings page without a channel file has been drawn. Until
        // then only the fields are updated.
        if (publicCheckButton is not null) publicCheckButton.IsEnabled = !checkingPublicRelease;
        if (publicStatusText is not null) publicStatusText.Text = publicUpdateStatus;
        if (publicNotesText is not null)
        {
            publicNotesText.Text = publicReleaseNotes;
            // The notes block is hidden when there are no notes, including after a failed check,
            // which clears them.
            publicNotesText.Visibility = publicReleaseNotes.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Smoke entry point. It expects the app to have started on the Launcher, and installs a
    /// package so that the summary lists one module. It then toggles and checks the startup
    /// preference, runs a public check, tests a hotkey conflict and the default-key restore, and
    /// turns background checks off. Last, it verifies that the copied summary matches the allowed
    /// fields exactly, even after an unrelated private setting has been saved.
    /// </summary>
    internal async Task OpenUpdatesSmoke(string summaryPath)
    {
        if (page.Children.OfType<TextBlock>().FirstOrDefault()?.Text != "Launcher")
            throw new InvalidOperationException("The saved Launcher preference did not take effect at startup.");
        var package = packages["rewind"];
        var manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        ShowSettings();
        var startup = page.Children.OfType<CheckBox>()
            .Single(box => AutomationProperties.GetName(box) == "Open the Launcher when Toolbox starts");
        if (startup.IsChecked != true)
            throw new InvalidOperationException("The startup checkbox did not restore the saved value.");
        startup.IsChecked = false;
        startup.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (ReadSetting<bool?>("start-in-launcher") != false)
            throw new InvalidOperationException("The startup checkbox did not save its preference.");
        await CheckPublicRelease();
        if (!publicUpdateStatus.Contains(" Checked ", StringComparison.Ordinal))
            throw new InvalidOperationException(publicUpdateStatus);
        VerifyLauncherShortcutConflict();
        VerifyDefaultLauncherRestore();
        var background = page.Children.OfType<CheckBox>()
            .Single(box => AutomationProperties.GetName(box) == "Check for updates in the background");
        background.IsChecked = false;
        background.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        SaveSetting("private-fixture", "fixture-key-that-must-not-appear");
        SettingsButton("Copy troubleshooting summary").RaiseEvent(
            new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        var copied = System.Windows.Clipboard.GetText().ReplaceLineEndings("\n");
        var expected = "Cynofen Toolbox troubleshooting summary\n" +
            "Toolbox version: " + CurrentRelease + "\nPlatform: Windows x64\n" +
            "Background update checks: Off\nInstalled modules: rewind\n";
        if (copied != expected) throw new InvalidOperationException("The copied troubleshooting summary did not match the allowed fields.");
        File.WriteAllText(summaryPath, copied);
    }

    private void VerifyLauncherShortcutConflict()
    {
        // Ctrl + Shift, without auto-repeat.
        const uint modifiers = 0x4006;
        // Another app (or a stale Windows registration) may already hold any single
        // fixture candidate. Step through candidates until one starts the Launcher.
        uint[] candidates = [NativeDesktop.VkF8, NativeDesktop.VkF9, DefaultLauncherKey];
        foreach (var candidate in candidates)
        {
            // Stops at the first candidate that leaves a launcher registration active. If none
            // does, the check below throws.
            if (activeLauncherId is not null) break;
            RegisterLauncher(candidate, interactive: true);
        }
        if (activeLauncherId is not { } firstId || handle is null)
            throw new InvalidOperationException("The fixture requires an active Launcher shortcut.");

        var originalKey = preferredHotkey;
        SaveSetting("hotkey", originalKey);
        // Reserves a different candidate under this window with id 4, standing in for another
        // program holding it. `FirstOrDefault` returns 0 when no candidate could be reserved.
        var external = candidates.FirstOrDefault(key => key != originalKey &&
            NativeDesktop.RegisterHotKey(handle.Handle, 4, modifiers, key));
        if (external == 0) throw new InvalidOperationException("Couldn’t reserve a second hotkey for the conflict fixture.");
        var selector = page.Children.OfType<ComboBox>()
            .Single(box => AutomationProperties.GetName(box) == "Launcher shortcut");
        var save = SettingsButton("Save launcher shortcut");
        var click = new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent);
        try
        {
            selector.SelectedItem = KeyLabel(external);
            save.RaiseEvent(click);
            // While the key is held, saving it must leave the launcher id, the preferred key, the
            // saved setting and the selection unchanged, and the status must say the old shortcut
            // "is still active."
            if (activeLauncherId != firstId || preferredHotkey != originalKey ||
                ReadSetting<uint?>("hotkey") != originalKey ||
                !Equals(selector.SelectedItem, KeyLabel(originalKey)) ||
                !status.Text.Contains("is still active.", StringComparison.Ordinal))
                throw new InvalidOperationException("The conflict did not preserve the original Launcher shortcut.");
            // Registering the original key with no window succeeds only if Windows has released
            // it. Success therefore means the launcher lost its shortcut, so the probe
            // registration is removed again before throwing.
            if (NativeDesktop.RegisterHotKey(nint.Zero, 4, modifiers, originalKey))
            {
                NativeDesktop.UnregisterHotKey(nint.Zero, 4);
                throw new InvalidOperationException("The original hotkey is no longer registered with Windows.");
            }
        }
        finally
        {
            // The reserved key is always released, even if a check above fails.
            NativeDesktop.UnregisterHotKey(handle.Handle, 4);
        }
        // With the key now free, saving it must register a new launcher id and save the key as
        // both preferred and persisted.
        selector.SelectedItem = KeyLabel(external);
        save.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (activeLauncherId == firstId || preferredHotkey != external || ReadSetting<uint?>("hotkey") != external)
            throw new InvalidOperationException("The released shortcut was not activated and saved.");
    }

    private void VerifyDefaultLauncherRestore()
    {
        page.Children.OfType<ComboBox>().Single(box => AutomationProperties.GetName(box) == "Launcher shortcut").SelectedItem = KeyLabel(DefaultLauncherKey);
        SettingsButton("Save launcher shortcut").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (activeLauncherId is null || preferredHotkey != DefaultLauncherKey || ReadSetting<uint?>("hotkey") != DefaultLauncherKey)
            throw new InvalidOperationException("The default Launcher shortcut was not restored.");
    }

    /// <summary>
    /// Finds a button by exact caption among every StackPanel's buttons. `Single` throws if the
    /// caption is missing or repeated.
    /// </summary>
    private Button SettingsButton(string label) => page.Children.OfType<StackPanel>()
        .SelectMany(row => row.Children.OfType<Button>())
        .Single(button => Equals(button.Content, label));
}
