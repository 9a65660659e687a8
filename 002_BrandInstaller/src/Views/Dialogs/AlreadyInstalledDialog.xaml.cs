/*
 * Code-behind for a modal confirmation window whose properties read and write the texts of its
 * named XAML controls directly. Each button sets DialogResult and closes, so ShowDialog returns
 * true for the confirm button and false for cancel.
 */
using System.Windows;

namespace BrandInstaller.Views.Dialogs;

public partial class AlreadyInstalledDialog : Window
{
    public AlreadyInstalledDialog()
    {
        InitializeComponent();
    }

    public string Message
    {
        get => MessageText.Text;
        set => MessageText.Text = value;
    }

    public string ConfirmButtonText
    {
        get => (string)ReinstallButton.Content;
        set => ReinstallButton.Content = value;
    }

    public string CancelButtonText
    {
        get => (string)CancelButton.Content;
        set => CancelButton.Content = value;
    }

    private void ReinstallButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
