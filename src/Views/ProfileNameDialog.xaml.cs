/*
 * A dialog that asks for a profile name, prefilled and fully selected so typing replaces it. Save
 * closes it with a true result only when the trimmed text is non-empty, and callers read
 * ProfileName afterwards.
 */
using System.Windows;

namespace IptvWpf.Views;

public partial class ProfileNameDialog : Window
{
    public ProfileNameDialog(string initialName)
    {
        InitializeComponent();
        ProfileNameInput.Text = initialName;
        ProfileNameInput.SelectAll();
        ProfileNameInput.Focus();
    }

    /// <summary>
    /// Trimmed on each read, so the caller gets the name without surrounding spaces.
    /// </summary>
    public string ProfileName => ProfileNameInput.Text.Trim();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Blank input leaves the dialog open without any message.
        if (string.IsNullOrWhiteSpace(ProfileName))
        {
            return;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
