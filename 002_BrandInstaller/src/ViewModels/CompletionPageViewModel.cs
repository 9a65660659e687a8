/*
 * Holds the heading and body for the final wizard page and chooses between the update and the
 * regular completion strings, each passed through the brand config's template resolution. Both
 * texts stay empty until SetMode runs, which the main window view model does while building the
 * installer page list.
 */
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;

namespace BrandInstaller.ViewModels;

public class CompletionPageViewModel : ViewModelBase
{
    private readonly BrandConfig _config;
    private bool _isUpdaterMode;

    public CompletionPageViewModel(BrandConfig config)
    {
        _config = config;
    }

    private string _heading = string.Empty;
    public string Heading
    {
        get => _heading;
        set => SetProperty(ref _heading, value);
    }

    private string _body = string.Empty;
    public string Body
    {
        get => _body;
        set => SetProperty(ref _body, value);
    }

    public bool IsUpdaterMode
    {
        get => _isUpdaterMode;
        set => SetProperty(ref _isUpdaterMode, value);
    }

    public void SetMode(InstallerMode mode)
    {
        // Any mode other than Updater, Uninstall included, falls to the regular completion
        // strings.
        IsUpdaterMode = mode == InstallerMode.Updater;
        if (IsUpdaterMode)
        {
            Heading = _config.ResolveTemplate(_config.Strings.UpdateCompletionHeading);
            Body = _config.ResolveTemplate(_config.Strings.UpdateCompletionBody);
        }
        else
        {
            Heading = _config.ResolveTemplate(_config.Strings.CompletionHeading);
            Body = _config.ResolveTemplate(_config.Strings.CompletionBody);
        }
    }
}
