using System.Security.Cryptography;
using Lin.Helper.Core.Binary;

namespace PatchBundle;

internal static class PatchTestRunner
{
    internal static void Run()
    {
        PatchRollbackTest.RunRollbackScenario();
        PatchValidationTest.RunValidationScenario();
    }

    /// <summary>
    /// Writes a game archive of entryCount entries: the named one first, holding bytes (1024 random
    /// bytes when null), then random filler entries.
    /// </summary>
    internal static void WriteGameArchive(string path, string entryName, int entryCount, byte[]? bytes)
    {
        var entries = Enumerable.Range(0, entryCount).Select(index => KeyValuePair.Create(
            index == 0 ? entryName : $"{entryName}.{index}",
            index == 0 && bytes is not null ? bytes : RandomNumberGenerator.GetBytes(1024)));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, LcxWriter.Write(entries, null));
    }
}
