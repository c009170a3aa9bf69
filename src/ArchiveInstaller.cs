/*
 * Installs a signed zip release into an install root, checking every path and byte against a
 * release manifest. Acquire creates the root and holds an exclusive lock file, returning an
 * Installation whose Preflight and Install methods work only while that lock is held.
 * RequiredSpace and MissingContent estimate the bytes still needed, and CheckSpace compares that
 * figure with free disk space. InstallCore hashes the archive, matches every zip entry to the
 * manifest, creates directories, then extracts each file into a temporary file and moves it into
 * place. Target and NoReparse guard every path against leaving the root or passing through a
 * reparse point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Zalroren.Downloader
{
    public static class ArchiveInstaller
    {
        /// <summary>
        /// Gives lowercase hex without dashes, so bytes {0xAB, 0x01} become "ab01"; hashes are
        /// compared to manifest strings ordinally, so only lowercase manifest hashes can match.
        /// </summary>
        private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Builds a new ReleaseFile with the same four fields, so later steps work on a separate
        /// object from the one held by the manifest.
        /// </summary>
        private static ReleaseFile Copy(ReleaseFile f) { return new ReleaseFile { name = f.name, file_id = f.file_id, size = f.size, sha256 = f.sha256 }; }
        /// <summary>
        /// Validates the manifest and returns a schema 1 manifest whose single file is the package
        /// archive, with no launcher and no directories.
        /// </summary>
        public static ReleaseManifest Transport(ReleaseManifest content)
        {
            ManifestVerifier.ValidateManifest(content);
            if (content.package == null) throw new InvalidDataException("Archive package is missing.");
            return new ReleaseManifest { schema = 1, version = content.version, launcher = null,
                files = new[] { Copy(content.package.file) }, directories = new string[0] };
        }
        /// <summary>
        /// Walks from the full path up through every ancestor to the volume root and throws
        /// unsafe_path if any existing component is a reparse point; components that do not exist
        /// yet are skipped.
        /// </summary>
        private static void NoReparse(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new DownloadEngineException("unsafe_path");
                string parent = Path.GetDirectoryName(current);
                // Stops at the top of the path, where GetDirectoryName returns the same value or
                // null.
                if (parent == current) break;
                current = parent;
            }
        }
        /// <summary>
        /// Resolves a manifest-relative path under root and throws if the result escapes it, for
        /// example "../x" resolving above the root.
        /// </summary>
        private static string Target(string root, string relative)
        {
            // The boundary ends in exactly one separator, so a root "C:\app" does not accept
            // "C:\app2\file" as a prefix match.
            string boundary = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string resolved = Path.GetFullPath(Path.Combine(boundary, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!resolved.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
                throw new DownloadEngineException("unsafe_path");
            NoReparse(resolved);
            return resolved;
        }
        /// <summary>
        /// Hashes from the stream's current position to its end in 64 KiB blocks, checking for
        /// cancellation between blocks; callers that reuse the stream must rewind it afterwards.
        /// </summary>
        private static string Hash(Stream input, CancellationToken cancel)
        {
            using (var sha = SHA256.Create())
            {
                byte[] buffer = new byte[65536]; int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, n, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                cancel.ThrowIfCancellationRequested();
                return Hex(sha.Hash);
            }
        }
        /// <summary>
        /// True only for an existing file whose length and SHA-256 both match; when the lengths
        /// differ, &amp;&amp; skips the costly hash.
        /// </summary>
        private static bool Matches(string target, ReleaseFile expected, CancellationToken cancel)
        {
            NoReparse(target);
            if (!File.Exists(target)) return false;
            using (var input = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                return input.Length == expected.size && Hash(input, cancel) == expected.sha256;
        }
        /// <summary>
        /// Adds every proper directory prefix of a slash-separated path, e.g. "a/b/c.txt" adds
        /// "a/b" and then "a"; the p &gt; 0 bound stops an empty prefix from being added.
        /// </summary>
        private static void Parents(string path, HashSet<string> dirs)
        {
            for (int p = path.LastIndexOf('/'); p > 0; p = path.LastIndexOf('/', p - 1)) dirs.Add(path.Substring(0, p));
        }
        /// <summary>
        /// Checks before and after creation, so a reparse point that appears in the path while the
        /// directory is created is still rejected.
        /// </summary>
        private static void CreateDirectory(string path)
        {
            NoReparse(path);
            Directory.CreateDirectory(path);
            NoReparse(path);
        }
        /// <summary>
        /// Ties install operations to the held lock stream; once disposed, each public method
        /// throws ObjectDisposedException.
        /// </summary>
        public sealed class Installation : IDisposable
        {
            private readonly string root;
            /// <summary>
            /// The open lock file; null means the lock was released.
            /// </summary>
            private FileStream lease;
            internal Installation(string path, FileStream handle)
            {
                root = path; lease = handle;
            }

            private void Active()
            {
                if (lease == null) throw new ObjectDisposedException("Installation");
            }

            public void Preflight(ReleaseManifest manifest, string downloadRoot, CancellationToken cancel)
            {
                // Free space must cover files missing from the install root plus archive bytes
                // still to be downloaded.
                Active(); long needed = RequiredSpace(manifest, root, downloadRoot, cancel); CheckSpace(root, needed);
            }

            public void Install(ReleaseManifest manifest, string archivePath, IProgress<DownloadProgress> progress, CancellationToken cancel)
            {
                Active(); InstallCore(manifest, archivePath, root, progress, cancel);
            }

            public void Dispose()
            {
                if (lease != null) { lease.Dispose(); lease = null; }
            }
        }
        /// <summary>
        /// Rejects UNC roots and creates the root. The lock file is opened with FileShare.None, so
        /// a second Acquire on the same root fails with install_locked until the first lease is
        /// disposed. The lock file itself stays on disk.
        /// </summary>
        public static Installation Acquire(string installRoot)
        {
            string root = Path.GetFullPath(installRoot);
            if (root.StartsWith(@"\\", StringComparison.Ordinal)) throw new DownloadEngineException("unsupported_install_path");
            CreateDirectory(root);
            string lockPath = Target(root, ".zalroren-download.lock");
            try
            {
                var handle = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return new Installation(root, handle);
            }
            catch (IOException) { throw new DownloadEngineException("install_locked"); }
            catch (UnauthorizedAccessException) { throw new DownloadEngineException("install_locked"); }
        }
        /// <summary>
        /// Throws path_conflict when a needed directory exists as a file, a manifest file exists as
        /// a directory, or an existing file differs from its signed copy. Otherwise it returns the
        /// total size of absent files: with a/x (10 bytes) present and correct and a/y (5 bytes)
        /// absent, the result is 5.
        /// </summary>
        private static long MissingContent(ReleaseManifest manifest, string root, CancellationToken cancel)
        {
            var dirs = new HashSet<string>(manifest.directories ?? new string[0], StringComparer.Ordinal);
            foreach (var f in manifest.files) Parents(f.name, dirs);
            // Iterates a snapshot because Parents adds to the same set; this adds ancestors of
            // directories listed explicitly in the manifest.
            foreach (var d in dirs.ToArray()) Parents(d, dirs);
            foreach (var d in dirs)
            {
                cancel.ThrowIfCancellationRequested();
                if (File.Exists(Target(root, d))) throw new DownloadEngineException("path_conflict");
            }
            long missing = 0;
            foreach (var f in manifest.files)
            {
                cancel.ThrowIfCancellationRequested(); string target = Target(root, f.name);
                if (Directory.Exists(target)) throw new DownloadEngineException("path_conflict");
                if (File.Exists(target)) { if (!Matches(target, f, cancel)) throw new DownloadEngineException("path_conflict"); }
                else checked { missing += f.size; }
            }
            return missing;
        }
        /// <summary>
        /// Adds bytes missing from the install to bytes still to fetch for the archive. With 500
        /// bytes missing, a 1000-byte package and a 300-byte partial file, the result is 500 + 1000
        /// - 300 = 1200; a complete, matching archive adds nothing.
        /// </summary>
        internal static long RequiredSpace(ReleaseManifest manifest, string installRoot, string downloadRoot, CancellationToken cancel)
        {
            ManifestVerifier.ValidateManifest(manifest);
            if (manifest.package == null) throw new InvalidDataException("Archive package is missing.");
            string root = Path.GetFullPath(installRoot); NoReparse(root); NoReparse(downloadRoot);
            long missing = MissingContent(manifest, root, cancel);
            var pkg = manifest.package.file;
            string archive = Target(Path.GetFullPath(downloadRoot), pkg.name);
            if (Directory.Exists(archive)) throw new DownloadEngineException("path_conflict");
            if (Matches(archive, pkg, cancel)) return missing;
            string part = DownloadEngine.PartPath(Path.Combine(downloadRoot, ".zalroren") + Path.DirectorySeparatorChar, manifest.version, pkg);
            NoReparse(part); long alreadyPartial = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A partial file longer than the package cannot be resumed.
            if (alreadyPartial > pkg.size) throw new DownloadEngineException("range_invalid");
            return checked(missing + pkg.size - alreadyPartial);
        }
        private static void CheckSpace(string root, long required)
        {
            // Uses the free space reported for the drive holding the root.
            long available = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace;
            if (available < required) throw new DownloadEngineException("disk_space_insufficient");
        }
        public static void Install(ReleaseManifest manifest, string archivePath, string installRoot, IProgress<DownloadProgress> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // The lock is released when installation returns or throws.
            using (Installation lease = Acquire(installRoot)) lease.Install(manifest, archivePath, progress, cancel);
        }
        private static void InstallCore(ReleaseManifest manifest, string archivePath, string installRoot, IProgress<DownloadProgress> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            ManifestVerifier.ValidateManifest(manifest);
            if (manifest.package == null) throw new InvalidDataException("Archive package is missing.");
            var package = Copy(manifest.package.file);
            // Every archive entry must sit under this package root folder.
            string root = manifest.package.root + "/";
            // ToDictionary throws if the manifest names the same file twice.
            var expected = manifest.files.Select(Copy).ToDictionary(f => f.name, f => f, StringComparer.Ordinal);
            var dirs = new HashSet<string>(manifest.directories ?? new string[0], StringComparer.Ordinal);
            foreach (string file in expected.Keys) Parents(file, dirs);
            foreach (var d in dirs.ToArray()) Parents(d, dirs);
            long total = 0; foreach (var f in expected.Values) total = checked(total + f.size);
            string rootPath = Path.GetFullPath(installRoot);
            if (rootPath.StartsWith(@"\\", StringComparison.Ordinal)) throw new DownloadEngineException("unsupported_install_path");
            NoReparse(rootPath); NoReparse(archivePath);
            using (var input = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The whole archive must match the signed package size and hash before it is
                // opened as a zip; then it is rewound, because Hash read it to the end.
                if (input.Length != package.size || Hash(input, cancel) != package.sha256) throw new DownloadEngineException("hash_mismatch");
                input.Position = 0;
                using (var zip = new ZipArchive(input, ZipArchiveMode.Read, true))
                {
                    // Names are compared case-insensitively, so two entries differing only in case
                    // are rejected as duplicates.
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
                    var observedDirs = new HashSet<string>(StringComparer.Ordinal);
                    long observedTotal = 0;
                    foreach (var entry in zip.Entries)
                    {
                        cancel.ThrowIfCancellationRequested();
                        string fullName = entry.FullName;
                        if (!fullName.StartsWith(root, StringComparison.Ordinal) || !names.Add(fullName))
                            throw new InvalidDataException("Unexpected or duplicate archive entry.");
                        // A link is never materialized below, so an archive link is a malformed update package.
                        uint attributes = (uint)entry.ExternalAttributes;
                        // The high 16 bits hold a Unix mode, where type 0xA000 is a symbolic link;
                        // 0x400 is the Windows reparse-point attribute.
                        if ((attributes >> 16 & 0xF000) == 0xA000 || (attributes & 0x400) != 0) throw new InvalidDataException("Archive links are forbidden.");
                        string rel = fullName.Substring(root.Length); bool isDir = fullName.EndsWith("/", StringComparison.Ordinal);
                        // The root folder entry itself is allowed only as a directory and adds
                        // nothing.
                        if (rel.Length == 0) { if (!isDir) throw new InvalidDataException("Invalid archive root."); continue; }
                        if (isDir)
                        {
                            rel = rel.Substring(0, rel.Length - 1); ManifestVerifier.ValidateDirectoryPath(rel);
                            if (entry.Length != 0) throw new InvalidDataException("Directory carries data.");
                            observedDirs.Add(rel); Parents(rel, observedDirs);
                        }
                        else
                        {
                            // The declared length is checked here; the bytes actually read are
                            // checked again during extraction.
                            ManifestVerifier.ValidateRelativePath(rel); ReleaseFile item; if (!expected.TryGetValue(rel, out item) || entry.Length != item.size) throw new InvalidDataException("Archive file differs from signed content.");
                            entries.Add(rel, entry); Parents(rel, observedDirs); observedTotal = checked(observedTotal + entry.Length);
                        }
                        // Called only to reject entry paths that would escape the root or cross a
                        // reparse point; the result is discarded.
                        Target(rootPath, rel);
                    }
                    // Names are unique and all present in the manifest, so equal counts mean every
                    // signed file appears exactly once; total bytes and the directory set must
                    // also match.
                    if (entries.Count != expected.Count || observedTotal != total || !observedDirs.SetEquals(dirs))
                        throw new InvalidDataException("Archive content list differs from the signed release.");
                    // Only missing install files count here, because the archive is already on
                    // disk.
                    CheckSpace(rootPath, MissingContent(manifest, rootPath, cancel));
                    // Creates directories shallowest first.
                    foreach (var d in dirs.OrderBy(x => x.Count(c => c == '/'))) CreateDirectory(Target(rootPath, d));
                    // The lambda captures done and completed, so each report shows their current
                    // values.
                    long done = 0; int completed = 0; Action<string> report = name => { if (progress != null) progress.Report(new DownloadProgress { completedBytes = done, totalBytes = total, completedFiles = completed, totalFiles = expected.Count, currentFile = name, phase = "extracting" }); };
                    foreach (var pair in entries)
                    {
                        cancel.ThrowIfCancellationRequested(); ReleaseFile item = expected[pair.Key];
                        string target = Target(rootPath, item.name);
                        // Files already present and correct are counted and skipped, so a rerun
                        // after an interrupted install does not extract them again.
                        if (Matches(target, item, cancel)) { done = checked(done + item.size); completed++; report(item.name); continue; }
                        // An existing file with different content is never overwritten.
                        if (File.Exists(target)) throw new DownloadEngineException("path_conflict");
                        CreateDirectory(Path.GetDirectoryName(target));
                        // The temporary file sits directly in the root, so the later move stays on
                        // the same volume.
                        string temp = Target(rootPath, ".zalroren-temp-" + Guid.NewGuid().ToString("N")); long entryRead = 0;
                        try
                        {
                            using (var source = pair.Value.Open()) using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            using (var sha = SHA256.Create())
                            {
                                byte[] buffer = new byte[65536]; int n;
                                while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    cancel.ThrowIfCancellationRequested(); entryRead = checked(entryRead + n);
                                    // Stops as soon as the data exceeds the signed size, without
                                    // relying on the entry header.
                                    if (entryRead > item.size) throw new InvalidDataException("Archive entry exceeds signed size.");
                                    output.Write(buffer, 0, n); sha.TransformBlock(buffer, 0, n, null, 0); done = checked(done + n); report(item.name);
                                }
                                sha.TransformFinalBlock(new byte[0], 0, 0);
                                // Short data or a wrong hash rejects the file before it reaches
                                // its target name.
                                if (entryRead != item.size || Hex(sha.Hash) != item.sha256) throw new DownloadEngineException("hash_mismatch");
                                // Flushes to disk before the move makes the file visible under its
                                // final name.
                                cancel.ThrowIfCancellationRequested(); output.Flush(true);
                            }
                            NoReparse(target); NoReparse(temp); cancel.ThrowIfCancellationRequested();
                            // Rechecks the target, because something may have created it while the
                            // entry was being extracted.
                            if (File.Exists(target) || Directory.Exists(target)) throw new DownloadEngineException("path_conflict");
                            File.Move(temp, target); completed++; report(item.name);
                        }
                        finally { if (File.Exists(temp)) { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
                    }
                    // A cancellation after the last file still surfaces as an exception.
                    cancel.ThrowIfCancellationRequested();
                }
            }
        }
    }
}
