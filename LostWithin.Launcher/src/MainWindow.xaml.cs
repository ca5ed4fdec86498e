/*
 * Drives the launcher window. On load it resolves the server, tries a launcher self-update,
 * fetches the server status and decides access, then fetches the manifest, the patch notes and the
 * user's bug reports, refreshing the view after each step. State lives in private fields that
 * UpdateView turns into texts and enabled buttons, and every handler changes fields and then calls
 * UpdateView. The game button installs, updates or plays according to GameAction, and after a play
 * a detected crash opens the report window. Closing the window cancels one token that every
 * pending await uses.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LostWithin.Shared;
using Microsoft.Win32;
using Velopack;

namespace LostWithin.Launcher;

/// <summary>
/// Where the launcher's parts meet: launcher update, server status, access key, install, update
/// and play of the game, patch notes, reports and settings.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LauncherConfig _cfg = LauncherConfig.Load();
    /// <summary>
    /// Cancelled on Closed; network calls and the wait for the game use its token, and handlers
    /// swallow the OperationCanceledException that follows.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// Separates "not asked yet" from "asked and got nothing"; both leave _status null.
    /// </summary>
    private bool _statusChecked;
    private ServerStatus? _status;
    private bool _hasAccess;
    private string? _accessMsgKey;
    private GameManifest? _manifest;
    /// <summary>
    /// Read once at construction and replaced by the result of each install.
    /// </summary>
    private InstalledState? _state = GameInstaller.LoadState();
    private bool _busy, _running;
    private InstallProgress? _progress;
    private string? _gameError;
    private PatchNotesFile? _notes;
    private int _unseen;
    /// <summary>
    /// Set while ApplyTexts refills LimitBox, so the SelectionChanged events the refill raises are
    /// not saved as user choices.
    /// </summary>
    private bool _fillingLimits;

    public MainWindow()
    {
        InitializeComponent();
        // Index 0 is German and 1 is every other language; the handler is attached after this, so
        // the initial choice is not saved back.
        LanguageBox.SelectedIndex = Loc.I.Lang == "de" ? 0 : 1;
        LanguageBox.SelectionChanged += Language_Changed;
        LimitBox.SelectionChanged += Limit_Changed;
        ApplyTexts();
        // Loc.I outlives the window, so this handler is removed again on Closed.
        Loc.I.Changed += ApplyTexts;
        Closed += (_, _) =>
        {
            Loc.I.Changed -= ApplyTexts;
            _closing.Cancel();
        };
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var ct = _closing.Token;
        try
        {
            // The server is resolved before the launcher update and before any feed is fetched.
            await _cfg.ResolveServerAsync(ct);
            await UpdateLauncherAsync(ct);

            _status = await GameInstaller.FetchAsync<ServerStatus>(_cfg, ServerLayout.StatusName, ct);
            // Only a real answer is saved, so an unreachable server keeps the last known
            // RequireKey.
            if (_status is not null) _cfg.SaveLastRequireKey(_status.RequireKey);
            _statusChecked = true;
            // Unreachable: the last answer decides whether a key is needed.
            if (!(_status?.RequireKey ?? _cfg.LastRequireKey)) _hasAccess = true;
            else if (_cfg.AccessKeyHash is { } hash)
            {
                // A saved key hash is checked with the server again on every start.
                var result = await AccessControl.CheckAsync(_cfg.ActivationUrl, hash, ct);
                if (result == ActivationResult.Ok) _hasAccess = true;
                else
                {
                    // A definite refusal drops the saved hash; Unreachable keeps it, but gives no
                    // access in this session.
                    if (result != ActivationResult.Unreachable) _cfg.SaveAccess(null);
                    _accessMsgKey = AccessMessage(result);
                }
            }
            // Shown before the slower fetches, so status and access appear first.
            UpdateView();

            _manifest = await GameInstaller.FetchAsync<GameManifest>(_cfg, ServerLayout.ManifestName, ct);
            UpdateView();
            _notes = await GameInstaller.FetchAsync<PatchNotesFile>(_cfg, ServerLayout.PatchNotesName, ct);
            ShowNotes();
            // When the reports cannot be fetched, the call gives null and the unseen count stays
            // at zero.
            if (await BugReportClient.MineAsync(_cfg, ct) is { } mine) _unseen = BugReportClient.CountUnseen(mine);
            UpdateView();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Velopack self-update; any failure leaves this version running.</summary>
    private async Task UpdateLauncherAsync(CancellationToken ct)
    {
        try
        {
            var manager = new UpdateManager(_cfg.LauncherUpdateUrl);
            // Outside an installed copy, Velopack reports IsInstalled false and no update is
            // tried.
            if (!manager.IsInstalled) return;
            var update = await manager.CheckForUpdatesAsync();
            if (update is null) return;
            await manager.DownloadUpdatesAsync(update, null, ct);
            // Restarts into the new version, so OnLoaded goes no further once an update is
            // applied.
            manager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Anything other than a known refusal, Unreachable included, gets the unreachable text.
    /// </summary>
    private static string AccessMessage(ActivationResult result) => result switch
    {
        ActivationResult.Invalid => "access.invalid",
        ActivationResult.Used => "access.used",
        ActivationResult.Revoked => "access.revoked",
        _ => "access.unreachable",
    };

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        string key = KeyBox.Text;
        // The format is checked first, so a malformed key costs no request.
        if (!AccessKeys.LooksValid(key)) { _accessMsgKey = "access.format"; UpdateView(); return; }
        ActivateButton.IsEnabled = false;
        try
        {
            // Only the key's hash is sent and saved here.
            string hash = AccessKeys.Hash(key);
            var result = await AccessControl.ActivateAsync(_cfg.ActivationUrl, hash, _closing.Token);
            if (result == ActivationResult.Ok)
            {
                _cfg.SaveAccess(hash);
                _hasAccess = true;
                _accessMsgKey = null;
            }
            else _accessMsgKey = AccessMessage(result);
            UpdateView();
        }
        catch (OperationCanceledException) { }
        finally { if (IsLoaded) ActivateButton.IsEnabled = true; }
    }

    /// <summary>
    /// True only if the recorded exe exists under the current install folder; choosing another
    /// folder makes it false until an install there.
    /// </summary>
    private bool Installed => _state?.Exe is { } exe && File.Exists(Path.Combine(_cfg.InstallDir, exe));

    /// <summary>"install" with nothing installed, "update" when the server has another version, else "play".</summary>
    private string GameAction => !Installed ? "install"
        : _manifest is not null && _manifest.Version != _state!.Version ? "update" : "play";

    private async void Game_Click(object sender, RoutedEventArgs e)
    {
        _gameError = null;
        // Play needs no manifest; install and update use _manifest!, and UpdateView enables the
        // button for them only when it is non-null.
        if (GameAction == "play") { await PlayAsync(); return; }
        _busy = true;
        UpdateView();
        try
        {
            // Progress created on the UI thread posts reports from the parallel workers back to
            // that thread, so UpdateView runs there.
            var progress = new Progress<InstallProgress>(p => { _progress = p; UpdateView(); });
            _state = await GameInstaller.InstallAsync(_cfg, _manifest!, progress, _closing.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { _gameError = ex.Message; }
        finally { _busy = false; _progress = null; }
        // Also reached after a failure, to show _gameError; a cancel returns before this, because
        // the window is closing.
        UpdateView();
    }

    private async Task PlayAsync()
    {
        // Taken before launch, so a crash report names the version that ran.
        string version = _state!.Version ?? "";
        // Passed to CrashDetector; the tests show it ignores a log written before this time.
        DateTime started = DateTime.UtcNow;
        Process game;
        try
        {
            // The exe path is resolved under the install folder again, and the launch token is the
            // only argument.
            string exe = FileHashing.ResolveUnder(_cfg.InstallDir, _state.Exe!);
            game = Process.Start(new ProcessStartInfo(exe, LaunchToken.CommandLineArgument())
                { WorkingDirectory = Path.GetDirectoryName(exe)! })!;
        }
        catch (Exception ex) { _gameError = ex.Message; UpdateView(); return; }

        _running = true;
        UpdateView();
        if (_cfg.MinimizeOnLaunch) WindowState = WindowState.Minimized;
        // Closing the window ends this wait but does not stop the game.
        try { await game.WaitForExitAsync(_closing.Token); }
        catch (OperationCanceledException) { return; }
        _running = false;
        WindowState = WindowState.Normal;
        Activate();
        UpdateView();
        // The report window opens only for a detected crash, and the crash is handed to it.
        if (CrashDetector.Check(started, game.ExitCode) is { } crash) OpenReports(version, false, crash);
    }

    private void Report_Click(object sender, RoutedEventArgs e) => OpenReports(_state?.Version ?? "", false);

    private void Mine_Click(object sender, RoutedEventArgs e) => OpenReports(_state?.Version ?? "", true);

    private void OpenReports(string version, bool showMine, CrashInfo? crash = null)
    {
        var window = new BugReportWindow(_cfg, version, showMine, crash) { Owner = this };
        // The report window passes back the new unseen count.
        window.UnseenChanged += count => { _unseen = count; UpdateView(); };
        window.Show();
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        string lang = (string)((ComboBoxItem)LanguageBox.SelectedItem).Tag;
        _cfg.SaveLanguage(lang);
        // SetLanguage raises Changed, which runs ApplyTexts.
        Loc.I.SetLanguage(lang);
    }

    private void Limit_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Needs an int Tag; a cleared selection is ignored.
        if (!_fillingLimits && LimitBox.SelectedItem is ComboBoxItem { Tag: int kbps }) _cfg.SaveDownloadLimit(kbps);
    }

    private void InstallDir_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Loc.T("settings.installDir"), InitialDirectory = _cfg.InstallDir };
        if (dialog.ShowDialog(this) != true) return;
        // Installed then looks in the new folder, so the button may switch to install.
        _cfg.SaveInstallDir(dialog.FolderName);
        UpdateView();
    }

    private void ShowNotes() => NotesList.ItemsSource = _notes?.Entries.Select(n => new PatchNoteVm(n)).ToList();

    /// <summary>The texts that don't change with state, and then all others; again on every language change.</summary>
    private void ApplyTexts()
    {
        AccessLabel.Text = Loc.T("access.needed");
        ActivateButton.Content = Loc.T("access.activate");
        NotesLabel.Text = Loc.T("notes.title");
        ReportButton.Content = Loc.T("reports.new");
        LanguageLabel.Text = Loc.T("settings.language");
        LimitLabel.Text = Loc.T("settings.limit");
        InstallDirLabel.Text = Loc.T("settings.installDir");
        InstallDirButton.Content = Loc.T("settings.choose");
        SupportText.Text = Loc.T("support", AccessControl.MachineShort, BugReportClient.LauncherVersion);
        _fillingLimits = true;
        LimitBox.Items.Clear();
        // A saved limit that is not among Steps leaves no item selected.
        foreach (int kbps in DownloadThrottle.Steps)
            LimitBox.Items.Add(new ComboBoxItem { Content = DownloadThrottle.Format(kbps), Tag = kbps, IsSelected = kbps == _cfg.DownloadLimitKBps });
        _fillingLimits = false;
        ShowNotes();
        UpdateView();
    }

    private void UpdateView()
    {
        // The order decides the text: not checked yet, unreachable, maintenance, then online.
        StatusText.Text = !_statusChecked ? Loc.T("server.checking")
            : _status is null ? Loc.T("server.unreachable")
            : _status.Maintenance ? MaintenanceText(_status) : Loc.T("server.online");
        AccessPanel.Visibility = _statusChecked && !_hasAccess ? Visibility.Visible : Visibility.Collapsed;
        AccessStatus.Text = _accessMsgKey is null ? "" : Loc.T(_accessMsgKey);

        string action = GameAction;
        // Without access, in maintenance or while busy, install, update and play stay off.
        GameButton.IsEnabled = _hasAccess && _status?.Maintenance != true && !_busy && !_running
            && (action == "play" || _manifest is not null);
        // Running outranks installing, and installing outranks the action text.
        GameButton.Content = Loc.T(_running ? "game.running" : _busy ? "game.installing" : "game." + action);
        InstallBar.Visibility = _progress is null ? Visibility.Collapsed : Visibility.Visible;
        // At least 1, so a zero total still gives a valid range.
        InstallBar.Maximum = Math.Max(1, _progress?.TotalBytes ?? 1);
        InstallBar.Value = _progress?.DoneBytes ?? 0;
        ProgressLine.Text = _progress is not { } p ? ""
            : Loc.T("progress.line", Loc.T("progress." + p.Phase), Mb(p.DoneBytes), Mb(p.TotalBytes), Mb(p.BytesPerSecond));
        GameStatus.Text = _gameError is null ? "" : Loc.T("game.failed", _gameError);

        MineButton.Content = _unseen > 0 ? Loc.T("reports.mine.unseen", _unseen) : Loc.T("reports.mine");
        InstallDirText.Text = _cfg.InstallDir;
        // Disabled while installing, because InstallAsync resolves every path under InstallDir.
        InstallDirButton.IsEnabled = !_busy && !_running;
    }

    private static string MaintenanceText(ServerStatus status)
    {
        // The English text is used only for "en"; any other language uses Message, and a blank
        // text falls back to the generic maintenance text.
        string? message = Loc.I.Lang == "en" ? status.MessageEn : status.Message;
        if (string.IsNullOrWhiteSpace(message)) message = Loc.T("server.maintenance");
        return status.Since is { } since ? message + " " + Loc.T("server.since", since.LocalDateTime) : message;
    }

    /// <summary>
    /// 1 &lt;&lt; 20 bytes make one MB, shown with one decimal in the UI culture; e.g. 5,242,880
    /// bytes gives "5.0 MB", or "5,0 MB" in German.
    /// </summary>
    private static string Mb(double bytes) => (bytes / (1 << 20)).ToString("0.0", Loc.I.Culture) + " MB";
}
