/*
 * Moves launcher data from a legacy folder under local application data into the current one,
 * once. MigrateLegacyStorage holds an exclusive lock file in the legacy root while copying and
 * writes a marker in the target only after all copies, so an interrupted run repeats next call.
 * Copies never overwrite: files go through a temporary name and a move, directories through a
 * staging folder and a rename. Sources, destinations and staging paths are checked for reparse
 * points before use.
 */
using System.IO;
using App.Resources;

namespace Updates;

internal static class SkinStorage
{
    /// <summary>
    /// Recomputed on each read; the two roots differ only in their first folder under
    /// LocalApplicationData.
    /// </summary>
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.StringAt174(), StringTable.StringAt175());

    public static string LegacyRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.StringAt176(), StringTable.StringAt175());

    public static void MigrateLegacyStorage(string targetRoot, string legacyRoot) {
        // No legacy root means nothing to do, and the target is not created.
        if (!Directory.Exists(legacyRoot)) {
            return;
        }

        EnsureNoReparsePoints(targetRoot);
        EnsureNoReparsePoints(legacyRoot);
        Directory.CreateDirectory(targetRoot);
        var markerPath = Path.Combine(targetRoot, StringTable.StringAt177());
        if (File.Exists(markerPath)) {
            return;
        }

        // FileShare.None makes a concurrent attempt fail with an IOException while this handle is
        // open; the lock file is created if missing and left in place.
        using (
            new FileStream(
                Path.Combine(legacyRoot, StringTable.StringAt178()),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None
            )
        ) {
            foreach (var fileName in new[] { StringTable.StringAt179(), StringTable.StringAt180() }) {
                CopyFileAtomic(Path.Combine(legacyRoot, fileName), Path.Combine(targetRoot, fileName));
            }

            var legacyCollectionPath = Path.Combine(legacyRoot, StringTable.StringAt124());
            var targetCollectionPath = Path.Combine(targetRoot, StringTable.StringAt124());
            if (Directory.Exists(legacyCollectionPath)) {
                EnsureNoReparsePoints(legacyCollectionPath);
                EnsureNoReparsePoints(targetCollectionPath);
                Directory.CreateDirectory(targetCollectionPath);
                // Each entry is copied whole or not at all; one already in the target is left as
                // is.
                foreach (var entryDirectory in Directory.EnumerateDirectories(legacyCollectionPath)) {
                    CopyDirectoryAtomic(entryDirectory, Path.Combine(targetCollectionPath, Path.GetFileName(entryDirectory)));
                }
            }

            var legacySinglePath = Path.Combine(legacyRoot, StringTable.StringAt181());
            if (Directory.Exists(legacySinglePath)) {
                CopyDirectoryAtomic(legacySinglePath, Path.Combine(targetRoot, StringTable.StringAt181()));
            }

            // These are merged file by file instead, so only files absent from the target are
            // added.
            foreach (var directoryName in new[] { StringTable.StringAt182(), StringTable.StringAt125() }) {
                var legacyDirectory = Path.Combine(legacyRoot, directoryName);
                if (Directory.Exists(legacyDirectory)) {
                    CopyDirectoryContents(legacyDirectory, Path.Combine(targetRoot, directoryName));
                }
            }

            // Written last: if any copy throws there is no marker, and the next call retries,
            // skipping what already exists.
            File.WriteAllText(markerPath, StringTable.StringAt183());
        }
    }

    private static void CopyDirectoryAtomic(string sourceDirectory, string destinationDirectory) {
        EnsureNoReparsePoints(sourceDirectory);
        EnsureNoReparsePoints(destinationDirectory);
        if (Directory.Exists(destinationDirectory) || File.Exists(destinationDirectory)) {
            return;
        }

        // Staging sits beside the destination, named after it plus a suffix and a GUID, so the
        // final Directory.Move is a rename inside one parent.
        var parentDirectory = Path.GetFullPath(Path.GetDirectoryName(destinationDirectory)!);
        var stagingPrefix = Path.GetFileName(destinationDirectory) + StringTable.StringAt184();
        var stagingPath = Path.Combine(parentDirectory, stagingPrefix + Guid.NewGuid().ToString(StringTable.StringAt166()));
        try {
            CopyDirectoryContents(sourceDirectory, stagingPath);
            Directory.Move(stagingPath, destinationDirectory);
        }
        finally {
            // Left only when the copy or move failed; before the recursive delete the path must
            // still lie inside the parent and carry the staging prefix, or InvalidDataException is
            // thrown.
            if (Directory.Exists(stagingPath)) {
                var fullStagingPath = Path.GetFullPath(stagingPath);
                var separator = Path.DirectorySeparatorChar;
                if (
                    !fullStagingPath.StartsWith(parentDirectory + separator, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(stagingPath).StartsWith(stagingPrefix, StringComparison.Ordinal)
                ) {
                    throw new InvalidDataException(StringTable.StringAt185());
                }

                EnsureNoReparsePoints(stagingPath);
                Directory.Delete(stagingPath, true);
            }
        }
    }

    /// <summary>
    /// The reparse check runs at every level, so a link anywhere stops the copy and keeps what was
    /// already copied.
    /// </summary>
    private static void CopyDirectoryContents(string sourceDirectory, string destinationDirectory)
    {
        EnsureNoReparsePoints(sourceDirectory);
        EnsureNoReparsePoints(destinationDirectory);
        Directory.CreateDirectory(destinationDirectory);
        foreach (var filePath in Directory.EnumerateFiles(sourceDirectory))
        {
            CopyFileAtomic(filePath, Path.Combine(destinationDirectory, Path.GetFileName(filePath)));
        }

        foreach (var subdirectory in Directory.EnumerateDirectories(sourceDirectory))
        {
            CopyDirectoryContents(subdirectory, Path.Combine(destinationDirectory, Path.GetFileName(subdirectory)));
        }
    }

    private static void CopyFileAtomic(string sourcePath, string destinationPath)
    {
        if (!File.Exists(sourcePath))
        {
            return;
        }

        EnsureNoReparsePoints(sourcePath);
        EnsureNoReparsePoints(destinationPath);
        if (File.Exists(destinationPath))
        {
            return;
        }

        var temporaryPath = destinationPath + StringTable.StringAt186() + Guid.NewGuid().ToString(StringTable.StringAt166()) + StringTable.StringAt187();
        try
        {
            File.Copy(sourcePath, temporaryPath);
            // Throws if the destination appeared after the check above; the finally then removes
            // the temporary file.
            File.Move(temporaryPath, destinationPath);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    internal static void EnsureNoReparsePoints(string path) {
        // Climbs to the root, where GetDirectoryName returns null, skipping components that don't
        // exist yet; for C:\a\b\c it checks c, b, a and C:\.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current)) {
            if ((Directory.Exists(current) || File.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) {
                throw new InvalidDataException(StringTable.StringAt188());
            }
        }
    }
}
