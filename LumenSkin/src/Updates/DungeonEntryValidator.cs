/*
 * Checks dungeon update entries against fixed expectations and throws InvalidDataException on any
 * mismatch. A direct entry needs a matching name, 762 bytes and a matching lowercase hex SHA-256
 * digest. A separate data file needs only 383 bytes and a matching digest. ValidateFileList limits
 * files with the checked extension to the direct entry, allowed only under one listing name, and
 * requires that listing to hold exactly that one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using App.Resources;

namespace Updates;

internal static class DungeonEntryValidator
{
    internal const string DirectEntryName = "npc-dungeon-direct-entry";
    internal const string MapDataPath = "data/uml/orenmagicgate1.uml";
    internal const string EntryName = "npc-dungeon-entry";
    internal const string PrimaryHash = "ebc8320995fdfff7a01db8192e5e2fd334e402c4fbcc0112387644e9e9ec96a7";
    internal const string SecondaryHash = "f611290d4411a468193208be465b53146d9a7a913006afe1dadb362d9c148b29";
    internal const int MapFileSize = 762;
    internal const int ShortFileSize = 383;

    internal static bool IsDirectEntry(string name)
    {
        return name.Equals(StringTable.StringAt7(), StringComparison.Ordinal);
    }

    internal static void ValidateDirectEntry(string name, byte[] data)
    {
        // Short-circuiting skips hashing when the name or length already fails.
        if (!IsDirectEntry(name) || data.Length != MapFileSize || ComputeSha256(data) != StringTable.StringAt8())
        {
            throw new InvalidDataException(StringTable.StringAt9());
        }
    }

    internal static void ValidateDataFile(byte[] data)
    {
        // No name is checked here, so the caller decides which file this applies to.
        if (data.Length != ShortFileSize || ComputeSha256(data) != StringTable.StringAt10())
        {
            throw new InvalidDataException(StringTable.StringAt11());
        }
    }

    internal static void ValidateFileList(string entryName, IEnumerable<string> files)
    {
        var fileArray = files.ToArray();
        foreach (var file in fileArray.Where(HasExpectedExtension))
        {
            // An extension file fails if it is not the direct entry or if the listing belongs to
            // any entry other than StringAt12.
            if (!IsDirectEntry(file) || entryName != StringTable.StringAt12())
            {
                throw new InvalidDataException(StringTable.StringAt13());
            }
        }

        if (entryName == StringTable.StringAt12())
        {
            // The length test runs first, so an empty listing throws InvalidDataException instead
            // of failing on the index.
            if (fileArray.Length != 1 || !IsDirectEntry(fileArray[0]))
            {
                throw new InvalidDataException(StringTable.StringAt14());
            }
        }
    }

    private static bool HasExpectedExtension(string file)
    {
        return file.EndsWith(StringTable.CachedString525(), StringComparison.OrdinalIgnoreCase);
    }

    private static string ComputeSha256(byte[] data)
    {
        // Lowercasing matches the uppercase output of Convert.ToHexString to the expected
        // lowercase digest.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }
}
