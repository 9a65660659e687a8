/*
 * Code-behind for the uninstall page view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrandInstaller.Views.Pages;

public partial class UninstallPage : UserControl
{
    public UninstallPage()
    {
        InitializeComponent();
    }
}
