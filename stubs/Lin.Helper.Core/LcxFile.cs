// Stand-in for the Lin.Helper.Core library's LCX archive reader (no registry serves that library).
// It reads the archive format that LcxWriter in this folder defines; compression is ZstdSharp's.
using System.Security.Cryptography;
using Lin.Helper.Core.Binary;
using ZstdSharp;

namespace Lin.Helper.Core.Lcx;

public sealed record LcxEntry(string EntryName, long Size, long Offset, int StoredLength);

/// <summary>
/// An open archive: the entry table is read at once, entry data when it is extracted. A keyed
/// archive opens only with its key; an archive without a key ignores the one given.
/// </summary>
public sealed class LcxFile : IDisposable
{
    private readonly FileStream stream;
    private readonly byte[]? cipherKey;

    public IReadOnlyList<LcxEntry> Entries { get; }

    public LcxFile(string path, byte[]? key)
    {
        stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
            if (!reader.ReadBytes(4).AsSpan().SequenceEqual(LcxWriter.Magic))
                throw new InvalidDataException("Not an LCX archive: " + path);
            if (reader.ReadByte() == 1)
            {
                if (key is null)
                    throw new InvalidDataException("The archive is keyed and no key was given: " + path);
                cipherKey = SHA256.HashData(key);
                if (!reader.ReadBytes(32).AsSpan().SequenceEqual(SHA256.HashData(cipherKey)))
                    throw new InvalidDataException("The key does not open the archive: " + path);
            }
            var count = reader.ReadInt32();
            var entries = new List<LcxEntry>(count);
            for (var i = 0; i < count; i++)
            {
                var name = reader.ReadString();
                var size = reader.ReadInt64();
                var storedLength = reader.ReadInt32();
                entries.Add(new LcxEntry(name, size, stream.Position, storedLength));
                stream.Seek(storedLength, SeekOrigin.Current);
            }
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Trailing data after the last entry: " + path);
            Entries = entries;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Returns each entry's content by name; a size that does not match throws.</summary>
    public Dictionary<string, byte[]> Extract(IEnumerable<LcxEntry> entries)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        using var decompressor = new Decompressor();
        foreach (var entry in entries)
        {
            var stored = new byte[entry.StoredLength];
            stream.Position = entry.Offset;
            stream.ReadExactly(stored);
            if (cipherKey is not null)
            {
                using var cipher = LcxWriter.CreateCipher(cipherKey);
                stored = cipher.DecryptCbc(stored, LcxWriter.EntryIv(entry.EntryName));
            }
            var data = decompressor.Unwrap(stored).ToArray();
            if (data.LongLength != entry.Size)
                throw new InvalidDataException("Entry size does not match its header: " + entry.EntryName);
            result[entry.EntryName] = data;
        }
        return result;
    }

    public void Dispose() => stream.Dispose();
}
