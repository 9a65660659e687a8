using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;
using BrandInstaller.Services.Interfaces;

namespace BrandInstaller.ViewModels;

/// <summary>
///     ViewModel for the progress wizard page: runs the install/update pipeline and shows
///     step-by-step progress. Failures are reported via <see cref="HasError"/> and
///     <see cref="FailureExitCode"/>.
/// </summary>
public class ProgressPageViewModel : ViewModelBase
{
    /// <summary>
    ///     How long a phase may stay indeterminate before the slow-phase note is shown.
    /// </summary>
    private static readonly TimeSpan SlowPhaseNoteDelay = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Configuration source for every heading, step label and note text resolved by this page.
    /// </summary>
    private readonly BrandConfig _config;
    private readonly IInstallationPipeline _installPipeline;
    private readonly IUpdatePipeline _updatePipeline;
    private readonly IRollbackJournal _rollbackJournal;
    private readonly IRegistryService _registry;

    private string _heading = string.Empty;
    private string _subHeading = string.Empty;
    private int _progressPercentage;
    private string _statusText = string.Empty;
    private bool _isIndeterminate;
    private string _slowPhaseNote = string.Empty;
    private bool _isComplete;
    private bool _hasError;
    private string _errorMessage = string.Empty;
    private bool _showRollbackButton = true;
    private bool _showCloseButton;

    private InstallerMode _mode;
    private bool _prepared;
    private bool _hasWaitStep;
    private string _installPath = string.Empty;
    private CancellationTokenSource? _slowPhaseCts;
    private bool _canNavigate;
    private CancellationToken _navigationToken;

    public ProgressPageViewModel(
        BrandConfig config,
        IInstallationPipeline installPipeline,
        IUpdatePipeline updatePipeline,
        IRollbackJournal rollbackJournal,
        IRegistryService registry)
    {
        _config = config;
        _installPipeline = installPipeline;
        _updatePipeline = updatePipeline;
        _rollbackJournal = rollbackJournal;
        _registry = registry;

        Steps = new ObservableCollection<ProgressStepItem>();
        // Retry and Rollback are only executable while a failure is shown.
        RetryCommand = new AsyncRelayCommand(RetryAsync, () => HasError);
        RollbackCommand = new AsyncRelayCommand(RollbackAsync, () => HasError);
        CloseCommand = new RelayCommand(() => Application.Current.MainWindow?.Close());
    }

    public string Heading
    {
        get => _heading;
        set => SetProperty(ref _heading, value);
    }

    /// <summary>Update mode only: note with the currently installed version.</summary>
    public string SubHeading
    {
        get => _subHeading;
        set => SetProperty(ref _subHeading, value);
    }

    /// <summary>Overall percentage (0-100) across the whole wizard run, including the "Waiting" step.</summary>
    public int ProgressPercentage
    {
        get => _progressPercentage;
        set => SetProperty(ref _progressPercentage, value);
    }

    /// <summary>Current sub-step text shown under the progress bar.</summary>
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>True while a pipeline step reports indeterminate progress (endless bar animation).</summary>
    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        set => SetProperty(ref _isIndeterminate, value);
    }

    /// <summary>
    ///     Reassurance note under the progress bar, shown only while a phase stays
    ///     indeterminate for more than <see cref="SlowPhaseNoteDelay"/>. Empty otherwise.
    /// </summary>
    public string SlowPhaseNote
    {
        get => _slowPhaseNote;
        set => SetProperty(ref _slowPhaseNote, value);
    }

    /// <summary>Set to true after a successful pipeline run.</summary>
    public bool IsComplete
    {
        get => _isComplete;
        set => SetProperty(ref _isComplete, value);
    }

    public bool HasError
    {
        get => _hasError;
        set => SetProperty(ref _hasError, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>Rollback is not offered in update mode.</summary>
    public bool ShowRollbackButton
    {
        get => _showRollbackButton;
        private set => SetProperty(ref _showRollbackButton, value);
    }

    /// <summary>Only update mode offers a Close button.</summary>
    public bool ShowCloseButton
    {
        get => _showCloseButton;
        private set => SetProperty(ref _showCloseButton, value);
    }

    /// <summary>Exit code the installer should return after a failure (success value until then).</summary>
    public ExitCodes FailureExitCode { get; private set; }

    public ObservableCollection<ProgressStepItem> Steps { get; }

    public ICommand RetryCommand { get; }

    public ICommand RollbackCommand { get; }

    public ICommand CloseCommand { get; }

    // ---- Updater window (UpdaterWindow drives this page without the wizard) ----

    /// <summary>Updater window: title above the progress (the page heading).</summary>
    public string ProgressTitle
    {
        get => Heading;
        set => Heading = value;
    }

    /// <summary>Updater window: message under the progress bar (the status text).</summary>
    public string ProgressMessage
    {
        get => StatusText;
        set => StatusText = value;
    }

    /// <summary>Updater window: the run failed (the page's error state).</summary>
    public bool Failed
    {
        get => HasError;
        set => HasError = value;
    }

    /// <summary>Updater window: timestamped lines about the run.</summary>
    public ObservableCollection<string> ProgressLog { get; } = new();

    /// <summary>True when <see cref="NavigateNextAsync"/> has a next step to go to.</summary>
    public bool CanNavigate
    {
        get => _canNavigate;
        private set => SetProperty(ref _canNavigate, value);
    }

    public void AddProgressLogMessage(string message) => ProgressLog.Add(message);

    /// <summary>
    ///     Updater window: checks that there is an installation to update before the run starts;
    ///     otherwise the page fails with <see cref="ExitCodes.AppNotInstalled"/>.
    /// </summary>
    public Task ExecutePageValidationAsync(CancellationToken ct)
    {
        _navigationToken = ct;
        _installPath = _registry.ReadInstallPathFromRegistry() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(_installPath) || !System.IO.Directory.Exists(_installPath))
        {
            HasError = true;
            FailureExitCode = ExitCodes.AppNotInstalled;
            ErrorMessage = _config.Application.DisplayName + " is not installed on this computer.";
        }

        CanNavigate = !HasError;
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Updater window: the first call runs the update and throws when it failed (cancellation as
    ///     <see cref="OperationCanceledException"/>); the call after success shows the completion
    ///     text, the last step.
    /// </summary>
    public async Task NavigateNextAsync()
    {
        if (IsComplete)
        {
            Heading = _config.ResolveTemplate(_config.Strings.UpdateCompletionHeading);
            StatusText = _config.ResolveTemplate(_config.Strings.UpdateCompletionBody);
            CanNavigate = false;
            return;
        }

        await StartAsync(InstallerMode.Updater, _installPath, _navigationToken);
        CanNavigate = IsComplete;
        if (HasError)
        {
            throw FailureExitCode == ExitCodes.UserCancelled
                ? new OperationCanceledException(ErrorMessage)
                : new PipelineException(FailureExitCode, ErrorMessage);
        }
    }

    /// <summary>Update mode lists one extra leading 'Waiting' step, so core steps start at index 1.</summary>
    private int StepOffset => _hasWaitStep ? 1 : 0;

    /// <summary>
    ///     Builds the step list from <c>Config.Strings.ProgressSteps</c> (plus a leading
    ///     'Waiting' step when waiting for the app), before <see cref="StartAsync"/>.
    /// </summary>
    public void Prepare(InstallerMode mode, bool waitingForApp)
    {
        _mode = mode;
        _hasWaitStep = waitingForApp;
        _prepared = true;
        ResetRunState();

        Heading = mode == InstallerMode.Updater
            ? _config.ResolveTemplate(_config.Strings.UpdateProgressHeading)
            : _config.ResolveTemplate(_config.Strings.ProgressHeading);
        SubHeading = mode == InstallerMode.Updater ? InstalledVersionNote() : string.Empty;

        Steps.Clear();
        if (_hasWaitStep)
        {
            Steps.Add(new ProgressStepItem { Text = _config.ResolveTemplate(_config.Strings.UpdateWaitingStep) });
        }

        foreach (var step in _config.Strings.ProgressSteps)
        {
            Steps.Add(new ProgressStepItem { Text = _config.ResolveTemplate(step) });
        }

        // In update mode the page starts already showing the indeterminate 'Waiting' phase, so the
        // slow-phase timer runs while waiting for the app.
        if (_hasWaitStep)
        {
            Steps[0].State = StepState.InProgress;
            SetPhase(Steps[0].Text, indeterminate: true);
        }
    }

    /// <summary>
    ///     Runs the install or update pipeline for the given mode and install path, driving
    ///     the step list and progress bar. Cancellation/error are reported via
    ///     <see cref="HasError"/> and <see cref="FailureExitCode"/>.
    /// </summary>
    public async Task StartAsync(InstallerMode mode, string installPath, CancellationToken ct)
    {
        // A run without Prepare, or with a different mode, rebuilds the step list with no
        // 'Waiting' step; otherwise the prepared list, including a 'Waiting' step, is kept.
        if (!_prepared || mode != _mode)
        {
            Prepare(mode, waitingForApp: false);
        }
        else
        {
            ResetRunState();
        }

        _installPath = installPath;

        for (var i = 0; i < Steps.Count; i++)
        {
            // On retry every step is reset, but a leading 'Waiting' step stays completed because
            // the app wait happened before the first run.
            Steps[i].State = _hasWaitStep && i == 0 ? StepState.Completed : StepState.Pending;
        }

        if (Steps.Count > StepOffset)
        {
            Steps[StepOffset].State = StepState.InProgress;
        }

        ProgressPercentage = ToOverallPercent(0);

        // Progress<T> captures the current synchronization context, so when started on the UI
        // thread these callbacks run there and can touch the bound collection.
        var progress = new Progress<InstallProgress>(report =>
        {
            ProgressPercentage = ToOverallPercent(report.Percentage);
            SetPhase(report.StatusText, report.Indeterminate);

            // Pipeline step indices are shifted past the optional 'Waiting' step; negative indices
            // mark in-step progress and only update the bar and status.
            var stepIndex = report.StepIndex + StepOffset;
            if (report.StepIndex < 0 || stepIndex >= Steps.Count)
            {
                return;
            }

            if (report.IsComplete)
            {
                Steps[stepIndex].State = StepState.Completed;
                // Completing a step marks the next one as in progress; the last step has no
                // successor.
                if (stepIndex + 1 < Steps.Count)
                {
                    Steps[stepIndex + 1].State = StepState.InProgress;
                }
            }
            else
            {
                Steps[stepIndex].State = StepState.InProgress;
            }
        });

        try
        {
            if (mode == InstallerMode.Updater)
            {
                await _updatePipeline.ExecuteAsync(progress, ct);
            }
            else
            {
                await _installPipeline.ExecuteAsync(installPath, progress, ct);
            }

            IsComplete = true;
        }
        catch (OperationCanceledException)
        {
            HasError = true;
            FailureExitCode = ExitCodes.UserCancelled;
            ErrorMessage = "Operation was cancelled.";
            MarkCurrentStepFailed();
        }
        catch (Exception exception)
        {
            HasError = true;
            // Errors that are not PipelineException have no exit code of their own and fall back
            // to MetadataInconsistent.
            FailureExitCode = exception is PipelineException pipelineException
                ? pipelineException.ExitCode
                : ExitCodes.MetadataInconsistent;
            ErrorMessage = exception.Message;
            MarkCurrentStepFailed();
        }
        finally
        {
            // Whatever the outcome, the endless animation and any pending slow-phase note are
            // cleared.
            IsIndeterminate = false;
            CancelSlowPhaseNote();
        }
    }

    private void ResetRunState()
    {
        IsComplete = false;
        HasError = false;
        ErrorMessage = string.Empty;
        ProgressPercentage = 0;
        FailureExitCode = ExitCodes.Success;
        // Button visibility depends on _mode, so ResetRunState must run after _mode is set in
        // Prepare.
        ShowRollbackButton = _mode != InstallerMode.Updater;
        ShowCloseButton = _mode == InstallerMode.Updater;
        SetPhase(string.Empty, indeterminate: false);
    }

    /// <summary>Maps the pipeline percentage to the whole run, counting a leading 'Waiting' step if present.</summary>
    private int ToOverallPercent(int pipelinePercent)
    {
        if (!_hasWaitStep)
        {
            return pipelinePercent;
        }

        // One extra leading 'Waiting' step: its weight is one pipeline step out of the whole run.
        var pipelineSteps = Math.Max(_config.Strings.ProgressSteps.Count, 1);
        // Example with 4 pipeline steps: pipeline 0% gives (1+0)/5 = 20%, 50% gives (1+2)/5 = 60%,
        // 100% gives 5/5 = 100%, so the finished 'Waiting' step already counts as one fifth.
        return Math.Clamp(
            (int)Math.Round((1 + (pipelinePercent / 100d) * pipelineSteps) / (pipelineSteps + 1) * 100d),
            0, 100);
    }

    /// <summary>
    ///     Applies the phase state and keeps the 20-seconds reassurance timer in sync:
    ///     every change restarts the timer and hides the note; while <paramref name="indeterminate"/>
    ///     holds for the whole delay, the note appears.
    /// </summary>
    private void SetPhase(string statusText, bool indeterminate)
    {
        // Only a real change of text or mode restarts the timer, so repeated identical reports
        // during a long phase let the note still appear after the delay.
        var phaseChanged = statusText != StatusText || indeterminate != IsIndeterminate;
        StatusText = statusText;
        IsIndeterminate = indeterminate;
        if (!phaseChanged)
        {
            return;
        }

        CancelSlowPhaseNote();
        if (indeterminate)
        {
            ScheduleSlowPhaseNote();
        }
    }

    private void CancelSlowPhaseNote()
    {
        // Cancel before Dispose so a pending Task.Delay ends with OperationCanceledException
        // instead of running on.
        _slowPhaseCts?.Cancel();
        _slowPhaseCts?.Dispose();
        _slowPhaseCts = null;
        SlowPhaseNote = string.Empty;
    }

    /// <summary>
    /// async void because SetPhase fires the timer without awaiting it; every exception except
    /// cancellation would surface on the dispatcher.
    /// </summary>
    private async void ScheduleSlowPhaseNote()
    {
        // The field is replaced before awaiting so a later SetPhase can cancel exactly this timer;
        // the local copy lets the continuation tell whether it is still the current one.
        var cts = _slowPhaseCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(SlowPhaseNoteDelay, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Still the current phase -> the phase ran longer than the delay.
        if (ReferenceEquals(cts, _slowPhaseCts))
        {
            SlowPhaseNote = _config.ResolveTemplate(_config.Strings.SlowStepNote);
        }
    }

    /// <summary>
    /// Any failure reading the installed version, or an empty value, yields no subheading rather
    /// than an error.
    /// </summary>
    private string InstalledVersionNote()
    {
        string installedVersion;
        try
        {
            installedVersion = _registry.ReadInstalledVersion();
        }
        catch (Exception)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(installedVersion))
        {
            return string.Empty;
        }

        return _config.ResolveTemplate(_config.Strings.UpdateInstalledVersionNote)
            .Replace("{installedVersion}", installedVersion);
    }

    /// <summary>
    /// Only the first in-progress step is marked failed; if none is in progress no step changes.
    /// </summary>
    private void MarkCurrentStepFailed()
    {
        foreach (var step in Steps)
        {
            if (step.State == StepState.InProgress)
            {
                step.State = StepState.Failed;
                return;
            }
        }
    }

    private async Task RetryAsync(CancellationToken ct)
    {
        // Retry reuses the last mode and install path from the failed run.
        await StartAsync(_mode, _installPath, ct);
    }

    private async Task RollbackAsync(CancellationToken ct)
    {
        // Clearing the error state disables Retry and Rollback while the rollback runs.
        HasError = false;
        ErrorMessage = string.Empty;
        StatusText = _config.ResolveTemplate(_config.Strings.RollbackMessage);
        try
        {
            await _installPipeline.RollbackAsync(ct);
            ShowRollbackButton = false;
            StatusText = "Rollback completed.";
        }
        catch (Exception exception)
        {
            HasError = true;
            ErrorMessage = exception is OperationCanceledException
                ? "Operation was cancelled."
                : exception.Message;
        }
    }
}
