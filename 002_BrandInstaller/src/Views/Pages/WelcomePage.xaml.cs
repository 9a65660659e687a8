/*
 * Code-behind for the welcome page view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrandInstaller.Views.Pages;

public partial class WelcomePage : UserControl
{
    public WelcomePage()
    {
        InitializeComponent();
    }
}
