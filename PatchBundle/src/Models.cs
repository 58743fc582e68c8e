/*
 * Defines the data shapes for patching: immutable records for a hashed file, a per-path change,
 * and an archive entry holding patch data, plus mutable manifest and state classes whose defaults
 * come from the string table. PatchException is an IOException that wraps an inner exception, and
 * Main gives it its own exit code.
 */
using App.Localization;

namespace PatchBundle;

internal sealed record SessionFile(string Path, string SHA256, long Size);

/// <summary>
/// Original hash and size are nullable, so a change can carry patched values with no original.
/// </summary>
internal sealed record ChangeRecord(string Path, string? OriginalSHA256, long? OriginalSize, string PatchedSHA256, long PatchedSize);

internal sealed record PatchResource(string Archive, string Entry, string OriginalSHA256, string PatchedSHA256, long OriginalSize, long PatchedSize, long ManifestArchiveSize);

internal sealed class PatchManifest
{
    public int Version { get; set; } = 1;
    public string GameRoot { get; set; } = EncodedStringTable.TextEntry26();
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public List<SessionFile> Guards { get; set; } = [];
    public List<ChangeRecord> Changes { get; set; } = [];
    public List<PatchResource> Resources { get; set; } = [];
    /// <summary>
    /// Default notes are four table strings; the last interpolates the literal 4096 between two
    /// entries.
    /// </summary>
    public string[] Notes { get; set; } =
    [
        EncodedStringTable.TextEntry27(),
        EncodedStringTable.TextEntry28(),
        EncodedStringTable.TextEntry29(),
        $"{EncodedStringTable.TextEntry30()}4096{EncodedStringTable.TextEntry31()}"
    ];
}

internal sealed class PatchState
{
    /// <summary>
    /// Each new instance gets a fresh GUID, formatted with a table-supplied format string.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString(EncodedStringTable.TextEntry32());
    public string PackageSHA256 { get; set; } = EncodedStringTable.TextEntry26();
    public string State { get; set; } = EncodedStringTable.TextEntry33();
    public List<string> CreatedDirectories { get; set; } = [];
    public List<string> Completed { get; set; } = [];
    public List<SessionFile> PreservedAddedFiles { get; set; } = [];
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Has no inner exception and is not a PatchException, so Main reports it with exit code 1.
/// </summary>
internal sealed class PatchRejectedException(string message) : IOException(message);

internal sealed class PatchException(string message, Exception inner)
    : IOException(message, inner);
