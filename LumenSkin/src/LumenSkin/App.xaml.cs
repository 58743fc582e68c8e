/*
 * Starts the WPF application in named stages, writing each stage to a diagnostic log so that a
 * failure reports the stage that was running. Two named mutexes stop a second copy, one for the
 * current lock and one for the legacy lock. It then builds the license client and launcher and
 * initializes the launcher. Unless the launcher reports recovery entries, it restores the saved
 * session or shows the login dialog before opening the main window. Any exception is shown with
 * the log path, the license client is logged out and disposed, and the application shuts down. The
 * mutexes are released in OnExit.
 */
using System;
using System.Threading;
using System.Windows;
using Updates;
  namespace LumenSkin
{
	public partial class App : Application
{
/// <summary>
/// Created already owned and kept until OnExit, so a second process opening the same name gets
/// createdNew false.
/// </summary>
private Mutex? singleInstance;
private Mutex? legacyInstance;
private readonly DiagnosticLogWriter startupDiagnostics = new(
	null);

	public App()
	{
	}

private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
{
startupDiagnostics.WriteEntry("DispatcherUnhandledException", args.Exception);
MessageBox.Show(args.Exception.Message, "Skin", MessageBoxButton.OK, MessageBoxImage.Information);
// Marking the exception handled keeps the dispatcher running after the message box instead of
// ending the process.
args.Handled = true;
}

protected override async void OnStartup(StartupEventArgs e)
{
DispatcherUnhandledException += OnDispatcherUnhandledException;
// Explicit shutdown keeps the application alive while the login dialog opens and closes before any
// main window exists. It switches to OnMainWindowClose once the main window is created.
ShutdownMode = ShutdownMode.OnExplicitShutdown;
LicenseClient? licenseClient = null;
// Updated before each stage so the catch block logs the stage that threw.
var phase = "application startup";
try
{
startupDiagnostics.WriteEntry(phase, null);
base.OnStartup(e);

phase = "data directory";
startupDiagnostics.WriteEntry(phase, null);
singleInstance = new Mutex(true, SingleInstanceName, out var createdNew);
if (!createdNew)
{
	MessageBox.Show(LumenSkin.Properties.Strings.InstanceAlreadyRunning, LumenSkin.Properties.Strings.AppTitle);
	Shutdown();
	return;
}

phase = "legacy single-instance lock";
startupDiagnostics.WriteEntry(phase, null);
legacyInstance = new Mutex(true, LegacySingleInstanceName, out var createdLegacy);
if (!createdLegacy)
{
	MessageBox.Show(LumenSkin.Properties.Strings.LegacyInstanceAlreadyRunning, LumenSkin.Properties.Strings.AppTitle);
	Shutdown();
	return;
}

phase = "license client";
startupDiagnostics.WriteEntry(phase, null);
licenseClient = new LicenseClient(version: LauncherService.ClientVersion);
// The launcher gets a delegate rather than the client, so it calls the license client's
// authorization check only when it invokes it.
var launcher = new LauncherService(authorizedOperation: () =>
{
return licenseClient.RequireAuthorizedAsync();
});
await launcher.InitializeAsync();

phase = "session restore";
startupDiagnostics.WriteEntry(phase, null);
// When initialization leaves recovery entries, both session restore and the login dialog are
// skipped.
if (launcher.Recovery.Count == 0)
	await licenseClient.TryRestoreSessionAsync();

phase = "login";
startupDiagnostics.WriteEntry(phase, null);
if (launcher.Recovery.Count == 0 && !licenseClient.IsAuthenticated &&
	new LoginWindow(licenseClient, launcher.DataRoot).ShowDialog() != true)
{
await licenseClient.LogoutAsync("Login cancelled.");
licenseClient.Dispose();
Shutdown();
return;
}

phase = "main window";
startupDiagnostics.WriteEntry(phase, null);
MainWindow = new MainWindow(licenseClient, launcher);
ShutdownMode = ShutdownMode.OnMainWindowClose;
MainWindow.Show();
startupDiagnostics.WriteEntry("main window shown", null);
}
catch (Exception ex)
{
var diagnosticLogPath = startupDiagnostics.WriteEntry(phase, ex);
// The log path follows a blank line only when the writer returned one. A null path leaves just the
// exception message.
var logDetail = diagnosticLogPath is null ? "" : $"{Environment.NewLine}{Environment.NewLine}{LumenSkin.Properties.Strings.DiagnosticLogPrefix}{diagnosticLogPath}";
MessageBox.Show(ex.Message + logDetail, LumenSkin.Properties.Strings.StartupError);
if (licenseClient is not null)
{
try
{
// The logout is limited to five seconds so an unresponsive call cannot hold up shutdown
// indefinitely.
using var logoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
await licenseClient.LogoutAsync("Login cancelled.", logoutCts.Token);
}
catch (Exception logoutEx)
{
	startupDiagnostics.WriteEntry("licence logout failed", logoutEx);
}
try
{
licenseClient.Dispose();
}
catch (Exception disposeEx)
{
	startupDiagnostics.WriteEntry("licence client dispose failed", disposeEx);
}
}
Shutdown();
}
}

protected override void OnExit(ExitEventArgs e)
{
// Released in the reverse order of acquisition.
legacyInstance?.Dispose();
singleInstance?.Dispose();
base.OnExit(e);
}
}
}
