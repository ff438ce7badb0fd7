/*
 * Runs a Google or Apple sign-in through the shared AuthManager, with both provider buttons
 * disabled and a loading panel shown while it runs. OnAuthSuccess is raised only when the call
 * reports success; otherwise the reason appears in ErrorText.
 */
using System.Windows;
using System.Windows.Controls;
using Lanvatro.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lanvatro.Views;

public partial class OnboardingView : UserControl
{
    private readonly AuthManager _auth;

    public event Action? OnAuthSuccess;

    public OnboardingView()
    {
        InitializeComponent();
        // Resolved from the app-wide service provider; this throws if AuthManager isn't
        // registered.
        _auth = App.Services.GetRequiredService<AuthManager>();
    }

    private async void BtnGoogle_Click(object sender, RoutedEventArgs e)
    {
        await SignInAsync(() => _auth.SignInWithGoogleAsync());
    }

    private async void BtnApple_Click(object sender, RoutedEventArgs e)
    {
        await SignInAsync(() => _auth.SignInWithAppleAsync());
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // SetBusy never disables this button, so it can be clicked while a sign-in is still
        // pending.
        _auth.CancelOAuthFlow();
    }

    /// <summary>
    /// A false result and a thrown exception both end in an error message, and the finally block
    /// re-enables the buttons on every path, including the early return.
    /// </summary>
    private async Task SignInAsync(Func<Task<bool>> signIn)
    {
        SetBusy(true);
        // Hides any error left over from the previous attempt.
        ErrorText.Visibility = Visibility.Collapsed;

        try
        {
            var ok = await signIn();
            if (!ok)
            {
                ShowError(Lanvatro.Resources.Strings.Common_SignInFailed);
                return;
            }

            OnAuthSuccess?.Invoke();
        }
        catch (Exception ex)
        {
            ShowError(string.Format(Lanvatro.Resources.Strings.Common_SignInError, ex.Message));
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        BtnGoogle.IsEnabled = !busy;
        BtnApple.IsEnabled = !busy;
        LoadingPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
