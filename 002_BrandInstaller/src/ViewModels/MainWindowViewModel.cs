/*
 * Drives the wizard window: Initialize builds an ordered list of page view models and matching
 * step indicators for the mode, then shows the first page. Back and Next move an index through
 * that list, and each change of CurrentPage recomputes which navigation buttons are shown and
 * enabled. Entering the progress page starts the work with a fresh cancellation token, and once it
 * reports completion the wizard moves on by itself. Cancel and Finish both end the application
 * with an exit code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace BrandInstaller.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    private readonly BrandConfig _config;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Position of CurrentPage within _pages. It must be updated before CurrentPage is assigned,
    /// because the setter's button logic reads it.
    /// </summary>
    private int _currentPageIndex;
    private InstallerMode _mode;
    /// <summary>
    /// Null until the progress page is first entered; a fresh source is made for each run.
    /// </summary>
    private CancellationTokenSource? _cts;

    private ViewModelBase? _currentPage;
    public ViewModelBase? CurrentPage
    {
        get => _currentPage;
        set
        {
            // Buttons are recomputed only when SetProperty reports that the page actually changed.
            if (SetProperty(ref _currentPage, value))
                UpdateButtonState();
        }
    }

    private List<ViewModelBase> _pages = new();

    private bool _canGoBack;
    public bool CanGoBack
    {
        get => _canGoBack;
        private set => SetProperty(ref _canGoBack, value);
    }

    private bool _canGoNext;
    public bool CanGoNext
    {
        get => _canGoNext;
        private set => SetProperty(ref _canGoNext, value);
    }

    private bool _showBackButton;
    public bool ShowBackButton
    {
        get => _showBackButton;
        private set => SetProperty(ref _showBackButton, value);
    }

    private bool _showNextButton;
    public bool ShowNextButton
    {
        get => _showNextButton;
        private set => SetProperty(ref _showNextButton, value);
    }

    private bool _showCancelButton;
    public bool ShowCancelButton
    {
        get => _showCancelButton;
        private set => SetProperty(ref _showCancelButton, value);
    }

    private bool _showFinishButton;
    public bool ShowFinishButton
    {
        get => _showFinishButton;
        private set => SetProperty(ref _showFinishButton, value);
    }

    private string _backText = string.Empty;
    public string BackText
    {
        get => _backText;
        set => SetProperty(ref _backText, value);
    }

    private string _nextText = string.Empty;
    public string NextText
    {
        get => _nextText;
        set => SetProperty(ref _nextText, value);
    }

    private string _cancelText = string.Empty;
    public string CancelText
    {
        get => _cancelText;
        set => SetProperty(ref _cancelText, value);
    }

    private string _finishText = string.Empty;
    public string FinishText
    {
        get => _finishText;
        set => SetProperty(ref _finishText, value);
    }

    private System.Windows.Media.ImageSource? _logoImage;
    public System.Windows.Media.ImageSource? LogoImage
    {
        get => _logoImage;
        set => SetProperty(ref _logoImage, value);
    }

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand FinishCommand { get; }

    public ObservableCollection<StepIndicator> Steps { get; } = new();

    public MainWindowViewModel(BrandConfig config, IServiceProvider serviceProvider)
    {
        _config = config;
        _serviceProvider = serviceProvider;

        BackText = config.Strings.BackButton;
        NextText = config.Strings.NextButton;
        CancelText = config.Strings.CancelButton;
        FinishText = config.Strings.FinishButton;

        // Next and Back are gated by CanGoNext and CanGoBack, which UpdateButtonState sets; Cancel
        // and Finish have no condition.
        NextCommand = new RelayCommand(GoNext, () => CanGoNext);
        BackCommand = new RelayCommand(GoBack, () => CanGoBack);
        CancelCommand = new RelayCommand(Cancel);
        FinishCommand = new RelayCommand(Finish);
    }

    public void Initialize(InstallerMode mode)
    {
        _mode = mode;
        // The page list must exist before the indicators are built, because their count is capped
        // by the number of pages.
        _pages = BuildPageList(mode);
        _currentPageIndex = 0;

        BuildStepIndicators(mode);

        if (_pages.Count > 0)
            CurrentPage = _pages[0];

        LogoImage = App.LoadEmbeddedImage("logo.png");
    }

    private void BuildStepIndicators(InstallerMode mode)
    {
        Steps.Clear();
        var titles = mode switch
        {
            InstallerMode.Installer => new[] { "Welcome", "License", "Location", "Install", "Done" },
            InstallerMode.Uninstall => new[] { "Uninstall" },
            _ => Array.Empty<string>()
        };

        // Math.Min keeps the loop within both arrays: five installer titles and five pages give
        // five steps, and a shorter page list gives fewer.
        for (var i = 0; i < Math.Min(titles.Length, _pages.Count); i++)
        {
            Steps.Add(new StepIndicator
            {
                Title = titles[i],
                IsActive = i == 0,
                IsCompleted = false
            });
        }
    }

    /// <summary>
    /// Marks the step at the current index as active and each earlier step as completed. At index
    /// 2, steps 0 and 1 are completed, step 2 is active, and steps 3 and 4 are neither.
    /// </summary>
    private void UpdateStepIndicators()
    {
        for (var i = 0; i < Steps.Count; i++)
        {
            Steps[i].IsActive = i == _currentPageIndex;
            Steps[i].IsCompleted = i < _currentPageIndex;
        }
    }

    /// <summary>
    /// Resolves each page from the service provider in wizard order. GetRequiredService throws if a
    /// type is not registered, and a mode without a case returns an empty list.
    /// </summary>
    private List<ViewModelBase> BuildPageList(InstallerMode mode)
    {
        var pages = new List<ViewModelBase>();

        switch (mode)
        {
            case InstallerMode.Installer:
                var welcomeVm = _serviceProvider.GetRequiredService<WelcomePageViewModel>();
                // The welcome and completion pages receive the mode before they are shown; for
                // completion, that sets its heading and body.
                welcomeVm.SetMode(mode);
                pages.Add(welcomeVm);
                pages.Add(_serviceProvider.GetRequiredService<LicensePageViewModel>());
                pages.Add(_serviceProvider.GetRequiredService<InstallPathPageViewModel>());
                pages.Add(_serviceProvider.GetRequiredService<ProgressPageViewModel>());
                var completionVm = _serviceProvider.GetRequiredService<CompletionPageViewModel>();
                completionVm.SetMode(mode);
                pages.Add(completionVm);
                break;
            case InstallerMode.Uninstall:
                pages.Add(_serviceProvider.GetRequiredService<UninstallPageViewModel>());
                break;
        }

        return pages;
    }

    /// <summary>
    /// Because this is async void, the command returns at the first await. The rest, including the
    /// automatic step past the progress page, runs when the install finishes.
    /// </summary>
    private async void GoNext()
    {
        // Stops at the last page, and also when the list is empty, since 0 >= -1.
        if (_currentPageIndex >= _pages.Count - 1) return;

        _currentPageIndex++;
        CurrentPage = _pages[_currentPageIndex];
        UpdateStepIndicators();

        if (CurrentPage is ProgressPageViewModel progressVm)
        {
            _cts = new CancellationTokenSource();
            var installPath = GetInstallPath();
            await progressVm.StartAsync(_mode, installPath, _cts.Token);

            // Advances only if the run reports completion; otherwise the user stays on the
            // progress page. With the installer list, index 3 becomes 4.
            if (progressVm.IsComplete && _currentPageIndex < _pages.Count - 1)
            {
                _currentPageIndex++;
                CurrentPage = _pages[_currentPageIndex];
                UpdateStepIndicators();
            }
        }
    }

    private void GoBack()
    {
        if (_currentPageIndex <= 0) return;

        _currentPageIndex--;
        CurrentPage = _pages[_currentPageIndex];
        UpdateStepIndicators();
    }

    private void Cancel()
    {
        // Null-conditional because no token source exists until the progress page has been
        // reached.
        _cts?.Cancel();
        System.Windows.Application.Current.Shutdown((int)ExitCodes.UserCancelled);
    }

    private void Finish()
    {
        // The URL opens only in installer mode, with post-install enabled and a non-empty
        // template; the emptiness check is made on the unresolved template.
        if (_mode == InstallerMode.Installer && _config.PostInstall.Enabled
            && !string.IsNullOrEmpty(_config.PostInstall.OpenUrl))
        {
            try
            {
                // UseShellExecute lets the shell hand the resolved URL to its default handler, and
                // any failure is ignored so Finish still exits.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _config.ResolveTemplate(_config.PostInstall.OpenUrl),
                    UseShellExecute = true
                });
            }
            catch
            {
                // best effort
            }
        }

        System.Windows.Application.Current.Shutdown((int)ExitCodes.Success);
    }

    /// <summary>
    /// Prefers the path chosen on the path page in this list and falls back to the config default
    /// when the list has no such page.
    /// </summary>
    private string GetInstallPath()
    {
        var installPathVm = _pages.OfType<InstallPathPageViewModel>().FirstOrDefault();
        return installPathVm?.InstallPath ?? _config.ResolveInstallPath();
    }

    /// <summary>
    /// Derives button visibility from the current page type and index. Enablement then follows
    /// visibility, except on the license page, where Next follows acceptance.
    /// </summary>
    private void UpdateButtonState()
    {
        var isFirst = _currentPageIndex == 0;
        var isProgress = CurrentPage is ProgressPageViewModel;
        var isCompletion = CurrentPage is CompletionPageViewModel;
        var isUninstall = CurrentPage is UninstallPageViewModel;
        var isLicense = CurrentPage is LicensePageViewModel;

        // Resulting layouts: progress shows only Cancel, completion only Finish, the uninstall
        // page none of the four, and the first installer page Next and Cancel.
        ShowBackButton = !isFirst && !isProgress && !isCompletion && !isUninstall;
        ShowNextButton = !isCompletion && !isProgress && !isUninstall;
        ShowCancelButton = !isCompletion && !isUninstall;
        ShowFinishButton = isCompletion;

        CanGoBack = ShowBackButton;

        if (isLicense)
        {
            var licensePage = CurrentPage as LicensePageViewModel;
            CanGoNext = licensePage?.IsAccepted ?? false;
            // Listens for IsAccepted changes, so ticking or clearing acceptance updates CanGoNext
            // without another page change.
            licensePage!.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(LicensePageViewModel.IsAccepted))
                    CanGoNext = licensePage.IsAccepted;
            };
        }
        else
        {
            CanGoNext = ShowNextButton;
        }
    }
}

/// <summary>
/// Bindable state for one wizard step marker. MainWindowViewModel creates these and rewrites
/// IsActive and IsCompleted after each Back or Next move.
/// </summary>
public class StepIndicator : ViewModelBase
{
    private string _title = string.Empty;
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    private bool _isCompleted;
    public bool IsCompleted
    {
        get => _isCompleted;
        set => SetProperty(ref _isCompleted, value);
    }
}
