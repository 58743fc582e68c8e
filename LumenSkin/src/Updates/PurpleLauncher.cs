using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using App.Resources;
using Microsoft.Win32;

namespace Updates;

internal static class PurpleLauncher
{
    internal const string PurpleUri = "nc-purple://?active=true&appGroupCode=p0004";
    private const string LaunchHint = "PURPLE에서 리니지 클래식의 ‘게임 실행’을 눌러 주세요. 로그인이나 업데이트가 필요하면 먼저 완료해 주세요.";
    /// <summary>
    /// Runs the launch on a thread-pool thread under a 20-second limit linked to the caller's
    /// token. It always returns a status string and never throws to the caller.
    /// </summary>
    internal static async Task<string> LaunchAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            // WaitAsync ends the await at the deadline even if a UI Automation call inside is
            // blocked and not checking the token.
            return await Task.Run(() => StartAndClickAsync(timeoutSource.Token), timeoutSource.Token).WaitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException)
        {
            // If the caller's own token is set, the caller cancelled. Otherwise the 20-second
            // limit fired.
            return cancellationToken.IsCancellationRequested
                ? StringTable.CachedString698()
                : StringTable.CachedString697();
        }
        catch (Exception)
        {
            return StringTable.CachedString699();
        }
    }

    private static async Task<string> StartAndClickAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Returns early when the game process already exists, so the launcher is not started for a
        // running game.
        if (IsGameRunning())
        {
            return StringTable.CachedString700();
        }

        // The install directory comes from the default value of this key. If the key is absent or
        // the command fails parsing, nothing is started.
        using var protocolKey = Registry.ClassesRoot.OpenSubKey(StringTable.CachedString701());
        object? command = protocolKey?.GetValue(null);
        string? installDirectory = ParseInstallDirectory(command as string);
        if (installDirectory is null)
        {
            return StringTable.CachedString702();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Started through the shell so the registered handler opens the target. The returned
        // Process may be null and is only disposed.
        using var purple = Process.Start(new ProcessStartInfo(StringTable.CachedString703())
        {
            UseShellExecute = true
        });
        // Polls every 500 ms until the game appears, the button is invoked, a check fails, or the
        // token fires.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsGameRunning())
            {
                return StringTable.CachedString704();
            }

            // ElementNotAvailableException means a window or element vanished mid-query. It is
            // swallowed and the loop retries after the delay.
            try
            {
                (AutomationElement Window, AutomationElement Button)? found = FindLaunchButton(installDirectory, cancellationToken);
                if (found.HasValue)
                {
                    (AutomationElement window, AutomationElement button) = found.Value;
                    // The found button is re-checked against its live state. Any mismatch returns
                    // the same status as the timeout path instead of pressing something
                    // unexpected.
                    if (!button.TryGetCurrentPattern(InvokePattern.Pattern, out object? pattern))
                    {
                        return StringTable.CachedString697();
                    }

                    if (FindVisibleElements(window, StringTable.CachedString386(), StringTable.CachedString387(), ControlType.Text).Count != 1
                        || button.Current.AutomationId != StringTable.CachedString388()
                        || button.Current.Name != StringTable.CachedString389()
                        || !IsUsable(button))
                    {
                        return StringTable.CachedString697();
                    }

                    // Checked again right before invoking, so a game that started meanwhile is not
                    // launched a second time.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (IsGameRunning())
                    {
                        return StringTable.CachedString704();
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        ((InvokePattern)pattern).Invoke();
                        return StringTable.CachedString705();
                    }
                    catch (Exception)
                    {
                        return StringTable.CachedString706();
                    }
                }
            }
            catch (ElementNotAvailableException)
            {
            }

            // The delay honours the token, so cancellation during the wait reaches LaunchAsync as
            // OperationCanceledException.
            await Task.Delay(500, cancellationToken);
        }
    }

    /// <summary>
    /// Returns a pair only when exactly one panel across all candidate processes has one visible
    /// label and one usable button. Zero or several matches give null, so nothing ambiguous is
    /// clicked.
    /// </summary>
    private static (AutomationElement Window, AutomationElement Button)? FindLaunchButton(string installDirectory, CancellationToken cancellationToken)
    {
        var matches = new List<(AutomationElement Window, AutomationElement Button)>();
        var processes = Process.GetProcessesByName(StringTable.CachedString382());
        try
        {
            foreach (var process in processes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only processes whose executable lies inside the registered install directory and
                // that own a main window are considered.
                if (!IsProcessInDirectory(process.MainModule?.FileName, installDirectory) || process.MainWindowHandle == IntPtr.Zero)
                {
                    continue;
                }

                var root = AutomationElement.FromHandle(process.MainWindowHandle);
                // The element for the handle must belong to the same process and carry the
                // expected id and name.
                if (root.Current.ProcessId != process.Id
                    || root.Current.AutomationId != StringTable.CachedString383()
                    || root.Current.Name != StringTable.CachedString384()
                    || !IsUsable(root))
                {
                    continue;
                }

                var panels = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.AutomationIdProperty, StringTable.CachedString385()));
                foreach (AutomationElement? panel in panels)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!IsUsable(panel))
                    {
                        continue;
                    }

                    var labels = FindVisibleElements(panel, StringTable.CachedString386(), StringTable.CachedString387(), ControlType.Text);
                    var buttons = FindVisibleElements(panel, StringTable.CachedString388(), StringTable.CachedString389(), ControlType.Button);
                    if (labels.Count == 1 && buttons.Count == 1 && IsUsable(buttons[0]))
                    {
                        matches.Add((panel, buttons[0]));
                    }
                }
            }
        }
        finally
        {
            // Every Process from GetProcessesByName is disposed, including when the loop exits
            // through cancellation.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }

        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Keeps descendants matching id, name and control type that are on screen with a positive-size
    /// rectangle. Enabled state is not checked here.
    /// </summary>
    private static List<AutomationElement> FindVisibleElements(AutomationElement parent, string automationId, string name, ControlType controlType)
    {
        var visible = new List<AutomationElement>();
        var condition = new AndCondition(
            new PropertyCondition(AutomationElement.AutomationIdProperty, automationId),
            new PropertyCondition(AutomationElement.NameProperty, name),
            new PropertyCondition(AutomationElement.ControlTypeProperty, controlType));
        foreach (AutomationElement element in parent.FindAll(TreeScope.Descendants, condition))
        {
            var info = element.Current;
            if (!info.IsOffscreen && !info.BoundingRectangle.IsEmpty
                    && info.BoundingRectangle.Width > 0
                    && info.BoundingRectangle.Height > 0)
            {
                visible.Add(element);
            }
        }

        return visible;
    }

    private static bool IsUsable(AutomationElement element)
    {
        var info = element.Current;
        return info.IsEnabled
            && !info.IsOffscreen
            && !info.BoundingRectangle.IsEmpty
            && info.BoundingRectangle.Width > 0
            && info.BoundingRectangle.Height > 0;
    }

    /// <summary>
    /// Accepts only a command whose executable path is fully qualified, exists and ends in the
    /// expected file name, followed by one of two exact argument strings. Returns that file's
    /// directory, otherwise null.
    /// </summary>
    internal static string? ParseInstallDirectory(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        // Variables are expanded first, so a command written with environment variables can still
        // pass the fully-qualified check.
        string expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        // The first case-insensitive occurrence of the file name splits the command. Everything up
        // to and including it is the path; the rest is arguments.
        int index = expanded.IndexOf(StringTable.CachedString390(), StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        index += StringTable.CachedString390().Length;
        // Trimming quotes removes the opening quote of a quoted path and the closing quote left at
        // the start of the arguments.
        string executablePath = expanded[..index].TrimStart('"');
        string? arguments = expanded[index..].TrimStart('"').Trim();
        if (arguments != StringTable.CachedString391() && arguments != StringTable.CachedString392())
        {
            return null;
        }

        return !Path.IsPathFullyQualified(executablePath)
               || !Path.GetFileName(executablePath).Equals(StringTable.CachedString390(), StringComparison.OrdinalIgnoreCase)
               || !File.Exists(executablePath)
            ? null
            : Path.GetDirectoryName(Path.GetFullPath(executablePath));
    }

    /// <summary>
    /// The directory gets exactly one trailing separator before the prefix test. "C:\A" becomes
    /// "C:\A\", which "C:\AB\x.exe" does not start with.
    /// </summary>
    internal static bool IsProcessInDirectory(string? path, string directory)
    {
        return !string.IsNullOrWhiteSpace(path)
               && Path.IsPathFullyQualified(path)
               && Path.GetFileName(path)
                   .Equals(StringTable.CachedString393(), StringComparison.OrdinalIgnoreCase)
               && Path.GetFullPath(path)
                   .StartsWith($"{Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}",
                       StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsGameRunning()
    {
        var processes = Process.GetProcessesByName(StringTable.StringAt198());
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }
}
