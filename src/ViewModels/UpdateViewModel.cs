/*
 * Checks for a newer release and installs it. CheckForUpdateAsync asks the GitHub service for the
 * latest release, keeps its tag and download URL, and compares the tag with the local short
 * version to set IsUpdateAvailable. StartUpdateCommand then downloads the installer from the
 * stored URL to a fixed file in the temp folder, runs it with silent switches and shuts down the
 * desktop application. Progress and outcome are reported through StatusMessage, DownloadProgress
 * and the busy flags, and both methods turn failures into status text instead of letting
 * exceptions escape.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using MultiTables.Services;
using MultiTables.i18n;

namespace MultiTables.ViewModels;

public class UpdateViewModel : ViewModelBase
{
    private readonly GitHubApiService _githubApiService;
    private readonly IFileDownloaderService _fileDownloaderService;
    
    private string _statusMessage = Strings.UpdateStatusMessage_Ready;
    private string? _latestVersion;
    private string? _downloadUrl;
    private readonly string _currentLocalVersion;

    private bool _isCheckingUpdate;
    private bool _isUpdateAvailable;
    private double _downloadProgress;
    private bool _isInstallRunning;

    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public bool IsCheckingUpdate
    {
        get => _isCheckingUpdate;
        set => this.RaiseAndSetIfChanged(ref _isCheckingUpdate, value);
    }

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        set => this.RaiseAndSetIfChanged(ref _isUpdateAvailable, value);
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        set => this.RaiseAndSetIfChanged(ref _downloadProgress, value);
    }

    public bool IsInstallRunning
    {
        get => _isInstallRunning;
        set => this.RaiseAndSetIfChanged(ref _isInstallRunning, value);
    }

    public ReactiveCommand<Unit, Unit> CheckUpdateCommand { get; }
    public ReactiveCommand<Unit, Unit> StartUpdateCommand { get; }

    public UpdateViewModel(GitHubApiService githubApiService, IFileDownloaderService fileDownloaderService)
    {
        _githubApiService = githubApiService;
        _fileDownloaderService = fileDownloaderService;
        _currentLocalVersion = VersionHelper.GetShortVersion();

        CheckUpdateCommand = ReactiveCommand.CreateFromTask(async () => await CheckForUpdateAsync());

        StartUpdateCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Nothing happens until a check has stored a download URL.
            if (!string.IsNullOrEmpty(_downloadUrl))
            {
                await StartUpdateProcessAsync(_latestVersion!, _downloadUrl, Path.Combine(Path.GetTempPath(), "CylavioTapeSetup.exe"));
            }
        });
    }

    public async Task CheckForUpdateAsync()
    {
        StatusMessage = Strings.UpdateStatusMessage_Connecting;
        IsCheckingUpdate = true;
        // This is cleared first, so a check that fails or is still running never leaves an earlier
        // "available" result showing.
        IsUpdateAvailable = false;

        try
        {
            var update = await _githubApiService.GetLatestReleaseInfoAsync();
            if (update != null)
            {
                _latestVersion = update.Value.TagName;
                _downloadUrl = update.Value.DownloadUrl;
            }
            else
            {
                // A check that finds no release keeps nothing from an earlier one.
                (_latestVersion, _downloadUrl) = (null, null);
            }

            // An empty or missing tag is reported as a connection error, whether the service
            // returned nothing or a release without a tag.
            if (string.IsNullOrEmpty(_latestVersion))
            {
                StatusMessage = Strings.UpdateStatusMessage_ConnectionError;
                return;
            }

            if (IsVersionNewer(_latestVersion, _currentLocalVersion))
            {
                IsUpdateAvailable = true;
                StatusMessage = $"{Strings.UpdateStatusMessage_UpdateReady} {Strings.Version} {_latestVersion}";
            }
            else
            {
                IsUpdateAvailable = false;
                StatusMessage = Strings.UpdateStatusMessage_LastAlready + " (" + _currentLocalVersion + ")";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = Strings.Error + " " + ex.Message;
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    public async Task StartUpdateProcessAsync(string version, string downloadUrl, string installerPath)
    {
        // IsInstallRunning stops a second run from starting while one is in progress, for example
        // after a repeated click during a download. It is reset in finally on every exit path,
        // including the early returns.
        if (IsInstallRunning) return;
        IsInstallRunning = true;

        StatusMessage = Strings.UpdateStatusMessage_Starting;
        DownloadProgress = 0;

        try
        {
            // A leftover installer from an earlier run is removed first, so the later existence
            // check reflects this download only.
            if (File.Exists(installerPath)) File.Delete(installerPath);

            StatusMessage = Strings.UpdateStatusMessage_Downloading + " " + (version ?? "...") + "...";
            
            // Each value from the callback goes straight to DownloadProgress; 100 is set
            // explicitly once the download succeeds.
            var success = await _fileDownloaderService.DownloadFileAsync(downloadUrl, installerPath, progress =>
            {
                DownloadProgress = progress;
            });

            if (!success)
            {
                StatusMessage = Strings.UpdateStatusMessage_DownloadingError;
                return;
            }

            await Task.Delay(500);
            StatusMessage = Strings.UpdateStatusMessage_Installing;
            DownloadProgress = 100;

            if (!File.Exists(installerPath))
            {
                StatusMessage = Strings.UpdateStatusMessage_FileNotFound;
                return;
            }

            // The application shuts down only after this call returns, and only under a classic
            // desktop lifetime.
            await _fileDownloaderService.RunInstallerAsync(installerPath, "/S /SILENT /VERYSILENT /SUPPRESSMSGBOXES /NORESTART");
            
            // Завершаем текущее приложение
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = Strings.UpdateStatusMessage_Error + " " + ex.Message;
        }
        finally
        {
            IsInstallRunning = false;
        }
    }

    /// <summary>
    /// Compares the dot-separated parts as integers from the left, and a part that is not a plain
    /// integer counts as 0. For example, 1.2.10 is newer than 1.2.9 at the third part, and 1.3 is
    /// newer than 1.2.5 at the second. When all shared parts match, the longer string wins, so
    /// 1.2.0 is newer than 1.2, but 1.2 is not newer than 1.2.0.
    /// </summary>
    private bool IsVersionNewer(string newVersion, string currentVersion)
    {
        var newParts = newVersion.Split('.');
        var curParts = currentVersion.Split('.');
        
        for (int i = 0; i < Math.Min(newParts.Length, curParts.Length); i++)
        {
            int newVal = int.TryParse(newParts[i], out int n) ? n : 0;
            int curVal = int.TryParse(curParts[i], out int c) ? c : 0;
            
            if (newVal > curVal) return true;
            if (newVal < curVal) return false;
        }
        return newParts.Length > curParts.Length;
    }
}
