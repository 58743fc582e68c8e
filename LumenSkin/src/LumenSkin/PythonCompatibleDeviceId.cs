using System;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using App.Resources;

namespace LumenSkin;

/// <summary>
/// Any change to field order, separator, encoding, number format or hex case changes every
/// identifier produced.
/// </summary>
public static class PythonCompatibleDeviceId
{
    /// <summary>
    /// The layout must match the native structure RtlGetVersion fills. Size is set before the call,
    /// and the service-pack name is 128 UTF-16 characters inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfo
    {
        public uint Size;
        public uint MajorVersion;
        public uint MinorVersion;
        public uint BuildNumber;
        public uint PlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ServicePackName;
        public ushort ServicePackMajor;
        public ushort ServicePackMinor;
        public ushort SuiteMask;
        public byte ProductType;
        public byte Reserved;
    }

    [DllImport("rpcrt4.dll", ExactSpelling = true)]
    private static extern int UuidCreateSequential(out Guid uuid);

    [DllImport("ntdll.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int RtlGetVersion(ref OsVersionInfo version);

    public static string HostName()
    {
        return Dns.GetHostName();
    }

    public static string Create()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(StringTable.CachedString394());
        }

        // A nonzero return from UuidCreateSequential throws before any hashing.
        if (UuidCreateSequential(out var uuid) != 0)
        {
            throw new InvalidOperationException(StringTable.CachedString395());
        }

        ulong nodeId = 0;
        // Bytes 10 to 15 of ToByteArray are folded big-endian. For example, 00 1A 2B 3C 4D 5E
        // gives 0x001A2B3C4D5E = 112394521950.
        foreach (var value in uuid.ToByteArray().AsSpan(10, 6))
        {
            nodeId = (nodeId << 8) | value;
        }

        var version = new OsVersionInfo
        {
            Size = (uint)Marshal.SizeOf<OsVersionInfo>(),
            ServicePackName = StringTable.StringAt37()
        };
        if (RtlGetVersion(ref version) != 0)
        {
            throw new InvalidOperationException(StringTable.CachedString396());
        }

        // ProductType 1 selects the workstation table; any other value selects the server table.
        string osVersionId = GetWindowsProductName(
            version.MajorVersion,
            version.MinorVersion,
            version.BuildNumber,
            version.ProductType == 1);
        string hostname = HostName();
        // The host name is used twice, as the first and the last identity field.
        return ComputeDeviceHash(
            hostname,
            StringTable.CachedString397(),
            osVersionId,
            nodeId,
            hostname);
    }

    internal static string ComputeDeviceHash(
        string hostname,
        string platform,
        string osVersionId,
        ulong macAddress,
        string computerName)
    {
        Encoding encoding = Encoding.UTF8;
        string separator = StringTable.CachedString398();
        var identity = new[]
        {
            hostname,
            platform,
            osVersionId,
            macAddress.ToString(CultureInfo.InvariantCulture),
            computerName
        };
        byte[] payload = encoding.GetBytes(string.Join(
            separator,
            identity));
        byte[] hash = SHA256.HashData(payload);
        // Result is 64 lowercase hex characters.
        return Convert.ToHexString(hash)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Tables run newest first, and the first entry that the (major, minor, build) tuple is at
    /// least equal to wins. Workstation 10.0.22631 passes (10,0,22000) but not (10,1,0). A version
    /// below the last entry throws.
    /// </summary>
    internal static string GetWindowsProductName(
        uint majorVersion,
        uint minorVersion,
        uint buildNumber,
        bool isWorkstation)
    {
        var candidates = isWorkstation
            ? new[]
                {
                    (10u, 1u, 0u, StringTable.CachedString410()),
                    (10u, 0u, 22000u, StringTable.CachedString411()),
                    (6u, 4u, 0u, StringTable.CachedString412()),
                    (6u, 3u, 0u, StringTable.CachedString413()),
                    (6u, 2u, 0u, StringTable.CachedString414()),
                    (6u, 1u, 0u, StringTable.CachedString415()),
                    (6u, 0u, 0u, StringTable.CachedString416()),
                    (5u, 2u, 3790u, StringTable.CachedString417()),
                    (5u, 2u, 0u, StringTable.CachedString418()),
                    (5u, 1u, 0u, StringTable.CachedString419()),
                    (5u, 0u, 0u, StringTable.CachedString420())
                }
            : new[]
                {
                    (10u, 1u, 0u, StringTable.CachedString399()),
                    (10u, 0u, 26100u, StringTable.CachedString400()),
                    (10u, 0u, 20348u, StringTable.CachedString401()),
                    (10u, 0u, 17763u, StringTable.CachedString402()),
                    (6u, 4u, 0u, StringTable.CachedString403()),
                    (6u, 3u, 0u, StringTable.CachedString404()),
                    (6u, 2u, 0u, StringTable.CachedString405()),
                    (6u, 1u, 0u, StringTable.CachedString406()),
                    (6u, 0u, 0u, StringTable.CachedString407()),
                    (5u, 2u, 0u, StringTable.CachedString408()),
                    (5u, 0u, 0u, StringTable.CachedString409())
                };
        foreach ((uint Major, uint Minor, uint Build, string OsVersionId) candidate in candidates)
        {
            // Tuple CompareTo is lexicographic: major first, then minor, then build.
            if ((majorVersion, minorVersion, buildNumber).CompareTo((candidate.Major, candidate.Minor, candidate.Build)) >= 0)
            {
                return candidate.OsVersionId;
            }
        }

        throw new InvalidOperationException(StringTable.CachedString421());
    }
}
