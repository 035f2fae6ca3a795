using BakeryManager.Data;
using BakeryManager.Services;
using System.Windows;
using System.Windows.Controls;

namespace BakeryManager.Windows;

/// <summary>
/// Your own password again. The server checks the current one - a password stolen from a
/// logged-in PC can't also lock you out.
/// </summary>
public partial class PasswordWindow : Window
{
    /// <summary>Change your own password.</summary>
    public static void Show(Window owner) => new PasswordWindow { Owner = owner }.ShowDialog();

    private PasswordWindow()
    {
        InitializeComponent();
        Loaded += delegate { CurrentBox.Focus(); };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only the two new entries are compared here; the server is what checks the current
        // password.
        if (NewBox.Password != RepeatBox.Password)
        {
            Ui.Info("The two new passwords aren't the same.");
            return;
        }
        // If this call throws, the toast and the dialog result below are never reached, so the
        // window stays open.
        Api.Post<object>("api/me/password", new ChangePasswordRequest(CurrentBox.Password, NewBox.Password));
        Ui.Toast("Password changed. Any other PC signed in as you will ask for the new one.");
        DialogResult = true;
    }
}
