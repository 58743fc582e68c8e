/*
 * Runs a browser-based device login for a LicenseClient in a modal window. It shows the
 * verification code and opens the browser through a delegate that callers may replace. A busy flag
 * and a cancellation source tie the running sign-in to the cancel button and to window closing. A
 * close attempt during sign-in is refused and cancels the request, and the window closes itself
 * once the request ends. On success it sets DialogResult to true, first showing any
 * session-persistence warning.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
  namespace LumenSkin
{
	/// <summary>
/// Interactive device-login modal. Offers optional remember-me preference.</summary>
  public partial class LoginWindow : Window
{
private readonly LicenseClient client;
private readonly Action<Uri> openBrowser;
/// <summary>
/// Non-null only while a sign-in runs, so the cancel handlers do nothing when idle.
/// </summary>
private CancellationTokenSource? requestStop;
private bool busy;
/// <summary>
/// Records a close attempt made during sign-in. It is checked after login to log the session out
/// and in finally to close the window.
/// </summary>
private bool closeRequested;

	public LoginWindow(LicenseClient client, string? dataRoot = null, Action<Uri>? openBrowser = null)
{
this.client = client;
// The default opens the URI through the shell so the system's default handler shows it.
this.openBrowser = openBrowser ?? (uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));
InitializeComponent();
}

private void Window_Loaded(object sender, RoutedEventArgs e)
{
Remember.IsChecked = client.RememberSessionPreference;
Submit.Focus();
}

private async void Submit_Click(object sender, RoutedEventArgs e)
{
await SignInAsync();
}

private async Task SignInAsync()
{
// Prevents a second sign-in from repeated clicks while one is pending.
if (busy)
	return;
busy = true;
Submit.IsEnabled = Toggle.IsEnabled = Remember.IsEnabled = false;
CancelBrowser.Visibility = Visibility.Visible;
Status.Text = Properties.Strings.PreparingDeviceVerification;
requestStop = new CancellationTokenSource();
try
{
await client.LoginWithBrowserAsync(Remember.IsChecked == true, (code, uri) =>
{
Status.Text = $"{Properties.Strings.CheckBrowserVerificationCodePrefix}{code}{Properties.Strings.CheckBrowserVerificationCodeSuffix}";
openBrowser(uri);
}, requestStop.Token);
// A login that succeeded after the user asked to close is logged out rather than accepted.
if (closeRequested)
{
await client.LogoutAsync(Properties.Strings.LoginCancelled);
return;
}
if (!string.IsNullOrWhiteSpace(client.LoginPersistenceWarning))
	MessageBox.Show(this, client.LoginPersistenceWarning, Properties.Strings.ProtectedSessionUnavailableTitle, MessageBoxButton.OK, MessageBoxImage.Information);
// Setting DialogResult on a modal window closes it and makes ShowDialog return true.
DialogResult = true;
}
catch (LicenseException ex)
{
Status.Text = ex.Message;
}
catch (OperationCanceledException)
{
Status.Text = Properties.Strings.DeviceVerificationCancelled;
}
catch (System.ComponentModel.Win32Exception)
{
Status.Text = Properties.Strings.CouldNotOpenBrowserForDeviceVerification;
}
finally
{
requestStop.Dispose();
requestStop = null;
busy = false;
Submit.IsEnabled = Toggle.IsEnabled = Remember.IsEnabled = true;
CancelBrowser.Visibility = Visibility.Collapsed;
// The deferred close now succeeds because busy is false again.
if (closeRequested)
	Close();
}
}

private void CancelBrowser_Click(object sender, RoutedEventArgs e) => requestStop?.Cancel();
private void Toggle_Click(object sender, RoutedEventArgs e)
{
if (busy)
	return;
	try
	{
		openBrowser(LicenseClient.RegistrationUri);
		Status.Text = Properties.Strings.RegistrationOpenedInBrowser;
	}
	catch (System.ComponentModel.Win32Exception)
	{
		Status.Text = Properties.Strings.CouldNotOpenRegistrationPage;
	}
	}
		private void Close_Click(object sender, RoutedEventArgs e) => Close();
		private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
				DragMove();
		}
		private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
{
// Checking DialogResult lets the success close through even though busy is still true at that
// moment.
if (busy && DialogResult != true)
{
e.Cancel = true;
closeRequested = true;
requestStop?.Cancel();
}
}
}
}
