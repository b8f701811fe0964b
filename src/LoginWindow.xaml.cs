/*
 * Modal sign-in dialog that prefills the account name, shows which environment the origin points
 * to, and signs in through the ApiService it was given. Callers read IsLoginSuccessful after
 * ShowDialog. A failure keeps the dialog open, shows the error and clears the password.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BrariVia
{
    /// <summary>The shared add-in sign-in: signs in through the ApiService's session client, so every tool gets the session.</summary>
    public partial class LoginWindow : Window
    {
        private readonly ApiService _api;

        public bool IsLoginSuccessful { get; private set; }

        public LoginWindow(ApiService api, string origin)
        {
            InitializeComponent();
            _api = api;
            EnvironmentText.Text = AddinSessionClient.EnvironmentLabel(ApiService.ServerOrigin(origin));
            UsernameBox.Text = api.AccountUsername ?? "";
            // Focuses the password box when a username is already filled in, otherwise the
            // username box.
            Loaded += (s, e) => (UsernameBox.Text.Length == 0 ? (Control)UsernameBox : PasswordBox).Focus();
        }

        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            SignInButton.IsEnabled = false;
            ErrorText.Text = "";
            try
            {
                await _api.SignInAsync(UsernameBox.Text, PasswordBox.Password);
                IsLoginSuccessful = true;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
                PasswordBox.Clear();
            }
            finally
            {
                SignInButton.IsEnabled = true;
            }
        }
    }
}
