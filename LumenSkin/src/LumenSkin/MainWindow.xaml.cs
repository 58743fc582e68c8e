using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using App.Resources;
using Updates;

namespace LumenSkin;

/// <summary>The skin library, the game folder, the play run, recovery, updates and the history.</summary>
public partial class MainWindow : Window
{
    private const double CardSpacing = 8;
    private readonly LicenseClient licenseClient;
    private readonly LauncherService launcher;
    private readonly ObservableCollection<SkinCard> cards = [];
    private readonly ObservableCollection<RecoverySession> recovery = [];
    private readonly ObservableCollection<LauncherHistoryItem> history = [];
    private readonly DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private CancellationTokenSource? run;
    private bool closeAfterRun;
    private int frame;

    public MainWindow(LicenseClient licenseClient, LauncherService launcher)
    {
        this.licenseClient = licenseClient;
        this.launcher = launcher;
        InitializeComponent();
        foreach (var skin in launcher.Skins)
        {
            try
            {
                var card = new SkinCard(skin) { IsSelected = launcher.Settings.SelectedSkinIds.Contains(skin.Id) };
                card.PropertyChanged += Card_PropertyChanged;
                cards.Add(card);
            }
            catch (Exception exception) when (exception is IOException or NotSupportedException or FormatException or InvalidDataException or UnauthorizedAccessException)
            {
                Status.Text = $"The skin {skin.Name} cannot be shown: {exception.Message}";
            }
        }

        Cards.ItemsSource = cards;
        RecoveryList.ItemsSource = recovery;
        HistoryList.ItemsSource = history;
        AutoStart.IsChecked = launcher.Settings.AutoStartGame;
        GameRoot.Text = launcher.ResolveGameRoot() ?? "";
        launcher.StateChanged += (state, detail) => Dispatcher.Invoke(() => Status.Text = $"{state}: {detail}");
        previewTimer.Tick += (_, _) =>
        {
            frame++;
            foreach (var card in cards)
                card.AdvancePreviewFrame(frame);
        };
        previewTimer.Start();
        RefreshLists();
        if (recovery.Count > 0)
            Status.Text = "An earlier run did not restore the game's original files; restore them before playing.";
    }

    private void RefreshLists()
    {
        recovery.Clear();
        foreach (var entry in launcher.Recovery)
            recovery.Add(entry);
        history.Clear();
        foreach (var item in launcher.History)
            history.Add(item);
    }

    private void Card_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SkinCard.IsSelected))
            return;
        launcher.Settings.SelectedSkinIds = cards.Where(card => card.IsSelected).Select(card => card.Entry.Id).ToArray();
        launcher.SaveSettings();
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not SkinCard card ||
            MessageBox.Show(this, $"Remove {card.Entry.Name} from the library?", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        try
        {
            await launcher.RemoveSkinAsync(card.Entry);
            cards.Remove(card);
        }
        catch (Exception exception) when (exception is LicenseException or HttpRequestException or IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException)
        {
            Status.Text = exception.Message;
        }
    }

    private void ChooseGameRoot_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the game folder" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            launcher.Settings.GameRoot = LauncherService.ValidateGameRoot(dialog.FolderName);
            launcher.SaveSettings();
            GameRoot.Text = launcher.Settings.GameRoot;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Status.Text = "That is not a game folder: " + exception.Message;
        }
    }

    private void AutoStart_Click(object sender, RoutedEventArgs e)
    {
        launcher.Settings.AutoStartGame = AutoStart.IsChecked == true;
        launcher.SaveSettings();
    }

    private async void Play_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(token => launcher.PlayAsync(token));

    private async void Recover_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is RecoverySession entry)
            await RunAsync(_ => Task.FromResult(launcher.Recover(entry)));
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => run?.Cancel();

    /// <summary>Runs one launcher job off the window's thread; the cards stay fixed meanwhile.</summary>
    private async Task RunAsync(Func<CancellationToken, Task<LauncherHistoryItem>> job)
    {
        if (run is not null)
            return;
        run = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            var item = await Task.Run(() => job(run.Token));
            Status.Text = item.Summary;
            GameRoot.Text = launcher.Settings.GameRoot;
        }
        finally
        {
            run.Dispose();
            run = null;
            SetBusy(false);
            RefreshLists();
            if (closeAfterRun)
                Close();
        }
    }

    private void SetBusy(bool busy)
    {
        Play.IsEnabled = ChooseGameRoot.IsEnabled = Update.IsEnabled = AutoStart.IsEnabled = RecoveryList.IsEnabled = !busy;
        Cancel.IsEnabled = busy;
        foreach (var card in cards)
            card.IsEditable = !busy;
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        Update.IsEnabled = false;
        try
        {
            await licenseClient.RequireAuthorizedAsync();
            using var updates = new UpdateClient(launcher.DataRoot, LauncherService.ClientVersion);
            var package = await updates.StartDownload(
                new Uri(licenseClient.ServerAddress, "updates"),
                licenseClient.SessionToken!,
                $"{StringTable.StringAt174()}/{LauncherService.ClientVersion}",
                new Progress<string>(text => Status.Text = text));
            if (package is null)
            {
                Status.Text = "LumenSkin is up to date.";
                return;
            }

            updates.RunInstaller(package, AppContext.BaseDirectory, Environment.ProcessId);
            Close();
        }
        catch (Exception exception) when (exception is LicenseException or IOException or HttpRequestException or InvalidDataException or OperationCanceledException)
        {
            Status.Text = exception.Message;
        }
        finally
        {
            Update.IsEnabled = run is null;
        }
    }

    private void CardsView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = Math.Max(1, e.NewSize.Width - SystemParameters.VerticalScrollBarWidth);
        var columns = Math.Max(1, Math.Floor(width / (238 + CardSpacing)));
        foreach (var card in cards)
            card.CardWidth = Math.Floor(width / columns) - CardSpacing;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // A close during a run waits for the originals to be restored.
        if (run is not null)
        {
            e.Cancel = true;
            closeAfterRun = true;
            run.Cancel();
            return;
        }

        previewTimer.Stop();
        licenseClient.Dispose();
    }
}
