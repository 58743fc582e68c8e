/*
 * Checks two known resources against fixed values: each class compares a path or name, an exact
 * byte length and a lowercase hex SHA-256, and throws InvalidDataException on any mismatch without
 * saying which part failed. The Entries methods vet a whole list of mod paths: a path with the
 * class's watched suffix is allowed only for one mod name and one exact path, and that mod must
 * supply exactly the expected set.
 */
using System.Security.Cryptography;
using App.Localization;

namespace PatchBundle;

static class AudioPatchVerifier
{
    internal const string DualDaggerEntryName   = "dual-dagger-darkelf-double";
    internal const string SoundResourcePath     = "sound/100152.ogg";
    internal const string AudioEntryName        = "dual-dagger-audio";
    internal const string ExpectedSha256        = "451e683af4a1eeb213696fd147af57ae836b5bf02a10b0014d121193ddb9e197";
    internal const string ExpectedPatchedSha256 = "b9d0a43c05396a715725458b766b16f1c0347f6ef6f62f844bcfb0b461f9096b";
    internal const int    ExpectedSize          = 6986;
    /// <summary>
    /// The comparison is ordinal, so case and every character must match exactly.
    /// </summary>
    internal static bool IsAudioPath(string path) => path.Equals(EncodedStringTable.TextEntry249(), System.StringComparison.Ordinal);
    internal static void VerifyAudioEntry(string path, byte[] data)
    {
        // All three tests share one exception, so a caller cannot tell a wrong path from a wrong
        // size or hash.
        if (!IsAudioPath(path) || data.Length != ExpectedSize || HashHex(data) != EncodedStringTable.TextEntry296()) throw new System.IO.InvalidDataException(EncodedStringTable.TextEntry297());
    }
    internal static void VerifyAudioPayload(string resourceName, string entryName, byte[] data)
    {
        // Both names must match exactly before the data's size and hash are checked.
        if (resourceName != EncodedStringTable.TextEntry57() || entryName != EncodedStringTable.TextEntry250() || data.Length != ExpectedSize || HashHex(data) != EncodedStringTable.TextEntry298())
            throw new System.IO.InvalidDataException(EncodedStringTable.TextEntry299());
    }
    internal static void VerifyAudioEntries(string modName, System.Collections.Generic.IEnumerable<string> paths)
    {
        // The input is materialized once because it is walked, counted and compared again below.
        var allPaths = System.Linq.Enumerable.ToArray(paths);
        // The suffix match ignores case but IsAudioPath does not, so a matching path in a
        // different case is rejected.
        foreach (var audioPath in System.Linq.Enumerable.Where(allPaths, path => path.EndsWith(EncodedStringTable.TextEntry55(), System.StringComparison.OrdinalIgnoreCase)))
            if (modName != EncodedStringTable.TextEntry300() || !IsAudioPath(audioPath)) throw new System.IO.InvalidDataException(EncodedStringTable.TextEntry301());
        // Other mods pass as long as they carry no path with the suffix.
        if (modName != EncodedStringTable.TextEntry300()) return;
        var expected = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { EncodedStringTable.TextEntry249() };
        // Two ids times eight indices add 16 generated paths to the audio path, 17 in all.
        foreach (var id in new[] { 30630, 30631 })
            for (int index = 0; index < 8; index++)
                expected.Add($"{EncodedStringTable.TextEntry302()}{id}{EncodedStringTable.TextEntry223()}{index}{EncodedStringTable.TextEntry303()}");
        // SetEquals ignores duplicates, so the length test is needed: the 17 expected paths plus
        // one repeat gives 18 and fails.
        if (allPaths.Length != expected.Count || !expected.SetEquals(allPaths))
            throw new System.IO.InvalidDataException(EncodedStringTable.TextEntry304());
    }
    /// <summary>
    /// Produces the 32-byte digest as 64 lowercase hex characters, matching the case of the
    /// compared strings.
    /// </summary>
    private static string HashHex(byte[] data) => System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
}

static class PayloadVerifier
{
    internal const string DirectEntryName       = "npc-dungeon-direct-entry";
    internal const string UmlResourcePath       = "data/uml/orenmagicgate1.uml";
    internal const string EntryName             = "npc-dungeon-entry";
    internal const string ExpectedSha256        = "ebc8320995fdfff7a01db8192e5e2fd334e402c4fbcc0112387644e9e9ec96a7";
    internal const string ExpectedPatchedSha256 = "f611290d4411a468193208be465b53146d9a7a913006afe1dadb362d9c148b29";
    internal const int    ExpectedSize          = 762;
    internal const int    ExpectedPatchedSize   = 383;
    internal static bool IsEntryName(string path) => path.Equals(EncodedStringTable.TextEntry263(), System.StringComparison.Ordinal);
    internal static void VerifyEntry(string path, byte[] data)
    {
        // The path, the 762-byte length and the hash must all match.
        if (!IsEntryName(path) || data.Length != ExpectedSize || HashHex(data) != EncodedStringTable.TextEntry289()) throw new System.IO.InvalidDataException(EncodedStringTable.TextEntry290());
    }
    internal static void VerifyPayloadBytes(byte[] data)
    {
        // Only the 383-byte length and the hash are checked here; no path is involved.
        if (data.Length != ExpectedPatchedSize || HashHex(data) != EncodedStringTable.TextEntry291()) throw new System.IO.InvalidDataException(EncodedStringTable.TextEntry292());
    }
    internal static void VerifyEntries(string modName, System.Collections.Generic.IEnumerable<string> paths)
    {
        var allPaths = System.Linq.Enumerable.ToArray(paths);
        // A path with this suffix is allowed only if it is the exact entry name and the mod name
        // matches.
        foreach (var entryPath in System.Linq.Enumerable.Where(allPaths, path => path.EndsWith(EncodedStringTable.TextEntry56(), System.StringComparison.OrdinalIgnoreCase)))
            if (!IsEntryName(entryPath) || modName != EncodedStringTable.TextEntry293()) throw new System.IO.InvalidDataException(EncodedStringTable.TextEntry294());
        // For that mod, the list must be exactly the single entry path; other mods need nothing
        // more.
        if (modName == EncodedStringTable.TextEntry293())
        {
            if (allPaths.Length != 1 || !IsEntryName(allPaths[0])) throw new System.IO.InvalidDataException(EncodedStringTable.TextEntry295());
        }
    }
    private static string HashHex(byte[] data) => System.Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
