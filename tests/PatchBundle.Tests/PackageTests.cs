using System.Security.Cryptography;
using App.Localization;
using Lin.Helper.Core.Lcx;
using PatchBundle;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PatchBundle.Tests;

/// <summary>
/// A game folder whose manifest lists one archive, and a replacement folder with the direct
/// entry's file (the one replacement that no bundled payload pins).
/// </summary>
internal sealed class GameFolder : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "patchbundle-" + Guid.NewGuid().ToString("N"));
    public string Game => Path.Combine(Root, "game");
    public string Replacements => Path.Combine(Root, "replacements");
    public string Package => Path.Combine(Root, "package");
    public string Key => Path.Combine(Root, "key.bin");
    public string Archive => Path.Combine(Game, EncodedStringTable.TextEntry267());
    public readonly byte[] Replacement = RandomNumberGenerator.GetBytes(512);

    public GameFolder()
    {
        Directory.CreateDirectory(Replacements);
        File.WriteAllBytes(Path.Combine(Replacements, EncodedStringTable.TextEntry268()), Replacement);
        File.WriteAllBytes(Key, RandomNumberGenerator.GetBytes(128));
        PatchTestRunner.WriteGameArchive(Archive, EncodedStringTable.TextEntry154(), 3, null);
        File.WriteAllBytes(Path.Combine(Game, "other.dat"), RandomNumberGenerator.GetBytes(64));
        PackageInstaller.WriteJsonFile(Path.Combine(Game, EncodedStringTable.TextEntry44()),
            new MetadataHolder<Dictionary<string, FileSizePair<string, long>>>(new()
            {
                [EncodedStringTable.TextEntry155()] = new(PackageInstaller.ComputeFileSha256(Archive), new FileInfo(Archive).Length)
            }));
    }

    public void Build() => PackageInstaller.ApplyPatch(Game, Replacements, Package, Key, Game);

    public PatchManifest Manifest => PackageInstaller.ReadJsonFile<PatchManifest>(Path.Combine(Package, EncodedStringTable.TextEntry70()));

    /// <summary>Every file's hash and every folder under the game folder.</summary>
    public Dictionary<string, string> Snapshot() =>
        Directory.EnumerateFileSystemEntries(Game, "*", SearchOption.AllDirectories)
            .ToDictionary(path => Path.GetRelativePath(Game, path), path => Directory.Exists(path) ? "folder" : PackageInstaller.ComputeFileSha256(path));

    public void Dispose() => Directory.Delete(Root, true);
}

public sealed class ProgramJobTests
{
    private static (int Code, string Output, string Error) Run(string input, params string[] args)
    {
        var (output, error, oldOut, oldError, oldIn) = (new StringWriter(), new StringWriter(), Console.Out, Console.Error, Console.In);
        Console.SetOut(output);
        Console.SetError(error);
        Console.SetIn(new StringReader(input));
        try
        {
            var code = (int)typeof(PackageInstaller).Assembly.EntryPoint!.Invoke(null, [args])!;
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            Console.SetIn(oldIn);
        }
    }

    [Fact]
    public void BuildWritesManifestArchiveAndLinesSignedWithTheKey()
    {
        using var folder = new GameFolder();
        var result = Run("", EncodedStringTable.TextEntry5(), folder.Game, folder.Replacements, folder.Package, folder.Key);

        Assert.Equal(0, result.Code);
        var manifest = folder.Manifest;
        Assert.Equal(EncodedStringTable.TextEntry154(), Assert.Single(manifest.Resources).Entry);
        Assert.Equal(4, manifest.Changes.Count);
        var lines = File.ReadAllLines(Path.Combine(folder.Package, EncodedStringTable.TextEntry67()));
        Assert.Equal([$"{EncodedStringTable.TextEntry155()}/{EncodedStringTable.TextEntry154()}",
            Convert.ToHexString(HMACSHA256.HashData(File.ReadAllBytes(folder.Key), folder.Replacement)).ToLowerInvariant()], lines);
        using var archive = new LcxFile(Path.Combine(folder.Package, EncodedStringTable.TextEntry254()), null);
        Assert.Empty(archive.Entries);
    }

    [Fact]
    public void ApplyAsksThenLeavesEveryChangedFileWithItsPatchedHash()
    {
        using var folder = new GameFolder();
        folder.Build();
        var before = folder.Snapshot();

        Assert.Equal(1, Run("n\n", EncodedStringTable.TextEntry6(), folder.Package).Code);
        Assert.Equal(before, folder.Snapshot());

        Assert.Equal(0, Run("y\n", EncodedStringTable.TextEntry6(), folder.Package).Code);
        Assert.All(folder.Manifest.Changes, change =>
            Assert.Equal(change.PatchedSHA256, PackageInstaller.ComputeFileSha256(Path.Combine(folder.Game, change.Path))));
        using var archive = new LcxFile(folder.Archive, null);
        Assert.Equal(3, archive.Entries.Count);
        Assert.Equal(folder.Replacement, archive.Extract(archive.Entries)[EncodedStringTable.TextEntry154()]);
    }

    [Fact]
    public void RevertRestoresTheGameFolderByteForByte()
    {
        using var folder = new GameFolder();
        folder.Build();
        var before = folder.Snapshot();

        Assert.Equal(0, Run("", EncodedStringTable.TextEntry6(), folder.Package, EncodedStringTable.TextEntry7()).Code);
        Assert.NotEqual(before, folder.Snapshot());
        Assert.Equal(0, Run("", EncodedStringTable.TextEntry8(), folder.Package).Code);

        // The folder apply created, the journal and the kept originals are gone too.
        Assert.Equal(before, folder.Snapshot());
    }

    [Fact]
    public void SelfTestStopsAtThePayloadHashCheckWithThePlaceholders()
    {
        var result = Run("", EncodedStringTable.TextEntry4());

        Assert.Equal(1, result.Code);
        Assert.Contains(EncodedStringTable.TextEntry297(), result.Error);
    }

    [Theory]
    [InlineData("")]
    [InlineData("unknown")]
    [InlineData("TextEntry6 package other")]
    [InlineData("TextEntry8 package extra")]
    [InlineData("TextEntry5 game replacements package")]
    public void WrongWordsOrCountsPrintUsageAndExit2(string words)
    {
        var result = Run("", words.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(2, result.Code);
        Assert.Contains(EncodedStringTable.TextEntry9(), result.Error);
    }

    [Fact]
    public void ApplyRefusesAGameFolderThatNoLongerMatchesAndLeavesItUnchanged()
    {
        using var folder = new GameFolder();
        folder.Build();
        PatchTestRunner.WriteGameArchive(folder.Archive, EncodedStringTable.TextEntry154(), 3, null);
        var before = folder.Snapshot();

        var result = Run("", EncodedStringTable.TextEntry6(), folder.Package, EncodedStringTable.TextEntry7());

        Assert.Equal(1, result.Code);
        Assert.StartsWith(EncodedStringTable.TextEntry10(), result.Error);
        Assert.Equal(before, folder.Snapshot());
    }

    [Fact]
    public void AFailedRollbackExitsWith4AndKeepsTheJournal()
    {
        using var folder = new GameFolder();
        folder.Build();
        // A folder where apply adds a file: the write fails, and so does removing it again.
        var blocked = Path.Combine(folder.Game, EncodedStringTable.TextEntry150(), EncodedStringTable.TextEntry254());
        Directory.CreateDirectory(Path.Combine(blocked, "inside"));

        var result = Run("", EncodedStringTable.TextEntry6(), folder.Package, EncodedStringTable.TextEntry7());

        Assert.Equal(4, result.Code);
        Assert.True(File.Exists(Path.Combine(folder.Game, EncodedStringTable.TextEntry66())));
    }
}

public sealed class PackageRuleTests
{
    [Fact]
    public void BuildRefusesAFileNoKnownEntryTakesAndLeavesNoPackage()
    {
        using var folder = new GameFolder();
        File.WriteAllBytes(Path.Combine(folder.Replacements, "stray.bin"), [1, 2, 3]);

        Assert.Throws<PatchRejectedException>(folder.Build);
        Assert.False(Directory.Exists(folder.Package));
        Assert.Empty(Directory.EnumerateDirectories(folder.Root, "package*"));
    }

    [Fact]
    public void BuildRefusesAnOriginalThatDoesNotMatchTheGameManifest()
    {
        using var folder = new GameFolder();
        PatchTestRunner.WriteGameArchive(folder.Archive, EncodedStringTable.TextEntry154(), 3, null);

        Assert.Throws<PatchRejectedException>(folder.Build);
        Assert.False(Directory.Exists(folder.Package));
    }

    [Fact]
    public void BuildChecksTheOriginalsContentWithTheVerifiers()
    {
        using var folder = new GameFolder();
        File.WriteAllBytes(Path.Combine(folder.Replacements, EncodedStringTable.TextEntry263()), new byte[762]);
        var header = Path.Combine(folder.Game, EncodedStringTable.TextEntry229());
        PatchTestRunner.WriteGameArchive(header, EncodedStringTable.TextEntry58(), 1, new byte[383]);
        PackageInstaller.WriteJsonFile(Path.Combine(folder.Game, EncodedStringTable.TextEntry44()),
            new MetadataHolder<Dictionary<string, FileSizePair<string, long>>>(new()
            {
                [EncodedStringTable.TextEntry57()] = new(PackageInstaller.ComputeFileSha256(header), new FileInfo(header).Length),
                [EncodedStringTable.TextEntry155()] = new(PackageInstaller.ComputeFileSha256(folder.Archive), new FileInfo(folder.Archive).Length)
            }));

        var refusal = Assert.Throws<InvalidDataException>(folder.Build);
        Assert.Equal(EncodedStringTable.TextEntry292(), refusal.Message);
        Assert.False(Directory.Exists(folder.Package));
    }

    [Fact]
    public void AFailureAtEachStepIsRolledBack()
    {
        using var folder = new GameFolder();
        folder.Build();
        var before = folder.Snapshot();

        for (var step = 1; step <= folder.Manifest.Changes.Count; step++)
        {
            Assert.Throws<IOException>(() => PackageInstaller.ApplyPackage(folder.Package, false, false, step));
            Assert.Equal(before, folder.Snapshot());
        }
    }

    [Fact]
    public void ASecondApplyIsRefusedWhileThePackageIsApplied()
    {
        using var folder = new GameFolder();
        folder.Build();
        PackageInstaller.ApplyPackage(folder.Package, false, false, -1);
        var applied = folder.Snapshot();

        Assert.Throws<PatchRejectedException>(() => PackageInstaller.ApplyPackage(folder.Package, false, false, -1));
        Assert.Equal(applied, folder.Snapshot());
    }

    [Fact]
    public void AnInterruptedRevertGoesOnWhereItStopped()
    {
        using var folder = new GameFolder();
        folder.Build();
        var before = folder.Snapshot();
        PackageInstaller.ApplyPackage(folder.Package, false, false, -1);

        Assert.Throws<IOException>(() => PackageInstaller.RevertPackage(folder.Package, false, 2));
        Assert.True(File.Exists(Path.Combine(folder.Game, EncodedStringTable.TextEntry66())));
        PackageInstaller.RevertPackage(folder.Package, false, -1);

        Assert.Equal(before, folder.Snapshot());
        Assert.Throws<PatchRejectedException>(() => PackageInstaller.RevertPackage(folder.Package, false, -1));
    }

    [Fact]
    public void RevertGivesBackAFileThatApplyReplacedWhereItAddsOne()
    {
        using var folder = new GameFolder();
        var existing = Path.Combine(folder.Game, EncodedStringTable.TextEntry150(), EncodedStringTable.TextEntry67());
        Directory.CreateDirectory(Path.GetDirectoryName(existing)!);
        File.WriteAllText(existing, "the player's own file");
        folder.Build();
        var before = folder.Snapshot();

        PackageInstaller.ApplyPackage(folder.Package, false, false, -1);
        Assert.NotEqual("the player's own file", File.ReadAllText(existing));
        PackageInstaller.RevertPackage(folder.Package, false, -1);

        Assert.Equal(before, folder.Snapshot());
    }

    [Theory]
    [InlineData("../outside")]
    [InlineData("inner/../../outside")]
    [InlineData("/etc/passwd")]
    public void ResolveSafePathRefusesAPathThatLeavesTheRoot(string relativePath)
    {
        Assert.Throws<PatchRejectedException>(() => PackageInstaller.ResolveSafePath("/tmp/root", relativePath));
    }
}
