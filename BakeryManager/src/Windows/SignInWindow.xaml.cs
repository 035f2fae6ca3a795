using System.Net.Http;
using System.Windows;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Windows;

/// <summary>
/// The start. A remembered sign-in goes straight through (or opens this PC's copy when the server is
/// away); otherwise the form asks for the server, username and password, and on a new server makes the
/// owner's account. True once Api.Me is set and the Store is filled.
/// </summary>
public partial class SignInWindow : Window
{
    public SignInWindow()
    {
        InitializeComponent();
    }

    async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var saved = Api.Saved;
        if (saved is { ProtectedToken: not null })
        {
            WaitText.Text = $"Signing in as {saved.Username}…";
            try
            {
                // ResumeAsync aims Api at the saved server first, which OpenFromCopy checks the copy against.
                await LocalServer.EnsureRunningAsync(saved.ServerUrl);
                if (await Api.ResumeAsync())
                {
                    await Store.LoadAsync();
                    DialogResult = true;
                    return;
                }
                // Forgotten so the wrong token isn't sent with the password typed next.
                Api.ForgetSignIn();
            }
            catch (ApiException ex) when (ex.Unreachable)
            {
                if (Store.OpenFromCopy())
                {
                    DialogResult = true;
                    return;
                }
                ShowError(ex.Message);
            }
            catch (ApiException ex) { ShowError(ex.Message); }
        }
        ServerBox.Text = saved?.ServerUrl ?? Api.DefaultServer;
        UsernameBox.Text = saved?.Username ?? "";
        WaitText.Visibility = Visibility.Collapsed;
        Form.Visibility = Visibility.Visible;
        if (UsernameBox.Text.Length > 0) PasswordBox.Focus();
        else UsernameBox.Focus();
    }

    async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var url = ServerBox.Text.Trim().TrimEnd('/');
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;
        var setup = SetupPanel.Visibility == Visibility.Visible;
        if (url.Length == 0 || username.Length == 0 || password.Length == 0)
        {
            ShowError("Please fill in the server address, your username and your password.");
            return;
        }
        // Api.UseServer can't take an address without http:// in front.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            ShowError("Type the server address in full, for example http://localhost:5080.");
            return;
        }
        if (setup && DisplayNameBox.Text.Trim().Length == 0)
        {
            ShowError("Please fill in your name.");
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        SignInButton.IsEnabled = false;
        try
        {
            Api.UseServer(url);
            await LocalServer.EnsureRunningAsync(url);
            var status = await Api.SendAsync<ServerStatus>(HttpMethod.Get, "api/status");
            if (status.NeedsSetup && !setup)
            {
                // The owner's name (and a setup code) first; the next click makes the account.
                Heading.Text = "Set up the bakery server";
                SignInButton.Content = "Create account";
                SetupPanel.Visibility = Visibility.Visible;
                DisplayNameBox.Focus();
                return;
            }
            if (!status.NeedsSetup && setup)
            {
                // Someone set the server up in the meantime: this is an ordinary sign-in.
                Heading.Text = "Sign in";
                SignInButton.Content = "Sign in";
                SetupPanel.Visibility = Visibility.Collapsed;
            }
            // Any token still held (a resume the server refused, or a sign-in whose loading failed) would make
            // a wrong password read as being signed out instead of the server's own words.
            Api.ForgetSignIn();
            var signedIn = status.NeedsSetup
                ? await Api.SendAsync<SignedIn>(HttpMethod.Post, "api/setup", new SetupRequest(DisplayNameBox.Text.Trim(),
                        username, password, SetupCodeBox.Text.Trim() is { Length: > 0 } code ? code : null))
                : await Api.SendAsync<SignedIn>(HttpMethod.Post, "api/login", new LoginRequest(username, password));
            Api.SignedIn(signedIn);
            await Store.LoadAsync();
            DialogResult = true;
        }
        catch (ApiException ex) { ShowError(ex.Message); }
        finally { SignInButton.IsEnabled = true; }
    }

    void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
