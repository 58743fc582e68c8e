using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Resources;
using Lin.Helper.Core.Lcx;
using PatchBundle;
using Updates;
using PatchStrings = App.Localization.EncodedStringTable;

namespace LumenSkin;

/// <summary>
/// The launcher's data and runs: the settings, history, recovery entries and skin collection under
/// the data folder, and a play run that applies the selected skins to the game through
/// PatchBundle's PackageInstaller and restores the originals once the game has exited.
/// </summary>
public sealed class LauncherService
{
    private const string SkinFileName = "skin.json";

    private readonly Func<Task> authorizedOperation;
    private readonly string legacyRoot;

    public LauncherService(Func<Task> authorizedOperation, string? dataRoot = null, string? legacyRoot = null)
    {
        this.authorizedOperation = authorizedOperation;
        DataRoot = dataRoot ?? SkinStorage.DefaultRoot;
        this.legacyRoot = legacyRoot ?? SkinStorage.LegacyRoot;
    }

    public static Version ClientVersion => typeof(LauncherService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public string DataRoot { get; }
    public LauncherSettings Settings { get; private set; } = new();
    public List<LauncherHistoryItem> History { get; private set; } = [];
    public List<RecoverySession> Recovery { get; } = [];
    public List<SkinEntry> Skins { get; } = [];
    public LauncherState State { get; private set; }

    /// <summary>Raised on each change of stage, with the detail to show.</summary>
    public event Action<LauncherState, string>? StateChanged;

    /// <summary>Starts the game through its launcher; returns the status to show.</summary>
    internal Func<CancellationToken, Task<string>> StartGame { get; set; } = PurpleLauncher.LaunchAsync;
    internal Func<bool> GameIsRunning { get; set; } = PurpleLauncher.IsGameRunning;
    internal TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(1);

    private string SettingsPath => Path.Combine(DataRoot, StringTable.StringAt179());
    private string HistoryPath => Path.Combine(DataRoot, StringTable.StringAt180());
    private string CollectionPath => Path.Combine(DataRoot, StringTable.StringAt124());
    private string RecoveryPath => Path.Combine(DataRoot, StringTable.StringAt182());
    private string LogPath => Path.Combine(DataRoot, StringTable.StringAt125());
    private string RunsPath => Path.Combine(DataRoot, "runs");

    /// <summary>The key PatchBundle signs each package's entries with; made once per installation.</summary>
    private string KeyPath => Path.Combine(DataRoot, "package.key");

    internal static void EnsureNoReparsePoints(string path) => SkinStorage.EnsureNoReparsePoints(path);

    public Task InitializeAsync() => Task.Run(Initialize);

    private void Initialize()
    {
        SkinStorage.MigrateLegacyStorage(DataRoot, legacyRoot);
        var bundled = new BundledFiles(DataRoot);
        bundled.ExtractAll();
        Settings = Load<LauncherSettings>(SettingsPath) ?? new LauncherSettings();
        History = Load<List<LauncherHistoryItem>>(HistoryPath) ?? [];
        Recovery.Clear();
        if (Directory.Exists(RecoveryPath))
            Recovery.AddRange(Directory.EnumerateFiles(RecoveryPath, "*.json").Order().Select(Load<RecoverySession>).OfType<RecoverySession>());

        Skins.Clear();
        if (Directory.Exists(CollectionPath))
        {
            foreach (var directory in Directory.EnumerateDirectories(CollectionPath).Order())
            {
                if (Load<SkinEntry>(Path.Combine(directory, SkinFileName)) is { } skin)
                {
                    skin.SourceDirectory = directory;
                    Skins.Add(skin);
                }
            }
        }

        if (bundled.IsBundled)
            Skins.AddRange(LoadBundledSkins(bundled));

        // A selection of skins that are gone, or a null list in the file, is mended and saved.
        var selected = (Settings.SelectedSkinIds ?? []).Where(id => Skins.Any(skin => skin.Id == id)).Distinct().ToArray();
        if (Settings.SelectedSkinIds is null || !selected.SequenceEqual(Settings.SelectedSkinIds))
        {
            Settings.SelectedSkinIds = selected;
            SaveSettings();
        }
    }

    /// <summary>The skins the program ships: a keyed archive and its key, both bundled files.</summary>
    private IEnumerable<SkinEntry> LoadBundledSkins(BundledFiles bundled)
    {
        var archivePath = bundled.GetTargetPath(StringTable.StringAt191());
        byte[] key;
        using (var keyStream = bundled.OpenBundled(StringTable.StringAt193())!)
        using (var buffer = new MemoryStream())
        {
            keyStream.CopyTo(buffer);
            key = buffer.ToArray();
        }

        using var archive = new LcxFile(archivePath, key);
        var skinFiles = archive.Entries.Where(entry => entry.EntryName.EndsWith("/" + SkinFileName, StringComparison.Ordinal)).ToList();
        foreach (var (name, bytes) in archive.Extract(skinFiles))
        {
            var skin = JsonSerializer.Deserialize<SkinEntry>(bytes) ?? throw new InvalidDataException("A bundled skin has no description: " + name);
            skin.ProtectedSource = new SkinBundle(archivePath, key, name[..^(SkinFileName.Length + 1)]);
            yield return skin;
        }
    }

    public void SaveSettings() => Save(SettingsPath, Settings);

    /// <summary>Removes a skin of the collection, its folder and its selection.</summary>
    public async Task RemoveSkinAsync(SkinEntry skin)
    {
        await authorizedOperation();
        if (skin.ProtectedSource is not null || Path.GetDirectoryName(Path.GetFullPath(skin.SourceDirectory)) != Path.GetFullPath(CollectionPath))
            throw new InvalidOperationException("Only a skin of the collection folder can be removed: " + skin.Name);
        EnsureNoReparsePoints(skin.SourceDirectory);
        Directory.Delete(skin.SourceDirectory, true);
        Skins.Remove(skin);
        Settings.SelectedSkinIds = Settings.SelectedSkinIds.Where(id => id != skin.Id).ToArray();
        SaveSettings();
    }

    /// <summary>The game folder: the saved one if it is still valid, else the first valid install place.</summary>
    public string? ResolveGameRoot(CancellationToken cancellationToken = default)
    {
        var resolved = PathResolver.ResolveFirstValid(Settings.GameRoot, ValidateGameRoot, cancellationToken);
        if (resolved is not null && resolved != Settings.GameRoot)
        {
            Settings.GameRoot = resolved;
            SaveSettings();
        }

        return resolved;
    }

    /// <summary>
    /// Returns the folder's real path when it is a game folder: one whose manifest lists archives
    /// that are there. Throws otherwise.
    /// </summary>
    internal static string ValidateGameRoot(string path)
    {
        var root = OperatingSystem.IsWindows() ? PathResolver.GetRealPath(path)! : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var manifestPath = Path.Combine(root, PatchStrings.TextEntry44());
        if (!File.Exists(manifestPath))
            throw new DirectoryNotFoundException("No game manifest in " + root);
        var manifest = PackageInstaller.ReadJsonFile<MetadataHolder<Dictionary<string, FileSizePair<string, long>>>>(manifestPath);
        if (manifest.Files is null || manifest.Files.Count == 0)
            throw new InvalidDataException("The game manifest lists no archives: " + manifestPath);
        return root;
    }

    /// <summary>
    /// One run: the skins are checked and applied, the game is started and watched, and the
    /// originals are restored once it exits, or as soon as a step fails.
    /// </summary>
    public async Task<LauncherHistoryItem> PlayAsync(CancellationToken cancellationToken = default)
    {
        var item = new LauncherHistoryItem { Action = "play", SkinIds = Settings.SelectedSkinIds.ToArray() };
        var log = new StringBuilder();
        RecoverySession? recovery = null;
        try
        {
            SetState(LauncherState.Preparing, "Checking the licence.", log);
            await authorizedOperation();
            var gameRoot = ResolveGameRoot(cancellationToken) ?? throw new DirectoryNotFoundException("No game folder was found; choose it first.");
            item.GameRoot = gameRoot;
            var skins = Skins.Where(skin => item.SkinIds.Contains(skin.Id)).ToList();
            if (skins.Count == 0)
                throw new InvalidOperationException("Select at least one skin.");

            var runDirectory = Path.Combine(RunsPath, item.Id);
            var replacements = Path.Combine(runDirectory, "replacements");
            item.PackageDirectory = Path.Combine(runDirectory, "package");
            SetState(LauncherState.Preparing, "Checking the skins' resources.", log);
            foreach (var skin in skins)
                PrepareReplacements(skin, replacements, log);
            if (!File.Exists(KeyPath))
            {
                Directory.CreateDirectory(DataRoot);
                File.WriteAllBytes(KeyPath, RandomNumberGenerator.GetBytes(128));
            }

            SetState(LauncherState.Preparing, "Building and applying the package.", log);
            PackageInstaller.ApplyPatch(gameRoot, replacements, item.PackageDirectory, KeyPath, gameRoot);
            recovery = new RecoverySession { PackageDirectory = item.PackageDirectory, GameRoot = gameRoot, State = "Applying", UpdatedUtc = DateTime.UtcNow };
            SaveRecovery(recovery);
            PackageInstaller.ApplyPackage(item.PackageDirectory, false, false, -1);
            recovery.State = "Applied";
            recovery.UpdatedUtc = DateTime.UtcNow;
            SaveRecovery(recovery);

            SetState(LauncherState.WaitingForGame, Settings.AutoStartGame ? "Starting the game." : "Start the game.", log);
            if (Settings.AutoStartGame)
                SetState(LauncherState.WaitingForGame, await StartGame(cancellationToken), log);
            while (!GameIsRunning())
                await Task.Delay(PollInterval, cancellationToken);
            SetState(LauncherState.GameRunning, "The game is running with the skins.", log);
            while (GameIsRunning())
                await Task.Delay(PollInterval, cancellationToken);

            SetState(LauncherState.Restoring, "The game has exited; restoring the original files.", log);
            Restore(recovery);
            recovery = null;
            item.Success = true;
            item.Summary = $"Played with {skins.Count} skin(s); the original files are restored.";
            SetState(LauncherState.Idle, item.Summary, log);
        }
        catch (Exception exception)
        {
            item.Summary = exception.Message;
            if (recovery is not null)
            {
                try
                {
                    Restore(recovery);
                    item.Summary += " The original files are restored.";
                }
                catch (Exception restoreFailure)
                {
                    item.Summary += " Restoring the original files failed too, and is offered again at the next start: " + restoreFailure.Message;
                }
            }

            SetState(LauncherState.Failed, item.Summary, log);
        }
        finally
        {
            FinishHistory(item, log);
        }

        return item;
    }

    /// <summary>Reverts a package that a run left applied; this needs no sign-in.</summary>
    public LauncherHistoryItem Recover(RecoverySession recovery)
    {
        var item = new LauncherHistoryItem { Action = "recover", GameRoot = recovery.GameRoot, PackageDirectory = recovery.PackageDirectory };
        var log = new StringBuilder();
        try
        {
            SetState(LauncherState.Restoring, "Restoring the original files of an earlier run.", log);
            Restore(recovery);
            item.Success = true;
            item.Summary = "The original files are restored.";
            SetState(LauncherState.Idle, item.Summary, log);
        }
        catch (Exception exception)
        {
            item.Summary = exception.Message;
            SetState(LauncherState.Failed, item.Summary, log);
        }
        finally
        {
            FinishHistory(item, log);
        }

        return item;
    }

    /// <summary>
    /// Checks one skin's resources and copies those PatchBundle takes into the replacement folder,
    /// under the names PatchBundle knows them by.
    /// </summary>
    private static void PrepareReplacements(SkinEntry skin, string replacements, StringBuilder log)
    {
        // A bundled skin's resources are the entries under its resource folder in the bundle.
        var resourceRoot = Path.Combine(skin.SourceDirectory, skin.ResourcesPath);
        var files = skin.ProtectedSource is { } bundle
            ? bundle.List(skin.ResourcesPath)
            : Directory.Exists(resourceRoot)
                ? Directory.EnumerateFiles(resourceRoot, "*", SearchOption.AllDirectories).Select(path => Path.GetRelativePath(resourceRoot, path).Replace('\\', '/')).Order().ToArray()
                : [];
        if (files.Length != skin.ResourceCount)
            throw new InvalidDataException($"The skin {skin.Name} holds {files.Length} resources, not {skin.ResourceCount}.");
        AudioEntryValidator.ValidateAudioList(skin.Id, files);
        DungeonEntryValidator.ValidateFileList(skin.Id, files);
        foreach (var file in files)
        {
            var data = skin.ProtectedSource?.Bytes(Path.Join(skin.ResourcesPath, file)) ?? File.ReadAllBytes(Path.Combine(resourceRoot, file));
            string? target = null;
            if (AudioEntryValidator.IsAudioEntry(file))
            {
                AudioEntryValidator.ValidateAudioEntry(file, data);
                target = PatchStrings.TextEntry249();
            }
            else if (DungeonEntryValidator.IsDirectEntry(file))
            {
                DungeonEntryValidator.ValidateDirectEntry(file, data);
                target = PatchStrings.TextEntry263();
            }
            else
            {
                if (file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    PngChunkValidator.DecompressImage(data);
                else
                    PngChunkValidator.ValidateStream(data);
                // The direct-entry skin's resource replaces the direct entry, which has no pinned content.
                if (skin.Id == DungeonEntryValidator.DirectEntryName)
                    target = PatchStrings.TextEntry268();
            }

            if (target is null)
            {
                log.AppendLine($"{skin.Id}: {file} checked; no game entry takes it.");
                continue;
            }

            var targetPath = PackageInstaller.ResolveSafePath(replacements, target);
            if (File.Exists(targetPath))
                throw new InvalidDataException($"Two selected skins replace the same game entry: {file}");
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.WriteAllBytes(targetPath, data);
            log.AppendLine($"{skin.Id}: {file} checked and packaged.");
        }
    }

    /// <summary>Reverts the package when the game folder still holds it, then drops the recovery entry.</summary>
    private void Restore(RecoverySession recovery)
    {
        if (File.Exists(Path.Combine(recovery.GameRoot, PatchStrings.TextEntry66())))
            PackageInstaller.RevertPackage(recovery.PackageDirectory, false, -1);
        Recovery.Remove(recovery);
        File.Delete(RecoveryFile(recovery));
    }

    private void SaveRecovery(RecoverySession recovery)
    {
        if (!Recovery.Contains(recovery))
            Recovery.Add(recovery);
        Save(RecoveryFile(recovery), recovery);
    }

    /// <summary>One file per run, named after the run folder that holds the package.</summary>
    private string RecoveryFile(RecoverySession recovery) =>
        Path.Combine(RecoveryPath, Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(recovery.PackageDirectory))) + ".json");

    private void SetState(LauncherState state, string detail, StringBuilder log)
    {
        State = state;
        log.AppendLine($"{DateTime.UtcNow:O} {state}: {detail}");
        StateChanged?.Invoke(state, detail);
    }

    private void FinishHistory(LauncherHistoryItem item, StringBuilder log)
    {
        item.CompletedUtc = DateTime.UtcNow;
        item.LogPath = Path.Combine(LogPath, item.Id + ".log");
        Directory.CreateDirectory(LogPath);
        File.WriteAllText(item.LogPath, log.ToString());
        History.Insert(0, item);
        Save(HistoryPath, History);
    }

    private static T? Load<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) : null;

    private static void Save<T>(string path, T value)
    {
        EnsureNoReparsePoints(path);
        PackageInstaller.WriteJsonFile(path, value);
    }
}
