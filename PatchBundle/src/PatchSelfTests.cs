/*
 * Runs self-test scenarios for the patch pipeline. Each scenario reads two embedded resources,
 * confirms them with the verifier classes, and then builds a throwaway tree under the system temp
 * folder. It drives PackageInstaller through ApplyPatch, a full ApplyPackage and RevertPackage,
 * and then one ApplyPackage call for each step number from 1 to the manifest's change count. After
 * every revert or expected failure, the working folder is rehashed against a snapshot taken before
 * patching, so any file left altered stops the run. The rollback scenario also feeds wrong inputs
 * to AudioPatchVerifier and counts the rejections, while the validation scenario tampers with
 * originals, stray files and backups and counts each expected outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using App.Localization;
using Lin.Helper.Core.Lcx;
using LcxEntry = Lin.Helper.Core.Lcx.LcxEntry;
using LcxFile  = Lin.Helper.Core.Lcx.LcxFile;

namespace PatchBundle;

static class PatchRollbackTest
{
    /// <summary>
    /// Runs the audio scenario end to end and leaves its temp tree on disk; any unexpected result
    /// escapes as an exception rather than being counted.
    /// </summary>
    internal static void RunRollbackScenario()
    {
        // The negative cases below need the resources, the tampered copy and the snapshot, so
        // these live on one holder that parameterless lambdas can reach.
        var state          = new RollbackState();
        state.HeaderBytes  = ReadEmbeddedResource(EncodedStringTable.TextEntry247());
        state.PayloadBytes = ReadEmbeddedResource(EncodedStringTable.TextEntry248());

        // The genuine inputs must pass first, so each case below differs from a passing call in
        // one argument only.
        AudioPatchVerifier.VerifyAudioEntry(EncodedStringTable.TextEntry249(), state.PayloadBytes);
        AudioPatchVerifier.VerifyAudioPayload(EncodedStringTable.TextEntry57(), EncodedStringTable.TextEntry250(), state.HeaderBytes);

        // Each case that throws InvalidDataException adds one, so a complete run reaches 7; a case
        // that returns normally aborts the scenario instead.
        state.FailureCount = 0;
        state.ExpectInvalidData(() => state.CheckPlainPayload());
        state.ExpectInvalidData(() => state.CheckAltPayload());
        // The header bytes already passed a check with the same 6986-byte size rule, so here only
        // the hash comparison can reject them.
        state.ExpectInvalidData(() => state.CheckHeaderPayload());
        state.ExpectInvalidData(() => state.CheckTruncatedPayload());
        state.TamperedBytes  = (byte[])state.PayloadBytes.Clone();
        // Flips the low bit of byte 200; the payload passed the 6986-byte size check, so the index
        // is in range and the length stays valid, leaving the hash to catch it.
        state.TamperedBytes[200] ^= 1;
        state.ExpectInvalidData(() => state.CheckTamperedPayload());
        state.ExpectInvalidData(() => state.CheckNamedHeader());
        state.ExpectInvalidData(() => state.CheckNamedPayload());

        // The GUID suffix gives every run a fresh root, so a rerun never mixes with an earlier
        // tree.
        var tempPath        = System.IO.Path.GetTempPath();
        var folderName      = EncodedStringTable.TextEntry251() + System.Guid.NewGuid().ToString(EncodedStringTable.TextEntry32());
        var root            = System.IO.Path.Combine(tempPath, folderName);
        state.WorkDirectory = System.IO.Path.Combine(root, EncodedStringTable.TextEntry146());
        var targetDirectory = System.IO.Path.Combine(root, EncodedStringTable.TextEntry147());
        var cacheDirectory  = System.IO.Path.Combine(root, EncodedStringTable.TextEntry148());
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(state.WorkDirectory, EncodedStringTable.TextEntry150()));
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(targetDirectory, EncodedStringTable.TextEntry252()));
        // Six files of 1024 random bytes give the work tree content that only the snapshot below
        // pins down, so any later write into them is detected.
        foreach (var name in new[] { EncodedStringTable.TextEntry140(), EncodedStringTable.TextEntry37(), EncodedStringTable.TextEntry141(), EncodedStringTable.TextEntry142(), EncodedStringTable.TextEntry143(), EncodedStringTable.TextEntry144() })
            System.IO.File.WriteAllBytes(PackageInstaller.ResolveSafePath(state.WorkDirectory, name), RandomNumberGenerator.GetBytes(1024));
        var headerPath   = PackageInstaller.ResolveSafePath(state.WorkDirectory, EncodedStringTable.TextEntry229());
        var manifestPath = PackageInstaller.ResolveSafePath(state.WorkDirectory, EncodedStringTable.TextEntry44());
        // The header archive holds the header bytes under one entry, and the manifest records that
        // file's SHA-256 and length exactly as written.
        PatchTestRunner.WriteGameArchive(headerPath, EncodedStringTable.TextEntry250(), 1, state.HeaderBytes);
        PackageInstaller.WriteJsonFile(manifestPath, new MetadataHolder<Dictionary<string, object>>(new Dictionary<string, object> { [EncodedStringTable.TextEntry57()] = new FileSizePair<string, long>(PackageInstaller.ComputeFileSha256(headerPath), new System.IO.FileInfo(headerPath).Length) }));
        // The payload sits in the target tree; after ApplyPatch the cache archive must hold
        // exactly these bytes.
        System.IO.File.WriteAllBytes(PackageInstaller.ResolveSafePath(targetDirectory, EncodedStringTable.TextEntry249()), state.PayloadBytes);
        var keyPath = System.IO.Path.Combine(root, EncodedStringTable.TextEntry160());
        // A new 128-byte random key file is made each run and handed to ApplyPatch.
        System.IO.File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(128));
        // The snapshot is keyed by path relative to WorkDirectory and is taken after every file is
        // in place and before any installer call; VerifyFileHashes compares against it.
        state.FileHashes = System.Linq.Enumerable.ToDictionary(System.IO.Directory.EnumerateFiles(state.WorkDirectory, EncodedStringTable.TextEntry41(), System.IO.SearchOption.AllDirectories), state.ToRelativePath, PackageInstaller.ComputeFileSha256);
        // The work folder is also passed as the last argument, the slot that the validation
        // scenario fills with a separate backup copy.
        PackageInstaller.ApplyPatch(state.WorkDirectory, targetDirectory, cacheDirectory, keyPath, state.WorkDirectory);
        var manifest = PackageInstaller.ReadJsonFile<PatchManifest>(System.IO.Path.Combine(cacheDirectory, EncodedStringTable.TextEntry70()));
        // Anything other than exactly one resource with the expected entry name aborts the
        // scenario.
        if (manifest.Resources.Count != 1 || manifest.Resources[0].Entry != EncodedStringTable.TextEntry250()) throw new System.Exception(EncodedStringTable.TextEntry253());
        using (var archive = new LcxFile(PackageInstaller.ResolveSafePath(cacheDirectory, EncodedStringTable.TextEntry254()), null))
        {
            // Only entries with the expected name are extracted, and that entry's bytes must equal
            // the payload byte for byte.
            if (!System.MemoryExtensions.SequenceEqual(System.MemoryExtensions.AsSpan(archive.Extract(System.Linq.Enumerable.Where(archive.Entries, entry => entry.EntryName == EncodedStringTable.TextEntry250()))[EncodedStringTable.TextEntry250()]), state.PayloadBytes)) throw new System.Exception(EncodedStringTable.TextEntry255());
        }
        // Step -1 runs the whole apply and then the whole revert; afterwards every snapshotted
        // file must hash as before.
        PackageInstaller.ApplyPackage(cacheDirectory, false, false, -1);
        PackageInstaller.RevertPackage(cacheDirectory, false, -1);
        state.VerifyFileHashes();
        // Each step number from 1 up to the change count must end in IOException and still leave
        // the work tree matching the snapshot.
        for (int step = 1; step <= manifest.Changes.Count; step++)
        {
            var failed = false;
            try { PackageInstaller.ApplyPackage(cacheDirectory, false, false, step); }
            catch (System.IO.IOException) { failed = true; }
            // A step that completes counts as a test failure; any exception type other than
            // IOException propagates and stops the run.
            if (!failed) throw new System.Exception(EncodedStringTable.TextEntry256());
            state.VerifyFileHashes();
        }
        // Reports how many negative cases were rejected and how many changes were exercised.
        System.Console.WriteLine(EncodedStringTable.TextEntry257()+state.FailureCount+EncodedStringTable.TextEntry258()+manifest.Changes.Count+EncodedStringTable.TextEntry259());
    }

    /// <summary>
    /// The manifest resource name is a fixed prefix plus name; the whole stream is copied into
    /// memory and returned as a new array.
    /// </summary>
    internal static byte[] ReadEmbeddedResource(string name)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(EncodedStringTable.TextEntry260()+name)!;
        using var buffer = new System.IO.MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Mutable state shared by the scenario and its lambdas; fields set to null! are filled by
    /// RunRollbackScenario before any method here reads them.
    /// </summary>
    private sealed class RollbackState
    {
        public int    FailureCount;
        public byte[] PayloadBytes = null!, HeaderBytes = null!, TamperedBytes = null!;
        public string WorkDirectory = null!;
        public Dictionary<string, string> FileHashes = null!;

        /// <summary>
        /// Only InvalidDataException counts as expected; a normal return throws a plain Exception,
        /// and other exception types pass through uncaught.
        /// </summary>
        public void ExpectInvalidData(System.Action action) { try { action(); } catch (System.IO.InvalidDataException) { FailureCount++; return; } throw new System.Exception(EncodedStringTable.TextEntry374()); }
        /// <summary>
        /// This case and the next pass the valid payload under another path, so only the path test
        /// can reject them.
        /// </summary>
        public void CheckPlainPayload()     => AudioPatchVerifier.VerifyAudioEntry(EncodedStringTable.TextEntry375(), PayloadBytes);
        public void CheckAltPayload()       => AudioPatchVerifier.VerifyAudioEntry(EncodedStringTable.TextEntry376(), PayloadBytes);
        public void CheckHeaderPayload()    => AudioPatchVerifier.VerifyAudioEntry(EncodedStringTable.TextEntry249(), HeaderBytes);
        /// <summary>
        /// The range drops the last byte, so the length becomes 6985 and the size test rejects it.
        /// </summary>
        public void CheckTruncatedPayload() => AudioPatchVerifier.VerifyAudioEntry(EncodedStringTable.TextEntry249(), PayloadBytes[..^1]);
        public void CheckTamperedPayload()  => AudioPatchVerifier.VerifyAudioEntry(EncodedStringTable.TextEntry249(), TamperedBytes);
        /// <summary>
        /// The entry name and header bytes are right here, but the resource name differs.
        /// </summary>
        public void CheckNamedHeader()      => AudioPatchVerifier.VerifyAudioPayload(EncodedStringTable.TextEntry377(), EncodedStringTable.TextEntry250(), HeaderBytes);
        /// <summary>
        /// The names are right, but the payload bytes stand in place of the header bytes, so the
        /// size or hash test must reject them.
        /// </summary>
        public void CheckNamedPayload()     => AudioPatchVerifier.VerifyAudioPayload(EncodedStringTable.TextEntry57(), EncodedStringTable.TextEntry250(), PayloadBytes);
        /// <summary>
        /// This serves as the snapshot's key selector; keys are later rebased onto WorkDirectory by
        /// ResolveSafePath.
        /// </summary>
        public string ToRelativePath(string path) => System.IO.Path.GetRelativePath(WorkDirectory, path);

        /// <summary>
        /// Only snapshotted files are rehashed, so a file created later goes unnoticed, except the
        /// one named path, which must be absent.
        /// </summary>
        public void VerifyFileHashes() { if (!System.Linq.Enumerable.All(FileHashes, pair => PackageInstaller.ComputeFileSha256(PackageInstaller.ResolveSafePath(WorkDirectory, pair.Key)) == pair.Value) || System.IO.File.Exists(PackageInstaller.ResolveSafePath(WorkDirectory, EncodedStringTable.TextEntry66()))) throw new System.Exception(EncodedStringTable.TextEntry378()); }
    }
}

static class PatchValidationTest
{
    /// <summary>
    /// Runs the scenario twice, without and then with a second file in the original tree, each
    /// under its own subfolder of one root, adding every passed check to passed.
    /// </summary>
    internal static void RunValidationScenario()
    {
        // originalPayload must satisfy VerifyPayloadBytes, and patchedPayload must satisfy
        // VerifyEntry under the entry path; the first goes into the header archive and the second
        // into the original tree.
        var originalPayload = ReadResourceBytes(EncodedStringTable.TextEntry261());
        var patchedPayload  = ReadResourceBytes(EncodedStringTable.TextEntry262());
        PayloadVerifier.VerifyPayloadBytes(originalPayload);
        PayloadVerifier.VerifyEntry(EncodedStringTable.TextEntry263(), patchedPayload);
        int passed = 0;
        var tempPath   = System.IO.Path.GetTempPath();
        var folderName = EncodedStringTable.TextEntry264() + System.Guid.NewGuid().ToString(EncodedStringTable.TextEntry32());
        var root       = System.IO.Path.Combine(tempPath, folderName);
        foreach (var withDirectEntry in new[] { false, true })
        {
            var scenarioDirectory = System.IO.Path.Combine(root, withDirectEntry ? EncodedStringTable.TextEntry266() : EncodedStringTable.TextEntry265());
            var workDirectory     = System.IO.Path.Combine(scenarioDirectory, EncodedStringTable.TextEntry146());
            var backupDirectory   = System.IO.Path.Combine(scenarioDirectory, EncodedStringTable.TextEntry149());
            var originalDirectory = System.IO.Path.Combine(scenarioDirectory, EncodedStringTable.TextEntry147());
            var resultDirectory   = System.IO.Path.Combine(scenarioDirectory, EncodedStringTable.TextEntry148());
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(workDirectory, EncodedStringTable.TextEntry150()));
            foreach (var name in new[] { EncodedStringTable.TextEntry140(), EncodedStringTable.TextEntry37(), EncodedStringTable.TextEntry141(), EncodedStringTable.TextEntry142(), EncodedStringTable.TextEntry143(), EncodedStringTable.TextEntry144() })
                System.IO.File.WriteAllBytes(PackageInstaller.ResolveSafePath(workDirectory, name), System.Security.Cryptography.RandomNumberGenerator.GetBytes(1024));
            var headerPath   = System.IO.Path.Combine(workDirectory, EncodedStringTable.TextEntry229());
            var extraPath    = System.IO.Path.Combine(workDirectory, EncodedStringTable.TextEntry267());
            var manifestPath = System.IO.Path.Combine(workDirectory, EncodedStringTable.TextEntry44());
            PatchTestRunner.WriteGameArchive(headerPath, EncodedStringTable.TextEntry58(), 1, originalPayload);
            PatchTestRunner.WriteGameArchive(extraPath, EncodedStringTable.TextEntry154(), 1, null);
            // The manifest records the SHA-256 and length of both archives exactly as just
            // written.
            PackageInstaller.WriteJsonFile(manifestPath,
                new MetadataHolder<Dictionary<string, object>>(new Dictionary<string, object> {
                    [EncodedStringTable.TextEntry57()]  = new FileSizePair<string, long>(PackageInstaller.ComputeFileSha256(headerPath), new System.IO.FileInfo(headerPath).Length),
                    [EncodedStringTable.TextEntry155()] = new FileSizePair<string, long>(PackageInstaller.ComputeFileSha256(extraPath), new System.IO.FileInfo(extraPath).Length),
                }));
            // The snapshot is taken before the backup copy, so the backup and the snapshot
            // describe the same bytes.
            var fileHashes = System.Linq.Enumerable.ToDictionary(System.IO.Directory.EnumerateFiles(workDirectory, EncodedStringTable.TextEntry41(), System.IO.SearchOption.AllDirectories), path => System.IO.Path.GetRelativePath(workDirectory, path), PackageInstaller.ComputeFileSha256);
            // The backup mirrors the work tree path for path, creating each needed subfolder
            // before copying.
            foreach (var file in fileHashes)
            {
                var backupPath = PackageInstaller.ResolveSafePath(backupDirectory, file.Key);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(backupPath)!);
                System.IO.File.Copy(PackageInstaller.ResolveSafePath(workDirectory, file.Key), backupPath);
            }
            var entryPath = PackageInstaller.ResolveSafePath(originalDirectory, EncodedStringTable.TextEntry263());
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(entryPath)!);
            System.IO.File.WriteAllBytes(entryPath, patchedPayload);
            // The extra 512 random bytes in the original tree raise the expected resource count
            // from 1 to 2, the change count from 4 to 5 and the line count from 2 to 4.
            if (withDirectEntry)
            {
                var transformPath = PackageInstaller.ResolveSafePath(originalDirectory, EncodedStringTable.TextEntry268());
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(transformPath)!);
                System.IO.File.WriteAllBytes(transformPath, System.Security.Cryptography.RandomNumberGenerator.GetBytes(512));
            }
            var keyPath = System.IO.Path.Combine(scenarioDirectory, EncodedStringTable.TextEntry160());
            System.IO.File.WriteAllBytes(keyPath, System.Security.Cryptography.RandomNumberGenerator.GetBytes(128));
            PackageInstaller.ApplyPatch(workDirectory, originalDirectory, resultDirectory, keyPath, backupDirectory);
            var manifest = PackageInstaller.ReadJsonFile<PatchManifest>(System.IO.Path.Combine(resultDirectory, EncodedStringTable.TextEntry70()));
            // Check throws at the first false condition, so passed grows only while everything
            // succeeds.
            Check(manifest.Resources.Count == (withDirectEntry ? 2 : 1) && manifest.Changes.Count == (withDirectEntry ? 5 : 4), EncodedStringTable.TextEntry269(), ref passed);
            // 64 is the length of a SHA-256 digest written as hex.
            Check(System.Linq.Enumerable.All(manifest.Resources, resource => resource.OriginalSHA256.Length is 64 && resource.OriginalSize > 0), EncodedStringTable.TextEntry270(), ref passed);
            Check(System.IO.File.ReadAllLines(System.IO.Path.Combine(resultDirectory, EncodedStringTable.TextEntry67())).Length == (withDirectEntry ? 4 : 2), EncodedStringTable.TextEntry271(), ref passed);
            using (var archive = new LcxFile(System.IO.Path.Combine(resultDirectory, EncodedStringTable.TextEntry254()), null))
            {
                // Single throws if the archive holds zero or several entries, and Check does not
                // catch that.
                var entry = System.Linq.Enumerable.Single(archive.Entries);
                Check(System.MemoryExtensions.SequenceEqual(System.MemoryExtensions.AsSpan(archive.Extract([entry])[entry.EntryName]), patchedPayload), EncodedStringTable.TextEntry272(), ref passed);
            }
            // ApplyPatch alone must leave the work tree exactly as snapshotted.
            Verify();
            PackageInstaller.ApplyPackage(resultDirectory, false, false, -1);
            // After the full apply, every changed path must hash to its recorded patched value.
            Check(System.Linq.Enumerable.All(manifest.Changes, change => PackageInstaller.ComputeFileSha256(PackageInstaller.ResolveSafePath(workDirectory, change.Path)) == change.PatchedSHA256), EncodedStringTable.TextEntry273(), ref passed);
            PackageInstaller.RevertPackage(resultDirectory, false, -1);
            Verify();
            // The lambda runs inside ExpectFailure before the loop advances, so it always sees the
            // current step.
            for (int step = 1; step <= manifest.Changes.Count; step++)
            {
                ExpectFailure(() => PackageInstaller.ApplyPackage(resultDirectory, false, false, step), EncodedStringTable.TextEntry274(), ref passed);
                Verify();
            }
            // After the last bit of the entry file is flipped, ApplyPatch into a fresh folder must
            // fail and leave no such folder behind.
            var tamperedPayload = (byte[])patchedPayload.Clone(); tamperedPayload[^1] ^= 1; System.IO.File.WriteAllBytes(entryPath, tamperedPayload);
            var rollbackDirectory = System.IO.Path.Combine(scenarioDirectory, EncodedStringTable.TextEntry275());
            ExpectFailure(() => PackageInstaller.ApplyPatch(workDirectory, originalDirectory, rollbackDirectory, keyPath, backupDirectory), EncodedStringTable.TextEntry276(), ref passed);
            Check(!System.IO.Directory.Exists(rollbackDirectory), EncodedStringTable.TextEntry277(), ref passed);
            // The exact payload is restored first, so in the next case only the stray file
            // differs.
            System.IO.File.WriteAllBytes(entryPath, patchedPayload);
            var strayPath = System.IO.Path.Combine(originalDirectory, EncodedStringTable.TextEntry278());
            System.IO.File.WriteAllBytes(strayPath, patchedPayload);
            ExpectFailure(() => PackageInstaller.ApplyPatch(workDirectory, originalDirectory, System.IO.Path.Combine(scenarioDirectory, EncodedStringTable.TextEntry380()), keyPath, backupDirectory), EncodedStringTable.TextEntry279(), ref passed);
            // The stray file is removed so that later cases see the original tree without it.
            System.IO.File.Delete(strayPath);
            var tamperedOriginal  = (byte[])originalPayload.Clone();
            tamperedOriginal[^1] ^= 1;
            ExpectFailure(() => PayloadVerifier.VerifyPayloadBytes(tamperedOriginal), EncodedStringTable.TextEntry280(), ref passed);
            var tamperedHeaderPath = System.IO.Path.Combine(scenarioDirectory, EncodedStringTable.TextEntry281());
            PatchTestRunner.WriteGameArchive(tamperedHeaderPath, EncodedStringTable.TextEntry58(), 1, tamperedOriginal);
            // The backup's header is overwritten (the third argument allows it), and its manifest
            // is rewritten with the tampered file's hash and size; the backup set is therefore
            // self-consistent, and only its content differs.
            System.IO.File.Copy(tamperedHeaderPath, System.IO.Path.Combine(backupDirectory, EncodedStringTable.TextEntry229()), true);
            PackageInstaller.WriteJsonFile(Path.Combine(backupDirectory, EncodedStringTable.TextEntry44()), new MetadataHolder<Dictionary<string, object>>(new Dictionary<string, object> {
                [EncodedStringTable.TextEntry57()]  = new FileSizePair<string, long>(PackageInstaller.ComputeFileSha256(tamperedHeaderPath), new FileInfo(tamperedHeaderPath).Length),
                [EncodedStringTable.TextEntry155()] = new FileSizePair<string, long>(PackageInstaller.ComputeFileSha256(extraPath), new System.IO.FileInfo(extraPath).Length)
            }));
            // A new result folder name is used again, so this failure cannot be blamed on an
            // earlier leftover.
            ExpectFailure(()=>PackageInstaller.ApplyPatch(workDirectory, originalDirectory, System.IO.Path.Combine(scenarioDirectory, EncodedStringTable.TextEntry381()), keyPath, backupDirectory), EncodedStringTable.TextEntry282(), ref passed);
            Verify();

            // Counts as one pass; besides the snapshot, one file name and one folder name must be
            // absent from the work tree.
            void Verify() => Check(System.Linq.Enumerable.All(fileHashes, pair => PackageInstaller.ComputeFileSha256(PackageInstaller.ResolveSafePath(workDirectory, pair.Key)) == pair.Value) && !System.IO.File.Exists(System.IO.Path.Combine(workDirectory, EncodedStringTable.TextEntry66())) && !System.IO.Directory.Exists(System.IO.Path.Combine(workDirectory, EncodedStringTable.TextEntry87())), EncodedStringTable.TextEntry379(), ref passed);
        }
        // Reached only if every check passed: 21 passes with 4 changes plus 23 with 5 changes give
        // 44.
        PackageInstaller.WriteJsonFile(System.IO.Path.Combine(root, EncodedStringTable.TextEntry283()), new CheckState<bool, int, int>(true, passed, 0));
        // Prints the pass count and the root; the scenario folders remain on disk.
        System.Console.WriteLine(EncodedStringTable.TextEntry284()+passed+EncodedStringTable.TextEntry285()+root);
    }

    /// <summary>
    /// A missing resource raises IOException here instead of leaving a null stream.
    /// </summary>
    internal static byte[] ReadResourceBytes(string name)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(EncodedStringTable.TextEntry286()+name) ?? throw new System.IO.IOException(EncodedStringTable.TextEntry287());
        using var buffer = new System.IO.MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Throws InvalidDataException on false; otherwise it counts one pass.
    /// </summary>
    private static void Check(bool condition, string message, ref int passed) { if (!condition) throw new System.IO.InvalidDataException(message); passed++; }

    /// <summary>
    /// InvalidDataException does not derive from IOException, so both are listed; if the action
    /// succeeds, that success becomes an InvalidDataException carrying message, and other exception
    /// types propagate.
    /// </summary>
    private static void ExpectFailure(System.Action action, string message, ref int passed)
    { try { action(); } catch (Exception ex) when (ex is System.IO.InvalidDataException or System.IO.IOException) { passed++; return; } throw new System.IO.InvalidDataException($"{EncodedStringTable.TextEntry288()}{message}"); }
}
