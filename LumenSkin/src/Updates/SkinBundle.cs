using Lin.Helper.Core.Lcx;

namespace Updates;

/// <summary>
/// The skins the program ships, in the keyed LCX archive among its bundled files; a skin's files are
/// the entries under its folder name.
/// </summary>
internal sealed class SkinBundle(string archivePath, byte[] key, string skinDirectory)
{
    public byte[] Bytes(string path)
    {
        using var archive = new LcxFile(archivePath, key);
        var entryName = $"{skinDirectory}/{path.Replace('\\', '/')}";
        var entry = archive.Entries.SingleOrDefault(candidate => candidate.EntryName == entryName)
            ?? throw new FileNotFoundException("The skin bundle holds no " + entryName);
        return archive.Extract([entry])[entryName];
    }

    /// <summary>The files under a folder of the skin, relative to that folder, in order.</summary>
    public string[] List(string folder)
    {
        using var archive = new LcxFile(archivePath, key);
        var prefix = Path.Join(skinDirectory, folder).Replace('\\', '/').TrimEnd('/') + "/";
        return archive.Entries.Where(entry => entry.EntryName.StartsWith(prefix, StringComparison.Ordinal)).Select(entry => entry.EntryName[prefix.Length..]).Order().ToArray();
    }
}
