using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using App.Resources;
using LumenSkin;

namespace Updates;

internal sealed class BundledFiles
{
    /// <summary>
    /// Hashes are computed once, from the embedded resources themselves. Either both resources
    /// exist or neither; exactly one throws on first access.
    /// </summary>
    private static readonly Lazy<(string FileName, string ResourceName, string Sha256)[]> Entries = new(() =>
    {
        var entries = new List<(string FileName, string ResourceName, string Sha256)>();
        foreach ((string fileName, string resourceName) in new[]
        {
            (StringTable.StringAt191(), StringTable.CachedString707()),
            (StringTable.StringAt193(), StringTable.CachedString708())
        })
        {
            using Stream? resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (resource is null)
            {
                continue;
            }

            entries.Add((fileName, resourceName, Convert.ToHexString(SHA256.HashData(resource)).ToLowerInvariant()));
        }

        return entries.Count == 0 || entries.Count == 2
            ? entries.ToArray()
            : throw new InvalidDataException(StringTable.CachedString709());
    });
    private readonly string rootDirectory;

    public bool IsBundled => Entries.Value.Length == 2;

    public BundledFiles(string dataRoot)
    {
        rootDirectory = Path.Combine(dataRoot, StringTable.CachedString422());
    }

    public string GetTargetPath(string fileName)
    {
        (string FileName, string ResourceName, string Sha256) entry = Entries.Value.Single(x => x.FileName == fileName);
        // The hash is a folder level, so different content for the same file name lands in a
        // separate directory.
        return Path.Combine(rootDirectory, entry.Sha256, entry.FileName);
    }

    public void ExtractAll()
    {
        foreach ((string FileName, string ResourceName, string Sha256) entry in Entries.Value)
        {
            string targetPath = GetTargetPath(entry.FileName);
            LauncherService.EnsureNoReparsePoints(targetPath);
            // An existing file that verifies is kept. A hash mismatch falls through and the file
            // is rewritten.
            if (File.Exists(targetPath))
            {
                try
                {
                    using System.IO.FileStream existing = OpenVerified(targetPath, entry.Sha256);
                    continue;
                }
                catch (InvalidDataException)
                {
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // The unique temp name sits beside the target, so the move stays within one directory.
            string tempPath = $"{targetPath}{StringTable.StringAt186()}{Guid.NewGuid().ToString(StringTable.StringAt166())}{StringTable.StringAt187()}";
            try
            {
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(entry.ResourceName)!)
                using (FileStream output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    resource.CopyTo(output);
                    // Flush(true) writes the data through to disk before verification and the
                    // move.
                    output.Flush(true);
                }

                {
                    using System.IO.FileStream verified = OpenVerified(tempPath, entry.Sha256);
                }

                // Only a copy that passed verification replaces the target, overwriting any stale
                // file.
                File.Move(tempPath, targetPath, true);
            }
            finally
            {
                // After a successful move the temp path is gone. Otherwise the partial or
                // mismatched copy is removed.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }


    /// <summary>
    /// Returns null when nothing is bundled. Otherwise an unknown file name makes Single throw.
    /// </summary>
    public FileStream? OpenBundled(string fileName)
    {
        return !IsBundled
            ? null
            : OpenVerified(GetTargetPath(fileName), Entries.Value.Single(x => x.FileName == fileName).Sha256);
    }

    /// <summary>
    /// Returns a stream rewound to 0 only when its hash matches, compared case-insensitively. On
    /// any failure the stream is disposed before the rethrow.
    /// </summary>
    private static FileStream OpenVerified(string path, string sha256)
    {
        LauncherService.EnsureNoReparsePoints(path);
        FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (!Convert.ToHexString(SHA256.HashData(stream))
                    .Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(StringTable.CachedString423());
            }

            stream.Position = 0;
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }
}
