/*
 * Checks a remote update service for a newer version and prepares its installer on disk, then
 * launches that installer. StartDownload runs CheckForUpdateAsync on the thread pool. That method
 * fetches a JSON manifest, validates it against the current version and fixed rules, and downloads
 * the package while hashing it. It then extracts the package's single entry to a temporary file
 * and verifies it as a PE file with the expected SHA-256 before moving it to a hash-named path.
 * The resulting UpdatePackage is stamped with this instance's ownerId. BuildInstallerStartInfo,
 * RunInstaller and OpenVerifiedInstaller accept only packages carrying that ownerId and that
 * canonical path, and they re-verify the file before use.
 */
using System;
using System.Linq;

namespace Updates
{
    internal sealed class UpdateClient : System.IDisposable
    {
        /// <summary>
        /// Upper bound of 268435456 bytes (256 MiB) for both the downloaded package and the
        /// extracted installer.
        /// </summary>
        private const long MaxPackageBytes = 268435456L;
        private readonly string updateDirectory;
        private readonly System.Version currentVersion;
        private readonly System.Net.Http.HttpClient http;
        private readonly bool ownsHttp;
        /// <summary>
        /// Read once per download, when the linked timeout source is armed, so a change affects
        /// only calls that start afterwards.
        /// </summary>
        internal System.TimeSpan PreparationTimeout
        {
            get
            {
                return preparationTimeout;
            }

            set
            {
                preparationTimeout = value;
            }
        }

        /// <summary>
        /// Per-instance identity stamped into every UpdatePackage created here; packages made by
        /// another UpdateClient fail the owner checks.
        /// </summary>
        private readonly System.Guid ownerId = System.Guid.NewGuid();
        private System.TimeSpan preparationTimeout = System.TimeSpan.FromMinutes(10);
        /// <summary>
        /// The version is reduced to Major.Minor.Build, with an undefined Build (-1) clamped to 0
        /// and Revision dropped; for example 1.2 becomes 1.2.0, so a manifest version of 1.2.0
        /// compares equal and yields no update.
        /// </summary>
        internal UpdateClient(string dataRoot, System.Version version, System.Net.Http.HttpClient testHttp = null)
        {
            updateDirectory = System.IO.Path.GetFullPath(System.IO.Path.Combine(dataRoot, App.Resources.StringTable.StringAt337()));
            currentVersion = new System.Version(version.Major, version.Minor, System.Math.Max(0, version.Build));
            // Only a client created here is disposed in Dispose; an injected client stays owned by
            // the caller.
            ownsHttp = testHttp == null;
            // Redirects are not followed, so a redirect status reaches DownloadAndHashAsync and is
            // rejected there because it is not 200.
            http = testHttp ?? new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false });
        }

        /// <summary>
        /// The cancellation token passed to Task.Run only prevents the work from starting; after
        /// that, cancellation is observed through the token forwarded to CheckForUpdateAsync.
        /// </summary>
        internal System.Threading.Tasks.Task<UpdatePackage> StartDownload(System.Uri requestUri, string authToken, string userAgent, System.IProgress<string> progress = null, System.Threading.CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.Run(() => CheckForUpdateAsync(requestUri, authToken, userAgent, progress, cancellationToken), cancellationToken);
        private async System.Threading.Tasks.Task<UpdatePackage> CheckForUpdateAsync(System.Uri requestUri, string authToken, string userAgent, System.IProgress<string> progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // The base URI must be absolute with one specific scheme and carry no user info, query
            // or fragment, because relative manifest and package URIs are resolved against it
            // below.
            if (!requestUri.IsAbsoluteUri || requestUri.Scheme != App.Resources.StringTable.CachedString661() || requestUri.UserInfo.Length != 0 || requestUri.Query.Length != 0 || requestUri.Fragment.Length != 0)
                throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString682());

            // Both header values must be non-blank printable ASCII with no spaces (codes 33 to
            // 126), at most 2048 and 256 characters respectively.
            if (string.IsNullOrWhiteSpace(authToken) || authToken.Length > 2048 || authToken.Any(c => c < 33 || c > 126) || string.IsNullOrWhiteSpace(userAgent) || userAgent.Length > 256 || userAgent.Any(c => c < 33 || c > 126))
                throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString683());

            // Trailing slashes are trimmed before a fixed suffix is appended, so "x/" and "x"
            // produce the same base.
            requestUri = new System.Uri(requestUri.AbsoluteUri.TrimEnd('/') + App.Resources.StringTable.StringAt369());
            // One linked source bounds the whole preparation (manifest, package download,
            // extraction and verification), and it still honours the caller's token.
            using var timeoutSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(PreparationTimeout);
            var token = timeoutSource.Token;
            using var manifestBuffer = new System.IO.MemoryStream();
            // The manifest is capped at 2097152 bytes (2 MiB) with no expected length, and its
            // hash is not used.
            await DownloadAndHashAsync(new System.Uri(requestUri, App.Resources.StringTable.CachedString684()), authToken, userAgent, manifestBuffer, 2097152, default, token);
            var manifestBytes = manifestBuffer.ToArray();
            using var document = System.Text.Json.JsonDocument.Parse(manifestBytes);
            var root = document.RootElement;
            // A missing or JSON-null update property means no update is available, and the method
            // returns null rather than throwing.
            if (!root.TryGetProperty(App.Resources.StringTable.CachedString685(), out var updateElement) || updateElement.ValueKind == System.Text.Json.JsonValueKind.Null)
                return null;

            var manifest = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(updateElement);
            if (manifest == null)
                throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString686());

            // The version string must match a fixed pattern and also parse as System.Version
            // before it is compared.
            if (manifest.Version == null || !System.Text.RegularExpressions.Regex.IsMatch(manifest.Version, App.Resources.StringTable.CachedString687()) || !System.Version.TryParse(manifest.Version, out var version))
                throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString688());

            // Equal or older versions yield null, so re-running against the same manifest after
            // installing does nothing.
            if (version <= currentVersion)
                return null;

            // PackageUrl must be exactly a fixed prefix plus the package hash plus a fixed suffix,
            // which ties the download location to the expected content. The installer minimum of
            // 68 bytes is the smallest file that can pass VerifyInstaller's PE offset check
            // (offset at least 64 plus a 4-byte signature).
            if (!IsSha256Hex(manifest.PackageSha256) || !IsSha256Hex(manifest.InstallerSha256) || manifest.PackageUrl != App.Resources.StringTable.CachedString479() + manifest.PackageSha256 + App.Resources.StringTable.CachedString480() || manifest.PackageSize < 1 || manifest.PackageSize > MaxPackageBytes || manifest.InstallerSize < 68 || manifest.InstallerSize > MaxPackageBytes)
                throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString689());

            LumenSkin.LauncherService.EnsureNoReparsePoints(updateDirectory);
            System.IO.Directory.CreateDirectory(updateDirectory);
            // The installer file is named by its own hash. BuildInstallerStartInfo and
            // OpenVerifiedInstaller recompute this path and reject any package whose path differs.
            var installerPath = System.IO.Path.Combine(updateDirectory, manifest.InstallerSha256 + App.Resources.StringTable.StringAt338());
            var package = new UpdatePackage(manifest.Version, installerPath, manifest.InstallerSha256, manifest.InstallerSize, ownerId);
            // A previously prepared installer is reused if it still verifies. Only
            // InvalidDataException leads to deletion and a fresh download; other I/O errors
            // propagate.
            if (System.IO.File.Exists(installerPath))
            {
                try
                {
                    using var existing = OpenVerifiedInstaller(package);
                    return package;
                }
                catch (System.IO.InvalidDataException)
                {
                    LumenSkin.LauncherService.EnsureNoReparsePoints(installerPath);
                    System.IO.File.Delete(installerPath);
                }
            }

            progress?.Report(App.Resources.StringTable.CachedString572() + manifest.Version + App.Resources.StringTable.CachedString690());
            // A GUID-based base name plus FileMode.CreateNew means the temporary files never
            // overwrite an existing file.
            var tempBase = System.IO.Path.Combine(updateDirectory, App.Resources.StringTable.CachedString691() + System.Guid.NewGuid().ToString(App.Resources.StringTable.StringAt166()));
            var tempPackagePath = tempBase + App.Resources.StringTable.CachedString480();
            var tempInstallerPath = tempBase + App.Resources.StringTable.StringAt338();
            try
            {
                using (var packageStream = new System.IO.FileStream(tempPackagePath, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                {
                    // The package size serves as both the cap and the exact expected length, and
                    // the streamed hash must equal the manifest hash by ordinal comparison.
                    if (await DownloadAndHashAsync(new System.Uri(requestUri, manifest.PackageUrl.TrimStart('/')), authToken, userAgent, packageStream, manifest.PackageSize, manifest.PackageSize, token) != manifest.PackageSha256)
                        throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString692());

                    // The stream is rewound for reading the archive; the archive is opened with
                    // leaveOpen so the outer using remains responsible for closing the file.
                    packageStream.Position = 0;
                    using (var archive = new System.IO.Compression.ZipArchive(packageStream, System.IO.Compression.ZipArchiveMode.Read, true))
                    {
                        // The archive must hold exactly one entry, with a fixed name and a
                        // declared uncompressed length equal to InstallerSize.
                        if (archive.Entries.Count != 1 || archive.Entries[0].FullName != App.Resources.StringTable.CachedString693() || archive.Entries[0].Length != manifest.InstallerSize)
                            throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString694());

                        using (var entryStream = archive.Entries[0].Open())
                        using (var installerStream = new System.IO.FileStream(tempInstallerPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                        {
                            // The copy is enforced independently of the entry's declared length,
                            // so the output is exactly InstallerSize bytes or an exception is
                            // thrown.
                            await CopyExactAsync(entryStream, installerStream, manifest.InstallerSize, token);
                            // The data is flushed to disk before the file is re-opened for
                            // verification and moved into place.
                            installerStream.Flush(true);
                        }
                    }
                }

                // The static VerifyInstaller is used on a clone because OpenVerifiedInstaller
                // would reject the temporary path; the using block disposes the returned stream at
                // once.
                var candidate = package.Clone();
                candidate.InstallerPath = tempInstallerPath;
                using (VerifyInstaller(candidate))
                {
                }

                // This is the last point at which cancellation can stop the update; once the move
                // completes, the package is returned.
                token.ThrowIfCancellationRequested();
                LumenSkin.LauncherService.EnsureNoReparsePoints(installerPath);
                // Overwrite is allowed because a file may have appeared at the hash-named path
                // since the earlier existence check.
                System.IO.File.Move(tempInstallerPath, installerPath, true);
                return package;
            }
            finally
            {
                // This runs on success as well; after a successful move the temporary installer no
                // longer exists, so only the package file is deleted.
                foreach (var path in new[] { tempPackagePath, tempInstallerPath })
                {
                    LumenSkin.LauncherService.EnsureNoReparsePoints(path);
                    if (System.IO.File.Exists(path))
                        System.IO.File.Delete(path);
                }
            }
        }

        internal System.Diagnostics.ProcessStartInfo BuildInstallerStartInfo(UpdatePackage package, string installDirectory, int processId)
        {
            // Rejects packages from another instance or with a non-canonical path, and requires a
            // positive process id.
            if (package.Owner != ownerId || package.InstallerPath != System.IO.Path.Combine(updateDirectory, package.Sha256 + App.Resources.StringTable.StringAt338()) || processId < 1)
                throw new System.IO.InvalidDataException(App.Resources.StringTable.StringAt339());

            // The directory is normalised to a full path without a trailing separator so the
            // argument passed to the installer has a single form.
            installDirectory = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(installDirectory));
            LumenSkin.LauncherService.EnsureNoReparsePoints(installDirectory);
            // A specific file must exist in the install directory before the installer is launched
            // against it.
            if (!System.IO.File.Exists(System.IO.Path.Combine(installDirectory, App.Resources.StringTable.StringAt340())))
                throw new System.IO.DirectoryNotFoundException(App.Resources.StringTable.StringAt341());

            // The working directory is the install directory; each argument is added separately to
            // ArgumentList rather than concatenated by hand.
            var startInfo = new System.Diagnostics.ProcessStartInfo(package.InstallerPath) { UseShellExecute = true, WorkingDirectory = installDirectory };
            foreach (var argument in new[] { App.Resources.StringTable.StringAt342(), App.Resources.StringTable.StringAt343() + processId, App.Resources.StringTable.StringAt344() + installDirectory, App.Resources.StringTable.StringAt345(), App.Resources.StringTable.StringAt346(), App.Resources.StringTable.StringAt347() })
                startInfo.ArgumentList.Add(argument);

            return startInfo;
        }

        internal void RunInstaller(UpdatePackage package, string installDirectory, int processId)
        {
            // Validation happens first, so nothing is opened or started for an unacceptable
            // package or directory.
            var startInfo = BuildInstallerStartInfo(package, installDirectory, processId);
            // The verified stream, opened with FileShare.Read, is held while the process starts,
            // which blocks writers between verification and launch. Both the stream and the
            // Process object are disposed immediately, so the method does not wait for the
            // installer to exit.
            using (OpenVerifiedInstaller(package))
            using (System.Diagnostics.Process.Start(startInfo) ?? throw new System.IO.IOException(App.Resources.StringTable.StringAt348()))
            {
            }
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        internal System.IO.FileStream OpenVerifiedInstaller(UpdatePackage package)
        {
            if (package.Owner != ownerId || package.InstallerPath != System.IO.Path.Combine(updateDirectory, package.Sha256 + App.Resources.StringTable.StringAt338()))
                throw new System.IO.InvalidDataException(App.Resources.StringTable.StringAt349());

            return VerifyInstaller(package);
        }

        /// <summary>
        /// The checks run in order: exact size and at least 68 bytes, an "MZ" header, the 32-bit PE
        /// offset at 0x3C within [64, length - 4], the signature 0x4550 (bytes 'P','E',0,0 read
        /// little-endian), and finally the lowercase hex SHA-256 of the whole file.
        /// </summary>
        private static System.IO.FileStream VerifyInstaller(UpdatePackage package)
        {
            LumenSkin.LauncherService.EnsureNoReparsePoints(package.InstallerPath);
            var stream = new System.IO.FileStream(package.InstallerPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            try
            {
                if (stream.Length != package.Size || stream.Length < 68 || stream.ReadByte() != 'M' || stream.ReadByte() != 'Z')
                    throw new System.IO.InvalidDataException(App.Resources.StringTable.StringAt350());

                stream.Position = 0x3C;
                // leaveOpen keeps the stream usable for hashing after the reader is disposed.
                using (var reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8, true))
                {
                    int peOffset = reader.ReadInt32();
                    if (peOffset < 64 || peOffset > stream.Length - 4)
                        throw new System.IO.InvalidDataException(App.Resources.StringTable.StringAt351());

                    stream.Position = peOffset;
                    if (reader.ReadUInt32() != 0x4550)
                        throw new System.IO.InvalidDataException(App.Resources.StringTable.StringAt352());
                }

                stream.Position = 0;
                if (System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant() != package.Sha256)
                    throw new System.IO.InvalidDataException(App.Resources.StringTable.StringAt353());

                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        private async System.Threading.Tasks.Task<string> DownloadAndHashAsync(System.Uri requestUri, string authToken, string userAgent, System.IO.Stream destination, long maxBytes, long? expectedLength, System.Threading.CancellationToken cancellationToken)
        {
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, requestUri);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(App.Resources.StringTable.CachedString676(), authToken);
            request.Headers.Add(App.Resources.StringTable.CachedString677(), userAgent);
            // Reading only headers first allows the body to be streamed and capped instead of
            // buffered in full.
            using var response = await http.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // Only status 200 is accepted, and the final request URI must be the one sent.
            if (response.StatusCode != System.Net.HttpStatusCode.OK || response.RequestMessage?.RequestUri != requestUri)
                throw new System.Net.Http.HttpRequestException(App.Resources.StringTable.CachedString678());

            var contentLength = response.Content.Headers.ContentLength;
            // A Content-Length header is checked early when present; if it is absent, the lifted
            // comparisons are false and only the streaming checks below apply.
            if (contentLength > maxBytes || (expectedLength != null && contentLength != null && contentLength != expectedLength))
                throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString679());

            using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            var buffer = new byte[65536];
            long total = 0;
            for (int read; (read = await body.ReadAsync(buffer, cancellationToken)) > 0;)
            {
                total += read;
                // The running total is checked per chunk. With a 2097152-byte cap and a
                // 2097153-byte body, the exception is thrown on the chunk that crosses the limit,
                // before that chunk is hashed or written.
                if (total > maxBytes)
                    throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString680());

                hash.AppendData(buffer, 0, read);
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }

            // This catches short bodies, which the cap alone cannot detect.
            if (expectedLength != null && total != expectedLength)
                throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString681());

            // The hash is returned as lowercase hex, so hashes it is compared against must also be
            // lowercase to match.
            return System.Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }

        /// <summary>
        /// maxLength is both a ceiling during copying and the exact length required at end of
        /// stream.
        /// </summary>
        private static async System.Threading.Tasks.Task CopyExactAsync(System.IO.Stream source, System.IO.Stream destination, long maxLength, System.Threading.CancellationToken cancellationToken)
        {
            var buffer = new byte[65536];
            long total = 0;
            for (int read; (read = await source.ReadAsync(buffer, cancellationToken)) > 0;)
            {
                total += read;
                if (total > maxLength)
                    throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString674());

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }

            if (total != maxLength)
                throw new System.IO.InvalidDataException(App.Resources.StringTable.CachedString675());
        }

        /// <summary>
        /// Returns false for null; otherwise a fixed pattern decides.
        /// </summary>
        private static bool IsSha256Hex(string value) => value != null && System.Text.RegularExpressions.Regex.IsMatch(value, App.Resources.StringTable.StringAt354());
        /// <summary>
        /// Disposing only releases the HTTP client when this instance created it.
        /// </summary>
        public void Dispose()
        {
            if (ownsHttp)
                http.Dispose();
        }

        /// <summary>
        /// Bound with default System.Text.Json options, so property names must match exactly.
        /// Absent properties keep the defaults below, and the zero sizes fail the range checks in
        /// CheckForUpdateAsync.
        /// </summary>
        private sealed class UpdateManifest
        {
            public string Version
            {
                get
                {
                    return version;
                }

                set
                {
                    version = value;
                }
            }

            public string PackageUrl
            {
                get
                {
                    return packageUrl;
                }

                set
                {
                    packageUrl = value;
                }
            }

            public string PackageSha256
            {
                get
                {
                    return packageSha256;
                }

                set
                {
                    packageSha256 = value;
                }
            }

            public long PackageSize
            {
                get
                {
                    return packageSize;
                }

                set
                {
                    packageSize = value;
                }
            }

            public string InstallerSha256
            {
                get
                {
                    return installerSha256;
                }

                set
                {
                    installerSha256 = value;
                }
            }

            public long InstallerSize
            {
                get
                {
                    return installerSize;
                }

                set
                {
                    installerSize = value;
                }
            }

            private string version = App.Resources.StringTable.StringAt37();
            private string packageUrl = App.Resources.StringTable.StringAt37();
            private string packageSha256 = App.Resources.StringTable.StringAt37();
            private string installerSha256 = App.Resources.StringTable.StringAt37();
            private long packageSize;
            private long installerSize;
        }
    }
}
