// Stand-in for the Lin.Helper.Core library's binary writer for LCX archives (no registry serves
// that library). It defines the format LcxFile reads: "LCX1", a key flag (with the key's check
// value), the entry count, then per entry its name, size, stored length and zstd-compressed data,
// AES-encrypted when the archive is keyed.
using System.Security.Cryptography;
using System.Text;
using ZstdSharp;

namespace Lin.Helper.Core.Binary;

public static class LcxWriter
{
    internal static ReadOnlySpan<byte> Magic => "LCX1"u8;

    /// <summary>Writes the entries in the order given; the same input gives the same bytes.</summary>
    public static byte[] Write(IEnumerable<KeyValuePair<string, byte[]>> entries, byte[]? key)
    {
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output, Encoding.UTF8);
        using var compressor = new Compressor();
        var cipherKey = key is null ? null : SHA256.HashData(key);
        var list = entries.ToList();
        writer.Write(Magic);
        writer.Write((byte)(cipherKey is null ? 0 : 1));
        if (cipherKey is not null)
            writer.Write(SHA256.HashData(cipherKey));
        writer.Write(list.Count);
        foreach (var (name, data) in list)
        {
            var stored = compressor.Wrap(data).ToArray();
            if (cipherKey is not null)
            {
                using var cipher = CreateCipher(cipherKey);
                stored = cipher.EncryptCbc(stored, EntryIv(name));
            }
            writer.Write(name);
            writer.Write(data.LongLength);
            writer.Write(stored.Length);
            writer.Write(stored);
        }
        writer.Flush();
        return output.ToArray();
    }

    internal static Aes CreateCipher(byte[] cipherKey)
    {
        var aes = Aes.Create();
        aes.Key = cipherKey;
        return aes;
    }

    internal static byte[] EntryIv(string name) => SHA256.HashData(Encoding.UTF8.GetBytes(name))[..16];
}
