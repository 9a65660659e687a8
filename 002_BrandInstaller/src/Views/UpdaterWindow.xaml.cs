/*
 * Runs an update in a single window with no user navigation. Once loaded it awaits the optional
 * beforeStart delegate, validates the progress page and advances to run the update. If navigation
 * is still allowed it pauses briefly, advances once more, then shuts the app down. Closing the
 * window cancels the shared token, and RequestShutdown lets only the first exit code through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrandInstaller.Infrastructure;
using BrandInstaller.ViewModels;

namespace BrandInstaller.Views;

public partial class UpdaterWindow : Window
{
    /// <summary>
    /// After a successful update step the window stays for 1.5 seconds, so the completed state is
    /// visible before the final advance.
    /// </summary>
    private static readonly TimeSpan CompletionLinger = TimeSpan.FromSeconds(1.5);

    private readonly ProgressPageViewModel _viewModel;
    private readonly Func<CancellationToken, Task>? _beforeStart;
    /// <summary>
    /// Set on the first RequestShutdown; Shutdown closing this window fires OnClosed, which must
    /// not issue a second shutdown with a different code.
    /// </summary>
    private bool _shutdownRequested;
    private readonly CancellationTokenSource _cts = new();

    public UpdaterWindow(ProgressPageViewModel viewModel, Func<CancellationToken, Task>? beforeStart)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _beforeStart = beforeStart;
        DataContext = viewModel;
        BrandLogo.Source = App.LoadEmbeddedImage("logo.png");

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// An async void event handler, so every exception is caught inside; nothing may escape to the
    /// dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_beforeStart is not null)
            {
                await _beforeStart(_cts.Token);
            }

            await _viewModel.ExecutePageValidationAsync(_cts.Token);
            if (_viewModel.CanNavigate)
            {
                await _viewModel.NavigateNextAsync();
            }
            else
            {
                // A failed validation ends the app with the view model's own failure code, without
                // running the update.
                RequestShutdown(_viewModel.FailureExitCode);
                return;
            }

            // The final linger and advance happen only if navigation is still allowed after the
            // update step.
            if (_viewModel.CanNavigate)
            {
                await Task.Delay(CompletionLinger, _cts.Token);
                await _viewModel.NavigateNextAsync();
            }

            RequestShutdown(ExitCodes.Success);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, for example from closing the window mid-wait, is treated as a normal
            // exit; if OnClosed already requested shutdown, its code stands.
            RequestShutdown(ExitCodes.Success);
        }
        catch (Exception ex)
        {
            _viewModel.ProgressTitle = "Update failed";
            _viewModel.Failed = true;
            _viewModel.ProgressMessage = ex.Message;
            _viewModel.AddProgressLogMessage($"[{DateTime.Now:HH:mm:ss}] Unhandled error: {ex}");
            // If the view model still holds Success, it is replaced with InstallFailed, so an
            // unexpected exception never exits as Success.
            RequestShutdown(_viewModel.FailureExitCode == ExitCodes.Success ? ExitCodes.InstallFailed : _viewModel.FailureExitCode);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Cancelling stops a pending beforeStart wait, validation or linger delay in OnLoaded.
        _cts.Cancel();
        RequestShutdown(_viewModel.FailureExitCode);
    }

    private void RequestShutdown(ExitCodes exitCode)
    {
        if (_shutdownRequested)
        {
            return;
        }

        _shutdownRequested = true;
        System.Windows.Application.Current.Shutdown((int)exitCode);
    }
}
