/*
 * Runs the uninstall page. The constructor resolves the page texts from the brand strings once,
 * and the single command runs the uninstall pipeline with the user's local-data choice, copying
 * each progress report into the percentage and status text. IsUninstalling and IsComplete decide
 * when the command may run. The outcome goes into ResultMessage: either the success text with
 * optional reboot and shell-restart notes, or the exception message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;
using BrandInstaller.Services.Interfaces;

namespace BrandInstaller.ViewModels;

/// <summary>
///     ViewModel for the uninstall wizard page: confirmation text, the optional
///     'remove local data' checkbox and the uninstall pipeline progress.
/// </summary>
public class UninstallPageViewModel : ViewModelBase
{
    private readonly BrandConfig _config;
    private readonly IUninstallationPipeline _uninstallPipeline;

    private string _heading = string.Empty;
    private string _body = string.Empty;
    private bool _removeLocalData;
    private string _removeLocalDataLabel = string.Empty;
    private string _uninstallButtonText = string.Empty;
    private bool _isUninstalling;
    private bool _isComplete;
    private int _progressPercentage;
    private string _statusText = string.Empty;
    private string _resultMessage = string.Empty;

    public UninstallPageViewModel(BrandConfig config, IUninstallationPipeline uninstallPipeline)
    {
        _config = config;
        _uninstallPipeline = uninstallPipeline;

        Heading = config.ResolveTemplate(config.Strings.UninstallHeading);
        Body = config.ResolveTemplate(config.Strings.UninstallBody);
        RemoveLocalDataLabel = config.ResolveTemplate(config.Strings.RemoveLocalDataLabel);
        // Unlike the other texts, the button label is used as configured, without template
        // resolution.
        UninstallButtonText = config.Strings.UninstallButton;

        // Enabled only while no run is active and none has succeeded; a failed run leaves
        // IsComplete false, so the user can start it again.
        UninstallCommand = new AsyncRelayCommand(
            ExecuteUninstallAsync,
            () => !IsUninstalling && !IsComplete);
    }

    public string Heading
    {
        get => _heading;
        set => SetProperty(ref _heading, value);
    }

    public string Body
    {
        get => _body;
        set => SetProperty(ref _body, value);
    }

    public bool RemoveLocalData
    {
        get => _removeLocalData;
        set => SetProperty(ref _removeLocalData, value);
    }

    public string RemoveLocalDataLabel
    {
        get => _removeLocalDataLabel;
        set => SetProperty(ref _removeLocalDataLabel, value);
    }

    public string UninstallButtonText
    {
        get => _uninstallButtonText;
        set => SetProperty(ref _uninstallButtonText, value);
    }

    public bool IsUninstalling
    {
        get => _isUninstalling;
        set => SetProperty(ref _isUninstalling, value);
    }

    public bool IsComplete
    {
        get => _isComplete;
        set => SetProperty(ref _isComplete, value);
    }

    public int ProgressPercentage
    {
        get => _progressPercentage;
        set => SetProperty(ref _progressPercentage, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string ResultMessage
    {
        get => _resultMessage;
        set => SetProperty(ref _resultMessage, value);
    }

    public ICommand UninstallCommand { get; }

    private async Task ExecuteUninstallAsync(CancellationToken ct)
    {
        IsUninstalling = true;
        ProgressPercentage = 0;
        StatusText = string.Empty;

        // Reports are applied as they come, with no step mapping, and Progress<T> raises them on
        // the context captured here.
        var progress = new Progress<InstallProgress>(report =>
        {
            ProgressPercentage = report.Percentage;
            StatusText = report.StatusText;
        });

        try
        {
            // The checkbox value is read once at start, so toggling it during the run has no
            // effect on this run.
            var result = await _uninstallPipeline.ExecuteAsync(RemoveLocalData, progress, ct);
            IsComplete = true;

            var message = _config.ResolveTemplate(_config.Strings.UninstallSuccess);
            // Each note is added only when its condition holds and its configured string is not
            // blank; with a pending reboot and both notes configured, the message has three lines.
            if (result.RequiresReboot && !string.IsNullOrWhiteSpace(_config.Strings.UninstallRestartNote))
            {
                message += Environment.NewLine + _config.ResolveTemplate(_config.Strings.UninstallRestartNote);
            }

            if (result.ShellRestartFailed && !string.IsNullOrWhiteSpace(_config.Strings.UninstallExplorerRestartNote))
            {
                message += Environment.NewLine
                           + _config.ResolveTemplate(_config.Strings.UninstallExplorerRestartNote);
            }

            ResultMessage = message;
        }
        catch (Exception exception)
        {
            // Every failure, cancellation included, shows only the exception message, and
            // IsComplete stays false.
            ResultMessage = exception.Message;
        }
        finally
        {
            // Cleared on every path, so the command's predicate allows another attempt after a
            // failure.
            IsUninstalling = false;
        }
    }
}
