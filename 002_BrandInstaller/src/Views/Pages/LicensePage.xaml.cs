/*
 * Code-behind for the license page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrandInstaller.Views.Pages;

public partial class LicensePage : UserControl
{
    public LicensePage()
    {
        InitializeComponent();
    }
}
