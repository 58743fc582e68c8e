/*
 * Checks audio update entries against fixed expectations and throws InvalidDataException on any
 * mismatch. Names are compared ordinally with StringTable values. File contents must have an exact
 * length and a lowercase hex SHA-256 digest equal to a StringTable value. ValidateAudioList checks
 * a whole listing: files with the checked extension may appear only under one entry name, and for
 * that entry the listing must match a generated name set exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using App.Resources;

namespace Updates;

internal static class AudioEntryValidator
{
    internal const string DualDaggerEntryName = "dual-dagger-darkelf-double";
    internal const string AudioPath = "sound/100152.ogg";
    internal const string AudioEntryName = "dual-dagger-audio";
    internal const string PrimaryHash = "451e683af4a1eeb213696fd147af57ae836b5bf02a10b0014d121193ddb9e197";
    internal const string SecondaryHash = "b9d0a43c05396a715725458b766b16f1c0347f6ef6f62f844bcfb0b461f9096b";
    internal const int AudioFileSize = 6986;

    internal static bool IsAudioEntry(string name)
    {
        return name.Equals(StringTable.StringAt15(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Every condition shares one exception; because of short-circuiting, the hash is computed only
    /// when the name and the 6986-byte length already match.
    /// </summary>
    internal static void ValidateAudioEntry(string name, byte[] data)
    {
        if (!IsAudioEntry(name) || data.Length != AudioFileSize || ComputeSha256(data) != StringTable.StringAt16())
        {
            throw new InvalidDataException(StringTable.StringAt17());
        }
    }

    internal static void ValidateAudioPair(string entryName, string path, byte[] data)
    {
        if (entryName != StringTable.StringAt18() || path != StringTable.StringAt19() || data.Length != AudioFileSize || ComputeSha256(data) != StringTable.StringAt20())
        {
            throw new InvalidDataException(StringTable.StringAt21());
        }
    }

    internal static void ValidateAudioList(string entryName, IEnumerable<string> files)
    {
        // The listing is copied to an array so the input is enumerated once and its length can be
        // compared later.
        var fileArray = files.ToArray();
        foreach (var file in fileArray.Where(HasExpectedExtension))
        {
            // Any file with the extension fails unless it is the audio entry and the listing
            // belongs to the StringAt22 entry.
            if (entryName != StringTable.StringAt22() || !IsAudioEntry(file))
            {
                throw new InvalidDataException(StringTable.StringAt23());
            }
        }

        // Any other entry name passes once no extension file has thrown.
        if (entryName != StringTable.StringAt22())
        {
            return;
        }

        var expected = new HashSet<string>(StringComparer.Ordinal) { StringTable.StringAt15() };
        // Two bank ids times eight indices give sixteen generated names, plus the audio name: at
        // most 17, since the set drops repeats.
        foreach (var bankId in new[] { 30630, 30631 })
        {
            for (var index = 0; index < 8; index++)
            {
                expected.Add($"{StringTable.StringAt24()}{bankId}{StringTable.StringAt25()}{index}{StringTable.StringAt26()}");
            }
        }

        // SetEquals ignores repeats, so the length check rejects a listing such as 18 names with
        // one repeated.
        if (fileArray.Length != expected.Count || !expected.SetEquals(fileArray))
        {
            throw new InvalidDataException(StringTable.StringAt27());
        }
    }

    private static bool HasExpectedExtension(string file)
    {
        return file.EndsWith(StringTable.CachedString526(), StringComparison.OrdinalIgnoreCase);
    }

    private static string ComputeSha256(byte[] data)
    {
        // Convert.ToHexString yields uppercase, so the digest is lowercased before the ordinal
        // comparison.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }
}
