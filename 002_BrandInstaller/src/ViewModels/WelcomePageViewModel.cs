using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;

namespace BrandInstaller.ViewModels;

/// <summary>
///     ViewModel for the first wizard page: heading and welcome/update text, resolved from
///     the brand configuration's strings.
/// </summary>
public class WelcomePageViewModel : ViewModelBase
{
    private readonly BrandConfig _config;
    private string _heading = string.Empty;
    private string _body = string.Empty;

    /// <summary>
    /// Heading and Body stay empty until SetMode is called.
    /// </summary>
    public WelcomePageViewModel(BrandConfig config)
    {
        _config = config;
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

    /// <summary>
    ///     Refreshes <see cref="Heading"/> and <see cref="Body"/> for the installer mode:
    ///     install mode uses the welcome text, update mode the update text.
    /// </summary>
    public void SetMode(InstallerMode mode)
    {
        // Any mode other than Updater shows the welcome text.
        if (mode == InstallerMode.Updater)
        {
            Heading = _config.ResolveTemplate(_config.Strings.UpdateHeading);
            Body = _config.ResolveTemplate(_config.Strings.UpdateBody);
            return;
        }

        Heading = _config.ResolveTemplate(_config.Strings.WelcomeHeading);
        Body = _config.ResolveTemplate(_config.Strings.WelcomeBody);
    }
}
