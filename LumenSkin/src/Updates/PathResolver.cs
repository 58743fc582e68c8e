/*
 * Finds usable paths on the local machine. ResolveFirstValidFrom tries a preferred path and then
 * each candidate, normalizing and deduplicating them, and returns the first result its validator
 * yields without a file-system or data error; ResolveFirstValid passes EnumerateGameRoots as the
 * candidates. GetRealPath follows directory reparse points one hop at a time, restarting the walk
 * after each hop. The enumerators lazily yield further locations, and IsFileSystemException
 * decides which exceptions mean a path is unusable rather than a failure.
 */
using System.IO;
using App.Resources;

namespace Updates;

internal static partial class PathResolver {
    internal static string? ResolveFirstValid(string preferredPath, Func<string, string> validator, CancellationToken cancellationToken = default) {
        return ResolveFirstValidFrom(preferredPath, EnumerateGameRoots(cancellationToken), validator, cancellationToken);
    }

    internal static string? ResolveFirstValidFrom(
        string? preferredPath,
        IEnumerable<string> candidates,
        Func<string, string> validator,
        CancellationToken cancellationToken = default
    ) {
        cancellationToken.ThrowIfCancellationRequested();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The preferred path goes first; if null or blank it is skipped like any blank candidate.
        foreach (var candidate in candidates.Prepend(preferredPath)) {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(candidate)) {
                continue;
            }

            try {
                // Outer spaces, then quotes, are stripped before expansion, so ` "%TEMP%\x" ` and
                // `%TEMP%\x` share one case-insensitive key and the second is skipped.
                var expanded = Environment.ExpandEnvironmentVariables(candidate.Trim().Trim('"'));
                if (!seen.Add(expanded)) {
                    continue;
                }

                // The first validator call that returns ends the search, whatever it returns; a
                // file-system exception or InvalidDataException moves to the next candidate, and
                // any other exception escapes.
                var result = validator(expanded);
                cancellationToken.ThrowIfCancellationRequested();
                return result;
            }
            catch (Exception exception) when (IsFileSystemException(exception) || exception is InvalidDataException) {
                continue;
            }
        }

        // Null means every candidate was blank, a duplicate or rejected.
        cancellationToken.ThrowIfCancellationRequested();
        return null;
    }

    internal static string? GetRealPath(string path) {
        var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { current };
        // At most 41 passes; each link found restarts the walk on the new path, so a longer chain
        // ends in the final throw.
        for (var attempt = 0; attempt <= 40; attempt++) {
            // Only C:\-style paths pass, so UNC and device paths fail here, as do link targets
            // outside that form; the drive check below repeats because a link can lead to another
            // drive.
            if (current.Length < 3 || !char.IsAsciiLetter(current[0]) || current[1] != ':' || current[2] != '\\') {
                throw new InvalidDataException(StringTable.StringAt167());
            }

            var root = Path.GetPathRoot(current)!;
            var drive = new DriveInfo(root);
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady) {
                throw new InvalidDataException(StringTable.StringAt168());
            }

            var partialPath = root;
            var redirected = false;
            // The walk combines one string-table segment onto the root first, then the path's own
            // segments from left to right.
            foreach (
                var segment in new[] { StringTable.StringAt37() }.Concat(
                    current[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                )
            ) {
                partialPath = Path.Combine(partialPath, segment);
                FileAttributes attributes;
                try {
                    attributes = File.GetAttributes(partialPath);
                }
                catch (FileNotFoundException exception) {
                    // Every prefix must exist and be a directory; a missing one surfaces as
                    // DirectoryNotFoundException naming the partial path.
                    throw new DirectoryNotFoundException(StringTable.StringAt169() + partialPath, exception);
                }

                if ((attributes & FileAttributes.Directory) == 0) {
                    throw new DirectoryNotFoundException(StringTable.StringAt170() + partialPath);
                }

                if ((attributes & FileAttributes.ReparsePoint) == 0) {
                    continue;
                }

                var target = new DirectoryInfo(partialPath).ResolveLinkTarget(false);
                if (target is null) {
                    throw new InvalidDataException(StringTable.StringAt171() + partialPath);
                }

                // The unresolved remainder is re-attached to the target: with C:\a linking to
                // D:\x, C:\a\b becomes D:\x\b; when the link is the last segment GetRelativePath
                // gives "." and the target itself results.
                current = Path.TrimEndingDirectorySeparator(
                    Path.GetFullPath(Path.Combine(target.FullName, Path.GetRelativePath(partialPath, current)))
                );
                // A repeated path means the links form a loop.
                if (!visited.Add(current)) {
                    throw new InvalidDataException(StringTable.StringAt172());
                }

                redirected = true;
                break;
            }

            if (!redirected) {
                return current;
            }
        }

        throw new InvalidDataException(StringTable.StringAt173());
    }

    /// <summary>
    /// Yields firstDirectory's path before secondDirectory's, skipping blank ones, then seven fixed
    /// relative paths per source root, so at most 2 + 7 × roots; existence is never checked.
    /// </summary>
    internal static IEnumerable<string> EnumerateCandidatePaths(IEnumerable<string> sourceRoots, string secondDirectory, string firstDirectory) {
        foreach (var directory in new[] { firstDirectory, secondDirectory }) {
            if (!string.IsNullOrWhiteSpace(directory)) {
                yield return Path.Combine(directory, StringTable.CachedString594(), StringTable.CachedString595());
            }
        }

        foreach (var root in sourceRoots) {
            foreach (
                var relativePath in new[] {
                    StringTable.CachedString596(),
                    StringTable.CachedString597(),
                    StringTable.CachedString595(),
                    StringTable.CachedString598(),
                    StringTable.CachedString599(),
                    StringTable.CachedString600(),
                    StringTable.CachedString601(),
                }
            ) {
                yield return Path.Combine(root, relativePath);
            }
        }
    }

    private static IEnumerable<string> EnumerateFixedDriveRoots(CancellationToken cancellationToken) {
        DriveInfo[] drives;
        try {
            drives = DriveInfo.GetDrives();
        }
        catch (Exception exception) when (IsFileSystemException(exception)) {
            // A failing drive list yields nothing instead of throwing.
            drives = [];
        }

        foreach (var drive in drives) {
            cancellationToken.ThrowIfCancellationRequested();
            string? rootDirectory = null;
            try {
                // Only fixed, ready drives; a drive whose properties throw is skipped.
                if (drive.DriveType == DriveType.Fixed && drive.IsReady) {
                    rootDirectory = drive.RootDirectory.FullName;
                }
            }
            catch (Exception exception) when (IsFileSystemException(exception)) {
                continue;
            }

            if (rootDirectory is not null) {
                yield return rootDirectory;
            }
        }
    }

    /// <summary>
    /// False for null and any other type, which callers then let propagate.
    /// </summary>
    private static bool IsFileSystemException(Exception? exception) {
        return exception
            is IOException
                or ArgumentException
                or UnauthorizedAccessException
                or System.Security.SecurityException
                or NotSupportedException;
    }
}
