/*
 * Backs the patcher's main WPF window. It loads its config and local state from files in the
 * application directory, probes the three runtime prerequisites, and fetches the remote manifest
 * in the background to fill in the news, the server version and the online/offline status. Play
 * runs a fast update through UpdaterEngine and then starts the client. Verify runs a full check
 * and repair without launching anything. Each run creates its own cancellation and pause sources
 * and reports through a Progress callback that writes the bound properties. CanInteract gates
 * every action command while a run or an install is in progress, and IsUpdating gates only
 * pause/resume.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using System.Windows.Media;

using CalraDex.Models;
using CalraDex.Services;
using CalraDex.Utils;

namespace CalraDex.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Shared status brushes: OkBrush marks a present component or an online server, DangerBrush
    /// marks a missing one or an offline server, and SubBrush is the neutral colour used while the
    /// server state is unknown.
    /// </summary>
    private static readonly Brush OkBrush =
        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF63D38E"));

    private static readonly Brush DangerBrush =
        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFDA5A5A"));

    private static readonly Brush SubBrush =
        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFB6B1A8"));

    /// <summary>
    /// Base directory of the running application; the config file, the state file, the updater
    /// engine, the prerequisite service and the launched executables all resolve against it.
    /// </summary>
    private readonly string _gameDir;
    private readonly string _configPath;
    private readonly string _statePath;

    private readonly ConfigService _configService;
    private readonly LocalStateService _stateService;
    /// <summary>
    /// Loaded once in the constructor and never reassigned in this class. The link and install
    /// CanExecute checks therefore read one fixed snapshot of the settings.
    /// </summary>
    private PatcherConfig _cfg;

    private readonly PrerequisiteChecker _prereqChecker;

    /// <summary>
    /// Both sources exist only while PlayAsync or VerifyAsync is running; each run creates them and
    /// its finally block clears them. TogglePauseResume relies on _pauseSource being null outside a
    /// run.
    /// </summary>
    private CancellationTokenSource? _updateCts;
    private PauseTokenSource? _pauseSource;

    private double _overallProgress;
    private double _currentFileProgress;
    private bool _isUpdating;
    private bool _isPaused;

    /// <summary>
    /// The selection is read through SelectedLimitBytesPerSecond each time the engine calls its
    /// provider, so changing the limit during a download takes effect without restarting the run.
    /// </summary>
    private DownloadLimitOption? _selectedDownloadLimit;
    private bool _directXOk;
    private bool _vcOk;
    private bool _vc120Ok;
    private string _statusText = "";
    private string _currentFileProgressText = "";
    private string _overallProgressText = "";
    private string _downloadSpeedText = "";

    private string _newsText = "Načítám…";
    private string _localVersionText = "unknown";
    private string _remoteVersionText = "";
    private string _serverStatusText = "";
    private Brush _serverStatusBrush = SubBrush;
    
    /// <summary>
    /// Starts true so that Play, Verify and Settings are enabled before any run has happened.
    /// </summary>
    private bool _canInteract = true;

    private string _prereqHintText =
        "Klient je x86. client.exe používá VC++ 2015-2022 (v145 / v14x) a některé jeho knihovny navíc VC++ 2013 (v120). Chyby MSVCR120.dll nebo MSVCP120.dll znamenají chybějící VC++ 2013 runtime.";

    /// <summary>
    /// Paths are built before the services that use them, and _cfg is loaded before the commands
    /// are created because their CanExecute lambdas read it. The remote refresh is started without
    /// awaiting; it catches every exception itself, so a failure there cannot surface out of the
    /// constructor.
    /// </summary>
    public MainViewModel()
    {
        _gameDir = AppContext.BaseDirectory;
        _configPath = Path.Combine(_gameDir, "patcher.config.json");
        _statePath = Path.Combine(_gameDir, "patcher.state.json");

        _configService = new ConfigService(_configPath);
        _cfg = _configService.LoadOrCreateDefault();

        _stateService = new LocalStateService(_statePath);

        _prereqChecker = new PrerequisiteChecker();

        LogLines = [];

        // Values are in bytes per second, and 0 means no limit. For example, "1 MB/s" is 1024 *
        // 1024 = 1048576.
        DownloadLimitOptions =
        [
            new DownloadLimitOption("Bez limitu", 0),
            new DownloadLimitOption("256 KB/s", 256 * 1024),
            new DownloadLimitOption("512 KB/s", 512 * 1024),
            new DownloadLimitOption("1 MB/s", 1024 * 1024),
            new DownloadLimitOption("2 MB/s", 2 * 1024 * 1024),
            new DownloadLimitOption("5 MB/s", 5 * 1024 * 1024),
            new DownloadLimitOption("10 MB/s", 10 * 1024 * 1024),
            new DownloadLimitOption("20 MB/s", 20 * 1024 * 1024)
        ];

        // The first entry (0, no limit) is the default, which matches the 0 that
        // SelectedLimitBytesPerSecond returns for a null selection.
        _selectedDownloadLimit = DownloadLimitOptions[0];

        // These three commands depend only on CanInteract; the CanInteract setter calls
        // RaiseCommandStates so the buttons re-query when a run starts or ends.
        PlayCommand = new AsyncRelayCommand(PlayAsync, () => CanInteract);
        VerifyCommand = new AsyncRelayCommand(VerifyAsync, () => CanInteract);
        SettingsCommand = new RelayCommand(OpenSettings, () => CanInteract);

        // Pause/resume is enabled only during a run; the IsUpdating setter raises its
        // CanExecuteChanged.
        PauseResumeCommand = new RelayCommand(TogglePauseResume, () => IsUpdating);

        // Each link command is enabled only when its URL is non-blank. Because _cfg does not
        // change, these states stay fixed and are never re-raised.
        OpenWikiCommand = new RelayCommand(() => OpenUrl(_cfg.WikiUrl), () => !string.IsNullOrWhiteSpace(_cfg.WikiUrl));
        OpenWebCommand = new RelayCommand(() => OpenUrl(_cfg.WebsiteUrl), () => !string.IsNullOrWhiteSpace(_cfg.WebsiteUrl));
        OpenDiscordCommand = new RelayCommand(() => OpenUrl(_cfg.DiscordUrl), () => !string.IsNullOrWhiteSpace(_cfg.DiscordUrl));
        OpenFacebookCommand = new RelayCommand(() => OpenUrl(_cfg.FacebookUrl), () => !string.IsNullOrWhiteSpace(_cfg.FacebookUrl));

        InstallDirectXCommand = new AsyncRelayCommand(InstallDirectXAsync, () => CanInstallDirectX);
        InstallVcRedistCommand = new AsyncRelayCommand(InstallVcRedistAsync, () => CanInstallVcRedist);
        InstallVc120RedistCommand = new AsyncRelayCommand(InstallVc120RedistAsync, () => CanInstallVc120Redist);

        StatusText = "Připraven.";
        ServerStatusText = "Patch server: neznámý";
        ServerStatusBrush = SubBrush;

        CurrentFileProgressText = "";
        OverallProgressText = "";
        DownloadSpeedText = "";

        // Initial population: installed version from the state file, prerequisite flags, then the
        // background manifest fetch.
        RefreshLocalState();
        RefreshPrereqs();
        _ = RefreshRemoteInfoAsync();
    }

    public ObservableCollection<string> LogLines { get; }

    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    public double OverallProgress
    {
        get => _overallProgress;
        set => Set(ref _overallProgress, value);
    }

    public double CurrentFileProgress
    {
        get => _currentFileProgress;
        set => Set(ref _currentFileProgress, value);
    }

    public string CurrentFileProgressText
    {
        get => _currentFileProgressText;
        set => Set(ref _currentFileProgressText, value);
    }

    public string OverallProgressText
    {
        get => _overallProgressText;
        set => Set(ref _overallProgressText, value);
    }

    public string DownloadSpeedText
    {
        get => _downloadSpeedText;
        set => Set(ref _downloadSpeedText, value);
    }

    public string NewsText
    {
        get => _newsText;
        set => Set(ref _newsText, value);
    }

    public string LocalVersionText
    {
        get => _localVersionText;
        set => Set(ref _localVersionText, value);
    }

    public string RemoteVersionText
    {
        get => _remoteVersionText;
        set => Set(ref _remoteVersionText, value);
    }

    /// <summary>
    /// Computed and without a backing field, so the RemoteVersionText setter does not notify it.
    /// Every place that sets RemoteVersionText raises this label explicitly right after.
    /// </summary>
    public string RemoteVersionTextLabel =>
        string.IsNullOrWhiteSpace(RemoteVersionText)
            ? ""
            : $"Server verze: {RemoteVersionText}";

    public string ServerStatusText
    {
        get => _serverStatusText;
        set => Set(ref _serverStatusText, value);
    }

    public Brush ServerStatusBrush
    {
        get => _serverStatusBrush;
        set => Set(ref _serverStatusBrush, value);
    }

    /// <summary>
    /// Only a real change (as reported by Set) re-queries the command states, which avoids
    /// redundant CanExecute refreshes when the same value is assigned again.
    /// </summary>
    public bool CanInteract
    {
        get => _canInteract;
        set
        {
            if (Set(ref _canInteract, value))
                RaiseCommandStates();
        }
    }

    /// <summary>
    /// Besides its own change, notifies the pause command and CanPause, which are derived from this
    /// flag.
    /// </summary>
    public bool IsUpdating
    {
        get => _isUpdating;
        set
        {
            if (Set(ref _isUpdating, value))
            {
                PauseResumeCommand.RaiseCanExecuteChanged();
                Raise(nameof(CanPause));
            }
        }
    }

    /// <summary>
    /// The pause button caption is derived from this flag, so it is raised whenever the flag
    /// actually changes.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            if (Set(ref _isPaused, value))
                Raise(nameof(PauseButtonText));
        }
    }

    public bool CanPause => IsUpdating;
    public string PauseButtonText => IsPaused ? "POKRAČOVAT" : "PAUZA";

    public ObservableCollection<DownloadLimitOption> DownloadLimitOptions { get; }

    public DownloadLimitOption? SelectedDownloadLimit
    {
        get => _selectedDownloadLimit;
        set => Set(ref _selectedDownloadLimit, value);
    }

    /// <summary>
    /// A null selection is treated like "no limit" and yields 0.
    /// </summary>
    private long SelectedLimitBytesPerSecond =>
        SelectedDownloadLimit?.BytesPerSecond ?? 0;

    public bool DirectXOk
    {
        get => _directXOk;
        set => Set(ref _directXOk, value);
    }

    public bool VcRedistOk
    {
        get => _vcOk;
        set => Set(ref _vcOk, value);
    }

    public bool Vc120RedistOk
    {
        get => _vc120Ok;
        set => Set(ref _vc120Ok, value);
    }

    /// <summary>
    /// These texts and brushes are derived from the three flags, but the flag setters do not notify
    /// them. RefreshPrereqs raises them, so any new code that sets a flag must raise the matching
    /// derived properties too.
    /// </summary>
    public string DirectXStatusText => DirectXOk ? "OK" : "CHYBÍ";
    public Brush DirectXStatusBrush => DirectXOk ? OkBrush : DangerBrush;

    public string VcRedistStatusText => VcRedistOk ? "OK" : "CHYBÍ";
    public Brush VcRedistStatusBrush => VcRedistOk ? OkBrush : DangerBrush;

    public string Vc120RedistStatusText => Vc120RedistOk ? "OK" : "CHYBÍ";
    public Brush Vc120RedistStatusBrush => Vc120RedistOk ? OkBrush : DangerBrush;

    /// <summary>
    /// True only when interaction is allowed, the component is missing, and the config names an
    /// installer. For example, DirectXOk false with a blank DirectX9 entry gives false, so nothing
    /// can be installed.
    /// </summary>
    public bool CanInstallDirectX =>
        CanInteract && !DirectXOk && !string.IsNullOrWhiteSpace(_cfg.DirectX9);

    public bool CanInstallVcRedist =>
        CanInteract && !VcRedistOk && !string.IsNullOrWhiteSpace(_cfg.VcRedistX86);

    public bool CanInstallVc120Redist =>
        CanInteract && !Vc120RedistOk && !string.IsNullOrWhiteSpace(_cfg.Vc120RedistX86);

    /// <summary>
    /// Unlike CanInstall*, these ignore CanInteract, so an install button stays visible but
    /// disabled during a run instead of disappearing.
    /// </summary>
    public bool ShowInstallDirectX =>
        !DirectXOk && !string.IsNullOrWhiteSpace(_cfg.DirectX9);

    public bool ShowInstallVcRedist =>
        !VcRedistOk && !string.IsNullOrWhiteSpace(_cfg.VcRedistX86);

    public bool ShowInstallVc120Redist =>
        !Vc120RedistOk && !string.IsNullOrWhiteSpace(_cfg.Vc120RedistX86);

    public string PrereqHintText
    {
        get => _prereqHintText;
        set => Set(ref _prereqHintText, value);
    }

    public AsyncRelayCommand PlayCommand { get; }
    public AsyncRelayCommand VerifyCommand { get; }
    public RelayCommand SettingsCommand { get; }
    public RelayCommand PauseResumeCommand { get; }

    public AsyncRelayCommand InstallDirectXCommand { get; }
    public AsyncRelayCommand InstallVcRedistCommand { get; }
    public AsyncRelayCommand InstallVc120RedistCommand { get; }

    public RelayCommand OpenWikiCommand { get; }
    public RelayCommand OpenWebCommand { get; }
    public RelayCommand OpenDiscordCommand { get; }
    public RelayCommand OpenFacebookCommand { get; }

    /// <summary>
    /// Refreshes everything that depends on CanInteract. The CanInstall* properties are raised as
    /// properties as well as commands, because bindings may read them directly. The pause and link
    /// commands are not touched here because they do not depend on CanInteract.
    /// </summary>
    private void RaiseCommandStates()
    {
        PlayCommand.RaiseCanExecuteChanged();
        VerifyCommand.RaiseCanExecuteChanged();
        SettingsCommand.RaiseCanExecuteChanged();

        Raise(nameof(CanInstallDirectX));
        Raise(nameof(CanInstallVcRedist));
        Raise(nameof(CanInstallVc120Redist));

        InstallDirectXCommand.RaiseCanExecuteChanged();
        InstallVcRedistCommand.RaiseCanExecuteChanged();
        InstallVc120RedistCommand.RaiseCanExecuteChanged();
    }


    /// <summary>
    /// The blank check repeats the CanExecute guard so a direct call still shows a message instead
    /// of failing. UseShellExecute makes the shell open the URL with its registered handler rather
    /// than trying to run it as an executable. Failures are logged and shown, never rethrown.
    /// </summary>
    private void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            System.Windows.MessageBox.Show(
                "Odkaz není nastaven v patcher.config.json",
                "Odkaz",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log("Nelze otevřít odkaz: " + ex.Message);
            System.Windows.MessageBox.Show(
                "Nepodařilo se otevřít odkaz:\n" + url + "\n\n" + ex.Message,
                "Odkaz",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Dispatcher.Invoke runs the update synchronously on the UI thread, because the bound
    /// ObservableCollection must be changed there; this makes Log callable from any thread. The log
    /// is capped at 200 lines by dropping the oldest entries, so adding a 201st line removes the
    /// first.
    /// </summary>
    private void Log(string message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            LogLines.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
            while (LogLines.Count > 200)
                LogLines.RemoveAt(0);
        });
    }

    /// <summary>
    /// Re-reads the state file on every call, so the shown version reflects whatever the last
    /// update wrote.
    /// </summary>
    private void RefreshLocalState()
    {
        var state = _stateService.Load();
        LocalVersionText = state.InstalledVersion;
    }

    /// <summary>
    /// Re-probes all three components and then raises every property and command derived from the
    /// flags. It is called at startup and after every run and install so the panel tracks installs
    /// made in the meantime.
    /// </summary>
    private void RefreshPrereqs()
    {
        DirectXOk = _prereqChecker.IsDirectX9Present();
        VcRedistOk = _prereqChecker.IsVc14RedistX86Installed();
        Vc120RedistOk = _prereqChecker.IsVc120RedistX86Installed();

        Raise(nameof(DirectXStatusText));
        Raise(nameof(DirectXStatusBrush));
        Raise(nameof(VcRedistStatusText));
        Raise(nameof(VcRedistStatusBrush));
        Raise(nameof(Vc120RedistStatusText));
        Raise(nameof(Vc120RedistStatusBrush));

        Raise(nameof(CanInstallDirectX));
        Raise(nameof(CanInstallVcRedist));
        Raise(nameof(CanInstallVc120Redist));
        Raise(nameof(ShowInstallDirectX));
        Raise(nameof(ShowInstallVcRedist));
        Raise(nameof(ShowInstallVc120Redist));

        InstallDirectXCommand.RaiseCanExecuteChanged();
        InstallVcRedistCommand.RaiseCanExecuteChanged();
        InstallVc120RedistCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// True if any one of the three components is missing.
    /// </summary>
    private bool HasMissingPrerequisites =>
        !DirectXOk || !VcRedistOk || !Vc120RedistOk;

    /// <summary>
    /// One line per component, each marked as present or missing. It is used only in the
    /// confirmation prompt that Play shows.
    /// </summary>
    private string BuildPrerequisiteChecklist()
    {
        return string.Join(
            Environment.NewLine,
            (DirectXOk ? "✅" : "❌") + " DirectX 9 (June 2010)",
            (VcRedistOk ? "✅" : "❌") + " VC++ 2015-2022 (v14x, x86)",
            (Vc120RedistOk ? "✅" : "❌") + " VC++ 2013 (v120, x86)"
        );
    }

    /// <summary>
    /// The timeout is clamped to 3–30 seconds: a configured 0 becomes 3, 60 becomes 30, and 10
    /// stays 10. The fetch uses CancellationToken.None, so only the timeout or an error can end it.
    /// Any exception switches the UI to the offline state and clears the remote version.
    /// </summary>
    private async Task RefreshRemoteInfoAsync()
    {
        try
        {
            using var mc = new ManifestClient(TimeSpan.FromSeconds(
                Math.Clamp(_cfg.NetworkTimeoutSeconds, 3, 30)));

            var manifest = await mc.GetManifestAsync(_cfg, CancellationToken.None);
            RemoteVersionText = manifest.Version;
            Raise(nameof(RemoteVersionTextLabel));

            // A blank news field is shown as a dash rather than an empty panel.
            NewsText = string.IsNullOrWhiteSpace(manifest.News) ? "—" : manifest.News.Trim();

            ServerStatusText = "Patch server: ONLINE";
            ServerStatusBrush = OkBrush;
        }
        catch (Exception ex)
        {
            ServerStatusText = "Patch server: OFFLINE";
            ServerStatusBrush = DangerBrush;

            NewsText = "Patch server není dostupný. Aktualizace je dočasně nedostupná – hru lze spustit bez aktualizace.";
            RemoteVersionText = "";
            Raise(nameof(RemoteVersionTextLabel));

            Log("Server offline: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing outside a run or without a pause source. Pausing writes the speed text
    /// immediately. Resuming leaves the speed text alone, and the next progress report overwrites
    /// it.
    /// </summary>
    private void TogglePauseResume()
    {
        if (!IsUpdating)
            return;

        if (_pauseSource is null)
            return;

        if (!IsPaused)
        {
            _pauseSource.Pause();
            IsPaused = true;
            DownloadSpeedText = "Rychlost: pozastaveno";
            Log("Stahování pozastaveno.");
        }
        else
        {
            _pauseSource.Resume();
            IsPaused = false;
            Log("Pokračuji ve stahování…");
        }
    }

    /// <summary>
    /// Flow: lock the UI, re-check the prerequisites and ask for confirmation if any are missing,
    /// run a fast update, then launch the client. The client is launched even when the server is
    /// offline. Every early return still goes through the finally block, which unlocks the UI.
    /// </summary>
    private async Task PlayAsync()
    {
        CanInteract = false;
        IsUpdating = true;
        IsPaused = false;

        OverallProgress = 0;
        CurrentFileProgress = 0;
        CurrentFileProgressText = "";
        OverallProgressText = "";
        DownloadSpeedText = "";
        StatusText = "Příprava…";
        Log("Spouštím rychlou kontrolu…");

        // Fresh sources for every run, because the previous ones were disposed or cleared in that
        // run's finally block.
        _updateCts = new CancellationTokenSource();
        _pauseSource = new PauseTokenSource();

        try
        {
            RefreshPrereqs();

            // Declining the prompt returns before the engine is created, so no files are touched.
            if (HasMissingPrerequisites)
            {
                var checklist = BuildPrerequisiteChecklist();

                var result = System.Windows.MessageBox.Show(
                    "Některé požadavky chybí:\n" +
                    checklist +
                    "\n\nTip: chyba MSVCR120.dll nebo MSVCP120.dll znamená, že chybí VC++ 2013 (v120).\n" +
                    "Instalaci najdete vpravo v panelu Požadavky.\n\n" +
                    "Chcete pokračovat a spustit hru i tak?",
                    "Chybějící požadavky",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                {
                    Log("Spuštění zrušeno uživatelem.");
                    return;
                }
            }

            var engine = new UpdaterEngine(_gameDir, _cfg, _stateService);

            // Progress<T> posts callbacks to the synchronization context captured when it is
            // created, so when the command runs on the UI thread these property writes happen
            // there. Percentages are clamped, so 103.2 shows as 100. With a blank file name,
            // "Stage " is trimmed to "Stage".
            var progress = new Progress<UpdateProgress>(p =>
            {
                var currentFile = string.IsNullOrWhiteSpace(p.CurrentFile) ? "" : p.CurrentFile;
                var stageText = $"{p.Stage} {currentFile}".Trim();

                StatusText = IsPaused ? $"POZASTAVENO – {stageText}" : stageText;

                OverallProgress = Math.Clamp(p.Percent, 0, 100);
                CurrentFileProgress = Math.Clamp(p.CurrentFilePercent, 0, 100);

                OverallProgressText = BuildOverallProgressText(p);
                CurrentFileProgressText = BuildCurrentFileProgressText(p);

                if (IsPaused)
                {
                    DownloadSpeedText = "Rychlost: pozastaveno";
                }
                else
                {
                    DownloadSpeedText = p.CurrentSpeedBytesPerSecond > 0
                        ? $"Rychlost: {FormatSpeed(p.CurrentSpeedBytesPerSecond)}"
                        : "Rychlost: —";
                }
            });

            // The limit is passed as a function, not a value, so the engine sees the current
            // selection each time it asks. Fast mode runs the quick check, and a scheduled
            // self-update is told to launch the client through the patcher afterwards.
            var outcome = await engine.CheckAndUpdateAsync(
                mode: UpdateMode.Fast,
                progress: progress,
                ct: _updateCts.Token,
                maxBytesPerSecondProvider: () => SelectedLimitBytesPerSecond,
                pauseToken: _pauseSource.Token,
                selfUpdatePostAction: SelfUpdatePostAction.LaunchClientViaPatcher);

            // Offline is not an error here: the run falls through to launching the game without
            // updating.
            if (!outcome.ServerReachable)
            {
                ServerStatusText = "Patch server: OFFLINE";
                ServerStatusBrush = DangerBrush;
                Log("Aktualizace přeskočena (server offline): " + outcome.Error);
                StatusText = "Patch server offline – spouštím hru bez aktualizace…";
            }
            else
            {
                ServerStatusText = "Patch server: ONLINE";
                ServerStatusBrush = OkBrush;

                if (outcome.Manifest is not null)
                {
                    RemoteVersionText = outcome.Manifest.Version;
                    Raise(nameof(RemoteVersionTextLabel));

                    if (!string.IsNullOrWhiteSpace(outcome.Manifest.News))
                        NewsText = outcome.Manifest.News.Trim();
                }

                // Lists at most 10 updated names and then a count of the rest. For example, 13
                // files give 10 name lines plus a line for the remaining 3.
                if (outcome.UpdatedAnything)
                {
                    Log($"Aktualizováno souborů: {outcome.UpdatedFiles.Count}");

                    foreach (var f in outcome.UpdatedFiles.Take(10))
                        Log($" - {f}");

                    if (outcome.UpdatedFiles.Count > 10)
                        Log($" … a dalších {outcome.UpdatedFiles.Count - 10}");
                }
                else
                {
                    Log("Vše je aktuální.");
                }

                // When a self-update is scheduled, the patcher shuts down instead of launching the
                // game, and the post-update action passed to the engine is expected to start the
                // client. RefreshLocalState is skipped because the application is about to exit.
                if (outcome.SelfUpdateScheduled)
                {
                    HandleScheduledSelfUpdate(launchGameAfterUpdate: true);
                    return;
                }

                RefreshLocalState();
            }

            StatusText = "Spouštím hru…";
            Log("Spouštím client.exe");

            // Any launch failure is caught by the general handler below and shown in a message
            // box.
            var launcher = new GameLauncher(_gameDir);
            launcher.Launch(_cfg.ClientExe);

            StatusText = "Hotovo.";
        }
        catch (OperationCanceledException)
        {
            Log("Aktualizace byla zrušena.");
            StatusText = "Zrušeno.";
        }
        catch (Exception ex)
        {
            Log("Chyba: " + ex.Message);
            System.Windows.MessageBox.Show(
                ex.Message,
                "Chyba patcheru",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusText = "Chyba.";
        }
        finally
        {
            _updateCts?.Dispose();
            _updateCts = null;
            _pauseSource = null;

            OverallProgress = 0;
            CurrentFileProgress = 0;
            CurrentFileProgressText = "";
            OverallProgressText = "";
            DownloadSpeedText = "";

            CanInteract = true;
            IsUpdating = false;
            IsPaused = false;

            RefreshPrereqs();
        }
    }

    /// <summary>
    /// Same structure as PlayAsync, but it runs a full check and repair without the prerequisite
    /// prompt, launches nothing, and asks for a patcher restart after a self-update. When the
    /// server is offline it warns and returns without doing anything, since nothing can be
    /// verified.
    /// </summary>
    private async Task VerifyAsync()
    {
        CanInteract = false;
        IsUpdating = true;
        IsPaused = false;

        OverallProgress = 0;
        CurrentFileProgress = 0;
        CurrentFileProgressText = "";
        OverallProgressText = "";
        DownloadSpeedText = "";
        StatusText = "Ověřuji…";
        Log("Spouštím úplnou kontrolu a opravu souborů…");

        _updateCts = new CancellationTokenSource();
        _pauseSource = new PauseTokenSource();

        try
        {
            var engine = new UpdaterEngine(_gameDir, _cfg, _stateService);

            var progress = new Progress<UpdateProgress>(p =>
            {
                var currentFile = string.IsNullOrWhiteSpace(p.CurrentFile) ? "" : p.CurrentFile;
                var stageText = $"{p.Stage} {currentFile}".Trim();

                StatusText = IsPaused ? $"POZASTAVENO – {stageText}" : stageText;

                OverallProgress = Math.Clamp(p.Percent, 0, 100);
                CurrentFileProgress = Math.Clamp(p.CurrentFilePercent, 0, 100);

                OverallProgressText = BuildOverallProgressText(p);
                CurrentFileProgressText = BuildCurrentFileProgressText(p);

                if (IsPaused)
                {
                    DownloadSpeedText = "Rychlost: pozastaveno";
                }
                else
                {
                    DownloadSpeedText = p.CurrentSpeedBytesPerSecond > 0
                        ? $"Rychlost: {FormatSpeed(p.CurrentSpeedBytesPerSecond)}"
                        : "Rychlost: —";
                }
            });

            var outcome = await engine.CheckAndUpdateAsync(
                mode: UpdateMode.Full,
                progress: progress,
                ct: _updateCts.Token,
                maxBytesPerSecondProvider: () => SelectedLimitBytesPerSecond,
                pauseToken: _pauseSource.Token,
                selfUpdatePostAction: SelfUpdatePostAction.RestartPatcher);

            if (!outcome.ServerReachable)
            {
                ServerStatusText = "Patch server: OFFLINE";
                ServerStatusBrush = DangerBrush;

                Log("Server offline: " + outcome.Error);

                System.Windows.MessageBox.Show(
                    "Patch server není dostupný – nelze ověřit/opravy stáhnout.",
                    "Patch server offline",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            ServerStatusText = "Patch server: ONLINE";
            ServerStatusBrush = OkBrush;

            // Only the count is logged here; unlike Play, the updated file names are not listed.
            if (outcome.UpdatedAnything)
            {
                Log($"Opraveno/aktualizováno souborů: {outcome.UpdatedFiles.Count}");
            }
            else
            {
                Log("Souborům nic nechybí – vše v pořádku.");
            }

            // The restart itself is the post-update action handed to the engine; this call only
            // sets the messages and exits the application.
            if (outcome.SelfUpdateScheduled)
            {
                HandleScheduledSelfUpdate(launchGameAfterUpdate: false);
                return;
            }

            RefreshLocalState();
            StatusText = "Hotovo.";
        }
        catch (OperationCanceledException)
        {
            Log("Ověření/oprava byla zrušena.");
            StatusText = "Zrušeno.";
        }
        catch (Exception ex)
        {
            Log("Chyba: " + ex.Message);
            System.Windows.MessageBox.Show(
                ex.Message,
                "Chyba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _updateCts?.Dispose();
            _updateCts = null;
            _pauseSource = null;

            OverallProgress = 0;
            CurrentFileProgress = 0;
            CurrentFileProgressText = "";
            OverallProgressText = "";
            DownloadSpeedText = "";

            CanInteract = true;
            IsUpdating = false;
            IsPaused = false;

            RefreshPrereqs();
        }
    }

    /// <summary>
    /// The flag only chooses the status and log wording. BeginInvoke queues the shutdown rather
    /// than running it inline, so the calling method, including its finally block, completes before
    /// the application exits.
    /// </summary>
    private void HandleScheduledSelfUpdate(bool launchGameAfterUpdate)
    {
        StatusText = launchGameAfterUpdate
            ? "Aktualizuji patcher… Po dokončení se hra spustí automaticky."
            : "Aktualizuji patcher… Po dokončení se patcher znovu spustí.";

        Log(launchGameAfterUpdate
            ? "Patcher potřebuje restart kvůli vlastní aktualizaci. Po dokončení se hra spustí automaticky."
            : "Patcher potřebuje restart kvůli vlastní aktualizaci. Po dokončení se znovu spustí.");

        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            System.Windows.Application.Current.Shutdown();
        });
    }

    /// <summary>
    /// Runs synchronously and does not change CanInteract. Launch errors are logged and shown
    /// rather than propagated.
    /// </summary>
    private void OpenSettings()
    {
        try
        {
            Log("Spouštím nastaveni.exe");
            var launcher = new GameLauncher(_gameDir);
            launcher.Launch(_cfg.SettingsExe);
        }
        catch (Exception ex)
        {
            Log("Chyba: " + ex.Message);
            System.Windows.MessageBox.Show(
                ex.Message,
                "Chyba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The three install methods share one shape: disable interaction, await the installer with
    /// CancellationToken.None, report that it started, and in finally re-enable interaction and
    /// re-probe so the status panel and install buttons update.
    /// </summary>
    private async Task InstallDirectXAsync()
    {
        CanInteract = false;

        try
        {
            Log("Instalace DirectX 9…");
            StatusText = "Instaluji DirectX 9…";

            var svc = new PrerequisiteService(_gameDir, _cfg);
            await svc.InstallDirectX9Async(CancellationToken.None);

            Log("DirectX instalace spuštěna/dokončena.");
            System.Windows.MessageBox.Show(
                "Instalace DirectX byla spuštěna. Po dokončení zkuste znovu spustit hru.",
                "DirectX",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log("Chyba DirectX: " + ex.Message);
            System.Windows.MessageBox.Show(
                ex.Message,
                "DirectX – chyba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            CanInteract = true;
            RefreshPrereqs();
        }
    }

    private async Task InstallVcRedistAsync()
    {
        CanInteract = false;

        try
        {
            Log("Instalace VC++ 2015-2022 (v14x, x86)…");
            StatusText = "Instaluji VC++ 2015-2022…";

            var svc = new PrerequisiteService(_gameDir, _cfg);
            await svc.InstallVcRedistAsync(CancellationToken.None);

            Log("VC++ 2015-2022 instalace spuštěna/dokončena.");
            System.Windows.MessageBox.Show(
                "Instalace VC++ 2015-2022 byla spuštěna. Po dokončení zkuste znovu spustit hru.",
                "VC++ 2015-2022",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log("Chyba VC++ 2015-2022: " + ex.Message);
            System.Windows.MessageBox.Show(
                ex.Message,
                "VC++ 2015-2022 – chyba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            CanInteract = true;
            RefreshPrereqs();
        }
    }

    private async Task InstallVc120RedistAsync()
    {
        CanInteract = false;

        try
        {
            Log("Instalace VC++ 2013 (v120, x86)…");
            StatusText = "Instaluji VC++ 2013…";

            var svc = new PrerequisiteService(_gameDir, _cfg);
            await svc.InstallVc120RedistAsync(CancellationToken.None);

            Log("VC++ 2013 instalace spuštěna/dokončena.");
            System.Windows.MessageBox.Show(
                "Instalace VC++ 2013 byla spuštěna. Pokud hra hlásila MSVCR120.dll nebo MSVCP120.dll, po dokončení zkuste hru znovu spustit.",
                "VC++ 2013",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log("Chyba VC++ 2013: " + ex.Message);
            System.Windows.MessageBox.Show(
                ex.Message,
                "VC++ 2013 – chyba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            CanInteract = true;
            RefreshPrereqs();
        }
    }

    /// <summary>
    /// Empty when the file size is unknown (total ≤ 0). For example, 1572864 of 3145728 bytes at
    /// 50% with a 75-second ETA gives "1.5 MB / 3 MB (50%) • ETA 01:15". Decimal separators follow
    /// the current culture.
    /// </summary>
    private static string BuildCurrentFileProgressText(UpdateProgress p)
    {
        if (p.CurrentFileBytesTotal <= 0)
            return "";

        var done = FormatBytes(p.CurrentFileBytesDone);
        var total = FormatBytes(p.CurrentFileBytesTotal);

        var eta = p.CurrentFileEta.HasValue
            ? $" • ETA {FormatEta(p.CurrentFileEta)}"
            : "";

        return $"{done} / {total} ({p.CurrentFilePercent:0.#}%){eta}";
    }

    /// <summary>
    /// Same format as the per-file text, but built from the whole run's byte counts, percent and
    /// ETA.
    /// </summary>
    private static string BuildOverallProgressText(UpdateProgress p)
    {
        if (p.BytesTotal <= 0)
            return "";

        var done = FormatBytes(p.BytesDone);
        var total = FormatBytes(p.BytesTotal);

        var eta = p.OverallEta.HasValue
            ? $" • ETA {FormatEta(p.OverallEta)}"
            : "";

        return $"{done} / {total} ({p.Percent:0.#}%){eta}";
    }

    /// <summary>
    /// Negative input is shown as 0. The value is divided by 1024 until it falls below 1024 or
    /// reaches TB. Values below 1 KB print as an exact integer: 1023 gives "1023 B" and 1536 gives
    /// "1.5 KB". Anything larger than TB stays in TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 0)
            bytes = 0;

        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0
            ? $"{bytes} {units[unitIndex]}"
            : $"{value:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// Non-positive speeds print "0 B/s". Below 1 KB/s the value is rounded to a whole number, so
    /// 512.7 gives "513 B/s"; larger values get up to two decimals, so 2621440 gives "2.5 MB/s".
    /// </summary>
    private static string FormatSpeed(double bytesPerSecond)
    {
        if (bytesPerSecond <= 0)
            return "0 B/s";

        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytesPerSecond;
        int unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0
            ? $"{value:0} {units[unitIndex]}/s"
            : $"{value:0.##} {units[unitIndex]}/s";
    }

    /// <summary>
    /// Negative ETAs are shown as 00:00, and the hours field is added only from one hour up and
    /// counts whole days too; for example, 75 seconds gives "01:15" and 25 hours "25:00:00".
    /// </summary>
    private static string FormatEta(TimeSpan? eta)
    {
        // Callers pass only values that have a value, so this dash is reached only by a direct
        // null call.
        if (!eta.HasValue)
            return "—";

        var value = eta.Value;
        if (value < TimeSpan.Zero)
            value = TimeSpan.Zero;

        // TotalHours is truncated to whole hours, so 5400 seconds gives "01:30:00".
        if (value.TotalHours >= 1)
            return $@"{(int)value.TotalHours:00}:{value:mm\:ss}";

        // Under one hour only minutes and seconds are shown, the largest being "59:59".
        return value.ToString(@"mm\:ss");
    }
}
