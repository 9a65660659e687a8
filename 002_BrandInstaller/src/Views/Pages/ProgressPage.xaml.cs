/*
 * Code-behind for the progress page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrandInstaller.Views.Pages;

public partial class ProgressPage : UserControl
{
    public ProgressPage()
    {
        InitializeComponent();
    }
}
