/*
 * Code-behind for the completion page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrandInstaller.Views.Pages;

public partial class CompletionPage : UserControl
{
    public CompletionPage()
    {
        InitializeComponent();
    }
}
