/*
 * Code-behind for the install path page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrandInstaller.Views.Pages;

public partial class InstallPathPage : UserControl
{
    public InstallPathPage()
    {
        InitializeComponent();
    }
}
