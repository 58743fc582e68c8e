namespace Updates;

/// <summary>An update that UpdateClient downloaded and verified, and may start.</summary>
internal sealed class UpdatePackage(string version, string installerPath, string sha256, long size, Guid owner)
{
    public string Version { get; } = version;
    public string InstallerPath { get; set; } = installerPath;
    public string Sha256 { get; } = sha256;
    public long Size { get; } = size;
    public Guid Owner { get; } = owner;

    public UpdatePackage Clone() => new(Version, InstallerPath, Sha256, Size, Owner);
}
