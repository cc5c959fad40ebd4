/*
 * Shared plumbing for the main window: navigation buttons, page building, JSON settings, the
 * global launcher hotkey and clipboard capture. Pages are drawn by clearing the single `page`
 * panel and appending labels, inputs and button rows. Settings live in one JSON file under local
 * app data; every read loads the file again, and every write rewrites the whole dictionary. The
 * constructor picks the first page and starts update checks. Source initialization then hooks
 * window messages, starts clipboard monitoring, registers the hotkey and may run a command-line
 * smoke test that exits with code 0 or 1.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Toolbox.Core;
namespace Cynofen.Toolbox;

public sealed partial class MainWindow:Window{
 private sealed partial record ToolInput;
 private sealed record ClipboardEntry(string Text,DateTimeOffset Captured,bool Pinned);
 private sealed record AwakeDuration(string Label,int? Minutes);

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576.
    /// </summary>
    private const long JsonContentLimit = 1 << 20, SignatureLimit = 4096;
    private const uint DefaultLauncherKey = 0x20;
    private static readonly HttpClient SharedHttp = new();
    private static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cynofen", "Toolbox");
    private static readonly string SettingsPath = Path.Combine(DataFolder, "settings.json");
    private static string CurrentRelease => typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Module packages are discovered in the Modules folder beside the executable.
    /// </summary>
    private readonly Dictionary<string, ModulePackage> packages = ModulePackage.Find(Path.Combine(AppContext.BaseDirectory, "Modules"));
    private readonly ModuleStore modules = new(DataFolder);
    /// <summary>
    /// Each tick runs a quiet update check, once every six hours.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    private TextComparison? textComparison;
    private UpdateRelease? candidate;
    private bool clipboardCapture, checkingPublicRelease;
    private string updateStatus = "", publicUpdateStatus = "", publicReleaseNotes = "";
    private TextBlock? publicStatusText, publicNotesText;
    private Button? publicCheckButton;
    private HwndSource? handle;
    private int? activeLauncherId;
    /// <summary>
    /// Field initializers run before the constructor, so the settings file is read here; a missing
    /// "hotkey" setting falls back to DefaultLauncherKey.
    /// </summary>
    private uint preferredHotkey = ReadSetting<uint?>("hotkey") ?? DefaultLauncherKey;

    public MainWindow()
    {
        InitializeComponent();
        AddButton(navigation, "Launcher", ShowLauncher);
        AddButton(navigation, "Modules", ShowModules);
        AddButton(navigation, "Settings", ShowSettings);
        updateTimer.Tick += async (_, _) => await CheckForUpdates(quiet: true);
        // Only an explicit true opens the launcher; a missing or false setting shows the modules
        // page.
        if (ReadSetting<bool?>("start-in-launcher") == true) ShowLauncher(); else ShowModules();
        StartBackgroundUpdateChecks();
    }

    protected override async void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        handle = (HwndSource)PresentationSource.FromVisual(this);
        handle.AddHook((nint window, int message, nint wParam, nint lParam, ref bool handled) =>
        {
            // Only hotkey messages whose id matches the current registration are handled, so an id
            // that was replaced is ignored.
            if (message != NativeDesktop.WmHotkey || wParam != activeLauncherId) return 0;
            WindowState = WindowState.Normal; Activate(); ShowLauncher();
            handled = true;
            return 0;
        });
        ClipboardMonitor.Start(handle, text =>
        {
            // Capture happens only while clipboardCapture is set, and any storage error goes to
            // the status bar instead of escaping the callback.
            if (clipboardCapture) Protect(() => modules.History("clipboard-history").Add("Text", text, modules.Protection.Protect(Encoding.UTF8.GetBytes(text))));
        });
        // Non-interactive, so a failed registration at startup reports nothing.
        RegisterLauncher(preferredHotkey, interactive: false);
        var arguments = Environment.GetCommandLineArgs();
        // The pattern needs exactly three arguments (executable, flag, path); any other command
        // line runs the app normally.
        if (arguments is not [_, "--smoke-text-compare" or "--smoke-updates", var path]) return;
        try
        {
            if (arguments[1] == "--smoke-updates") await OpenUpdatesSmoke(path);
            else { OpenTextCompareSmoke(path); FinishTextCompareSmoke(); }
            Application.Current.Shutdown(0);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            Application.Current.Shutdown(1);
        }
    }

    private bool RegisterLauncher(uint key, bool interactive)
    {
        // With a registration already active, asking for the same key again succeeds without
        // touching it; the first call always proceeds because the id is still null.
        if (activeLauncherId is not null && key == preferredHotkey) return true;
        // Ids alternate between 1 and 2, so the new key is registered before the old one is
        // released. With id 1 active, the new key takes id 2, and id 1 is unregistered only on
        // success; on failure the old key stays live.
        var id = activeLauncherId == 1 ? 2 : 1;
        if (!NativeDesktop.RegisterHotKey(handle!.Handle, id, 0x4006, key))
        {
            if (interactive) Status(KeyLabel(key) + " is used by another app." + (activeLauncherId is null ? "" : " " + KeyLabel(preferredHotkey) + " is still active."));
            return false;
        }
        if (activeLauncherId is { } old) NativeDesktop.UnregisterHotKey(handle.Handle, old);
        (activeLauncherId, preferredHotkey) = (id, key);
        return true;
    }

    private static string KeyLabel(uint key) => "Ctrl+Shift+" + KeyInterop.KeyFromVirtualKey((int)key);

    private void ShowPage(string heading)
    {
        page.Children.Clear();
        AddCopy(page, heading, true);
    }

    private void OpenTool(string id)
    {
        // The id must belong to an installed module, since a null lookup would throw here; ids the
        // switch does not list open the clipboard view.
        ShowPage(modules.Installed(id)!.Name);
        (id switch
        {
            "text-compare" => ShowTextCompare,
            "region-ocr" => ShowRegionOcr,
            "screenshot-finder" => ShowScreenshotFinder,
            "notes-to-actions" => () => ShowActions(null),
            "text-cleaner" => () => ShowTextCleaner(null),
            _ => (Action)ShowClipboard,
        })();
    }

    private bool IsInstalled(string id) => modules.Installed(id) is not null;

    private void Status(string text) => status.Text = text;

    private void Protect(Action action)
    {
        // Synchronous errors are shown in the status bar and are not rethrown.
        try { action(); }
        catch (Exception error) { Status(error.Message); }
    }

    private async Task Protect(Func<Task> action)
    {
        // Awaited errors are caught and reported the same way as the synchronous overload.
        try { await action(); }
        catch (Exception error) { Status(error.Message); }
    }

    private TextBox Input(string label, string? value = null, bool multiline = false)
    {
        AddCopy(page, label);
        var box = new TextBox { Text = value ?? "", AcceptsReturn = multiline, TextWrapping = TextWrapping.Wrap, MinHeight = multiline ? 100 : 0 };
        // The label text also becomes the automation name, so assistive tools announce the box by
        // its visible caption.
        AutomationProperties.SetName(box, label);
        page.Children.Add(box);
        return box;
    }

    private static TextBlock AddCopy(Panel panel, string text, bool heading = false)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = heading ? 20 : 14, Margin = new(0, 4, 8, 4) };
        panel.Children.Add(block);
        return block;
    }

    private static Button AddButton(Panel panel, string label, Action click)
    {
        var button = new Button { Content = label, Margin = new(0, 4, 8, 4), Padding = new(10, 4, 10, 4) };
        button.Click += (_, _) => click();
        panel.Children.Add(button);
        return button;
    }

    private static StackPanel ButtonRow(Panel panel)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(row);
        return row;
    }

    private static Brush ColorBrush(string color) => (Brush)new BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// When no settings file exists yet, this returns an empty dictionary.
    /// </summary>
    private static Dictionary<string, JsonElement> Settings() => File.Exists(SettingsPath) ? LocalJson.Read<Dictionary<string, JsonElement>>(SettingsPath) : [];

    /// <summary>
    /// A missing key yields default(T), which is null for the nullable types used here.
    /// </summary>
    private static T? ReadSetting<T>(string name) => Settings().TryGetValue(name, out var value) ? value.Deserialize<T>() : default;

    private static void SaveSetting<T>(string name, T value) => LocalJson.Write(SettingsPath, WithSetting(name, value));

    private static Task SaveSettingAsync<T>(string name, T value) => LocalJson.WriteAsync(SettingsPath, WithSetting(name, value));

    private static Dictionary<string, JsonElement> WithSetting<T>(string name, T value)
    {
        // The whole file is reloaded so that other keys are kept when one setting changes.
        var settings = Settings();
        settings[name] = JsonSerializer.SerializeToElement(value);
        return settings;
    }

    /// <summary>
    /// Both endpoint and model name must be non-empty strings.
    /// </summary>
    private static bool ModelConfigured() => ReadSetting<string>("model-endpoint") is { Length: > 0 } && ReadSetting<string>("model-name") is { Length: > 0 };

    /// <summary>
    /// Callers should check ModelConfigured first, because a null endpoint would make the Uri
    /// constructor throw.
    /// </summary>
    private static ModelSettings ModelSettings() => new(new(ReadSetting<string>("model-endpoint")!), ReadSetting<string>("model-name")!);

    /// <summary>
    /// Each call wraps the one shared HttpClient, so no new connection pool is created.
    /// </summary>
    private static NetworkClient Network() => new(SharedHttp);
}
