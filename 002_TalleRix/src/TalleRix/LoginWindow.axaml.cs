/*
 * Shows a sign-in dialog that sends the entered username, password and keep-signed-in choice to
 * the account service. The dialog closes with true only after a successful sign-in, and with false
 * when skipped or when a link is opened. The sign-in button and Enter in the password box both run
 * the same routine. That routine disables the button while the request is pending. A failed
 * attempt clears the password and shows the returned message in red.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using TalleRix.Services;

namespace TalleRix;

/// <summary>Sign-in window for the account.</summary>
public partial class LoginWindow : Window
{
    private readonly AccountService account;
    private readonly AppSettings settings;

    /// <summary>Opens an external URL; provided by the host.</summary>
    public Action<string>? OpenUrl { get; set; }

    // Parameterless ctor kept for the Avalonia previewer / IDE designer.
    public LoginWindow() : this(new AccountService(new AppSettings()), new AppSettings(), false) { }

    public LoginWindow(AccountService account, AppSettings settings, bool askedAtStartup)
    {
        this.account = account;
        this.settings = settings;
        InitializeComponent();

        // The saved username is always pre-filled; the "don't ask again" checkbox
        // only shows for the automatic prompt at startup.
        UserBox.Text = settings.DnaGedcomUsername;
        DontAskCheck.IsVisible = askedAtStartup;
        DontAskCheck.IsChecked = settings.SkipLogin;

        // Focus the password (or username) once the window is shown.
        Opened += (_, _) =>
            (string.IsNullOrEmpty(UserBox.Text) ? UserBox : (Control)PasswordBox).Focus();
    }

    private async void SignIn_Click(object? sender, RoutedEventArgs e) => await SignInAsync();

    private async void PasswordBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SignInButton.IsEnabled)   // not while a sign-in is pending
        {
            // Marking the key handled stops the same Enter press from also reaching other
            // handlers.
            e.Handled = true;
            await SignInAsync();
        }
    }

    private async System.Threading.Tasks.Task SignInAsync()
    {
        SignInButton.IsEnabled = false;
        ShowStatus("Signing in…", isError: false);

        var result = await account.LoginAsync(UserBox.Text ?? "", PasswordBox.Text ?? "",
                                              KeepSignedInCheck.IsChecked == true);

        // The button is re-enabled before branching so that a failed attempt can be retried; on
        // success the window closes anyway.
        SignInButton.IsEnabled = true;
        if (result.Outcome == LoginOutcome.Success)
        {
            Close(true);
        }
        else
        {
            PasswordBox.Text = string.Empty;
            ShowStatus(result.Message, isError: true);
        }
    }

    private void Skip_Click(object? sender, RoutedEventArgs e)
    {
        // When the window is opened other than at startup, the checkbox is hidden, so the stored
        // skip preference is left as it was.
        if (DontAskCheck.IsVisible)
        {            
            settings.SkipLogin = DontAskCheck.IsChecked == true;
            settings.Save();
        }
        Close(false);
    }

    private void ForgotPassword_Click(object? sender, RoutedEventArgs e)
    {
        Open("https://www.alnotro.com/forgot-password.html");
    }

    private void CreateAccount_Click(object? sender, RoutedEventArgs e)
    {
        Open("https://www.alnotro.com/register.html");
    }

    private void Open(string url)
    {
        // If the host has set no handler, the URL is dropped, but the dialog still closes with
        // false.
        OpenUrl?.Invoke(url);
        Close(false);
    }

    private void ShowStatus(string message, bool isError)
    {
        StatusText.Text = message;
        if (isError)
            StatusText.Foreground = Avalonia.Media.Brushes.IndianRed;
        else
            StatusText.ClearValue(TextBlock.ForegroundProperty);
        StatusText.IsVisible = true;
    }
}
