/*
 * Plain mutable data classes for the launcher: one skin's metadata, launcher settings, a recovery
 * session record and a history record per launcher action. Each string field starts from a
 * string-table value and each array starts empty, so a new object has those values rather than
 * null. System.Text.Json also keeps these initial values for any property missing from the JSON it
 * reads. Members marked JsonIgnore stay out of JSON. No setter validates, so null or any other
 * assigned value is stored as given.
 */
using System.Text.Json.Serialization;
using App.Resources;
using Updates;

namespace LumenSkin;

/// <summary>
/// SourceDirectory and ProtectedSource are JsonIgnore, so only the other twelve properties are read
/// from or written to JSON.
/// </summary>
public sealed class SkinEntry
{
    private string id = StringTable.StringAt37();
    private string name = StringTable.StringAt37();
    private string subtitle = StringTable.StringAt37();
    private string category = StringTable.StringAt37();
    private string description = StringTable.StringAt37();
    private string color = StringTable.StringAt161();
    private string version = StringTable.StringAt162();
    private string preview = StringTable.StringAt163();
    private string previewBlend = StringTable.StringAt164();
    private string[] frames = [];
    private string resourcesPath = StringTable.StringAt165();
    /// <summary>
    /// Stays 0 until set; nothing here ties it to Frames or to the files under ResourcesPath.
    /// </summary>
    private int resourceCount;
    private string sourceDirectory = StringTable.StringAt37();

    public string Id
    {
        get => id;
        set => id = value;
    }

    public string Name
    {
        get => name;
        set => name = value;
    }

    public string Subtitle
    {
        get => subtitle;
        set => subtitle = value;
    }

    public string Category
    {
        get => category;
        set => category = value;
    }

    public string Description
    {
        get => description;
        set => description = value;
    }

    public string Color
    {
        get => color;
        set => color = value;
    }

    public string Version
    {
        get => version;
        set => version = value;
    }

    public string Preview
    {
        get => preview;
        set => preview = value;
    }

    public string PreviewBlend
    {
        get => previewBlend;
        set => previewBlend = value;
    }

    public string[] Frames
    {
        get => frames;
        set => frames = value;
    }

    public string ResourcesPath
    {
        get => resourcesPath;
        set => resourcesPath = value;
    }

    public int ResourceCount
    {
        get => resourceCount;
        set => resourceCount = value;
    }

    /// <summary>
    /// Never filled from JSON, so a deserialized entry keeps the initializer value here until code
    /// assigns it.
    /// </summary>
    [JsonIgnore]
    public string SourceDirectory
    {
        get => sourceDirectory;
        set => sourceDirectory = value;
    }

    /// <summary>
    /// Internal, also skipped by JSON, and null unless set, so readers must handle a missing
    /// SkinBundle.
    /// </summary>
    [JsonIgnore]
    internal SkinBundle? ProtectedSource { get; set; }
}

public sealed class LauncherSettings
{
    private string gameRoot = StringTable.StringAt37();
    private string[] selectedSkinIds = [];
    /// <summary>
    /// Defaults to true, so settings JSON that omits this property leaves auto-start on.
    /// </summary>
    private bool autoStartGame = true;

    public string GameRoot
    {
        get => gameRoot;
        set => gameRoot = value;
    }

    public string[] SelectedSkinIds
    {
        get => selectedSkinIds;
        set => selectedSkinIds = value;
    }

    public bool AutoStartGame
    {
        get => autoStartGame;
        set => autoStartGame = value;
    }
}

/// <summary>
/// State and Detail are free-form strings with no fixed values in this class; UpdatedUtc is
/// default(DateTime) until assigned, and its Kind is not checked.
/// </summary>
public sealed class RecoverySession
{
    private string packageDirectory = StringTable.StringAt37();
    private string gameRoot = StringTable.StringAt37();
    private string state = StringTable.StringAt37();
    private DateTime updatedUtc;
    private string detail = StringTable.StringAt37();

    public string PackageDirectory
    {
        get => packageDirectory;
        set => packageDirectory = value;
    }

    public string GameRoot
    {
        get => gameRoot;
        set => gameRoot = value;
    }

    public string State
    {
        get => state;
        set => state = value;
    }

    public DateTime UpdatedUtc
    {
        get => updatedUtc;
        set => updatedUtc = value;
    }

    public string Detail
    {
        get => detail;
        set => detail = value;
    }
}

/// <summary>
/// Each construction stamps a fresh GUID Id and the current UTC time as StartedUtc, and
/// deserialization overwrites them when the JSON has them; CompletedUtc stays null and Success
/// false until set.
/// </summary>
public sealed class LauncherHistoryItem
{
    /// <summary>
    /// Formatted with a format string from the string table; assigning Id later replaces it.
    /// </summary>
    private string id = Guid.NewGuid().ToString(StringTable.StringAt166());
    private DateTime startedUtc = DateTime.UtcNow;
    private DateTime? completedUtc;
    private string gameRoot = StringTable.StringAt37();
    private string[] skinIds = [];
    private string action = StringTable.StringAt37();
    private bool success;
    private string summary = StringTable.StringAt37();
    private string logPath = StringTable.StringAt37();
    private string packageDirectory = StringTable.StringAt37();

    public string Id
    {
        get => id;
        set => id = value;
    }

    public DateTime StartedUtc
    {
        get => startedUtc;
        set => startedUtc = value;
    }

    public DateTime? CompletedUtc
    {
        get => completedUtc;
        set => completedUtc = value;
    }

    public string GameRoot
    {
        get => gameRoot;
        set => gameRoot = value;
    }

    public string[] SkinIds
    {
        get => skinIds;
        set => skinIds = value;
    }

    public string Action
    {
        get => action;
        set => action = value;
    }

    public bool Success
    {
        get => success;
        set => success = value;
    }

    public string Summary
    {
        get => summary;
        set => summary = value;
    }

    public string LogPath
    {
        get => logPath;
        set => logPath = value;
    }

    public string PackageDirectory
    {
        get => packageDirectory;
        set => packageDirectory = value;
    }
}
