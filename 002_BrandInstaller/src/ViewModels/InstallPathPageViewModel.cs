/*
 * Backs the page where the user picks the install folder. The constructor fills the texts and a
 * default path from the brand config, and BrowseCommand lets the user replace that path through a
 * folder picker. The main window view model reads InstallPath from this instance when the progress
 * page starts.
 */
using System.Windows.Input;
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;
using Microsoft.Win32;

namespace BrandInstaller.ViewModels;

public class InstallPathPageViewModel : ViewModelBase
{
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

    private string _installPath = string.Empty;
    public string InstallPath
    {
        get => _installPath;
        set => SetProperty(ref _installPath, value);
    }

    private string _browseButtonText = string.Empty;
    public string BrowseButtonText
    {
        get => _browseButtonText;
        set => SetProperty(ref _browseButtonText, value);
    }

    public ICommand BrowseCommand { get; }

    public InstallPathPageViewModel(BrandConfig config)
    {
        Heading = config.ResolveTemplate(config.Strings.InstallPathHeading);
        Body = config.ResolveTemplate(config.Strings.InstallPathBody);
        InstallPath = config.ResolveInstallPath();
        BrowseButtonText = config.Strings.InstallPathBrowseButton;

        BrowseCommand = new RelayCommand(Browse);
    }

    private void Browse()
    {
        // Opens at the path currently shown.
        var dialog = new OpenFolderDialog
        {
            Title = "Select Installation Folder",
            InitialDirectory = InstallPath
        };

        // ShowDialog returns bool?, and only true replaces the path, so a cancelled picker keeps
        // the old one.
        if (dialog.ShowDialog() == true)
            InstallPath = dialog.FolderName;
    }
}
