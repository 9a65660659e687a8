/*
 * Supplies the license page texts from the brand config and the embedded license.txt. It also
 * holds the IsAccepted flag that the main window view model watches to enable Next on this page.
 */
using BrandInstaller.Configuration;

namespace BrandInstaller.ViewModels;

public class LicensePageViewModel : ViewModelBase
{
    /// <summary>
    /// Starts false, so Next stays disabled until the user accepts.
    /// </summary>
    private bool _isAccepted;

    private string _heading = string.Empty;
    public string Heading
    {
        get => _heading;
        set => SetProperty(ref _heading, value);
    }

    private string _prompt = string.Empty;
    public string Prompt
    {
        get => _prompt;
        set => SetProperty(ref _prompt, value);
    }

    private string _licenseText = string.Empty;
    public string LicenseText
    {
        get => _licenseText;
        set => SetProperty(ref _licenseText, value);
    }

    public bool IsAccepted
    {
        get => _isAccepted;
        set => SetProperty(ref _isAccepted, value);
    }

    private string _acceptText = string.Empty;
    public string AcceptText
    {
        get => _acceptText;
        set => SetProperty(ref _acceptText, value);
    }

    public LicensePageViewModel(BrandConfig config)
    {
        Heading = config.ResolveTemplate(config.Strings.LicenseHeading);
        Prompt = config.ResolveTemplate(config.Strings.LicensePrompt);
        AcceptText = config.ResolveTemplate(config.Strings.LicenseAcceptText);
        // A null from LoadEmbeddedText becomes an empty string, so a missing resource shows a
        // blank license.
        LicenseText = App.LoadEmbeddedText("license.txt") ?? string.Empty;
    }
}
