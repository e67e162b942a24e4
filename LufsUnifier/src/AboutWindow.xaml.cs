/*
 * Fills the version text and home page link from Constants, then opens the link with the system's
 * default handler and shows any launch failure in a message box.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using LufsUnifier.Core;

namespace LufsUnifier;

/// <summary>
/// バージョン情報ウィンドウ。アプリ名・バージョン・作者のホームページを表示する。
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + Constants.Version;
        HomeLink.NavigateUri = new Uri(Constants.HomeUrl);
        HomeLinkText.Text = Constants.HomeUrl;
    }

    private void HomeLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the URL instead of treating it as an executable
            // path.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to open the home page: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Set whether or not the launch succeeded, so the event is not routed further.
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
