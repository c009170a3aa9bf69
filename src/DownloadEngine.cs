/*
 * Installs the release a manifest describes into a directory. Each file is downloaded into a part
 * file in a cache folder using resumable HTTP range requests, and is moved into place once its
 * SHA-256 matches. RunAsync first validates and copies the manifest with Freeze, then takes an
 * exclusive lock file and creates the required directories. A check pass then marks files that are
 * already correct and sums the bytes still needed, and a download pass fetches the rest. Between
 * steps the caller's manifest is compared with the frozen copy, so a manifest changed during a run
 * ends in a version conflict. A caller-supplied resolve callback gives a ticket with URL and
 * cookie for each attempt, and Get follows redirects only to allowed hosts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Zalroren.Downloader
{
    /// <summary>
    /// Holds a single HttpClient, which Dispose releases only when the parameterless constructor
    /// created it.
    /// </summary>
    public sealed class DownloadEngine : IDisposable
    {
        /// <summary>
        /// Buffer size for network reads, part-file streams and hashing.
        /// </summary>
        private const int BufferSize = 65536;
        /// <summary>
        /// Extra tickets fetched after a 401 or 403 for one file; with 2, the third rejection
        /// throws ticket_expired.
        /// </summary>
        private const int MaximumExpiredRetries = 2;
        /// <summary>
        /// Get follows up to this many redirects; a redirect answer on the sixth request throws
        /// redirect_invalid.
        /// </summary>
        private const int MaximumRedirects = 5;
        private const int MaximumFiles = 65536;
        private const int MaximumDirectories = 4096;
        /// <summary>
        /// Seconds a header or body read may wait for data before the attempt fails with
        /// body_timeout.
        /// </summary>
        private const int BodyIdleTimeoutSeconds = 30;
        private readonly HttpClient http;
        private readonly bool ownsHttp;
        /// <summary>
        /// RunAsync reads this once at its start; when true, network_interrupted, body_timeout and
        /// transient HTTP failures are retried up to three times per file with backoff.
        /// </summary>
        public bool AutomaticReconnect { get; set; }
        /// <summary>
        /// Redirects, cookies and decompression are off so Get can check every redirect target,
        /// send only the ticket cookie, and count raw body bytes against Content-Length and
        /// Content-Range.
        /// </summary>
        public DownloadEngine()
            : this(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None }), true)
        {
        }
        /// <summary>
        /// The caller keeps ownership of the client, so Dispose leaves it open.
        /// </summary>
        public DownloadEngine(HttpClient client) : this(client, false) { }
        private DownloadEngine(HttpClient client, bool owns)
        {
            if (client == null) throw new ArgumentNullException("client");
            http = client; ownsHttp = owns;
        }
        public void Dispose() { if (ownsHttp) http.Dispose(); }
        /// <summary>
        /// Every resolve call gets a fresh copy of the file entry. On cancellation, "paused" is
        /// reported with the last visible byte count and OperationCanceledException is rethrown. IO
        /// and access failures not mapped elsewhere become disk_io_failed.
        /// </summary>
        public async Task RunAsync(ReleaseManifest m, string installDir, Func<ReleaseFile, CancellationToken, Task<DownloadTicket>> resolve, IProgress<DownloadProgress> progress, CancellationToken cancel)
        {
            if (resolve == null) throw new ArgumentNullException("resolve");
            // The frozen copy is what gets downloaded, and m is only compared against it, so
            // changes to m made during the run surface as DownloadVersionConflictException instead
            // of altering the work.
            ReleaseManifest frozen = Freeze(m);
            long total = 0;
            // The total is summed under checked arithmetic, so sizes whose sum overflows a long
            // make the manifest invalid.
            try { foreach (var f in frozen.files) checked { total += f.size; } }
            catch (OverflowException) { throw new DownloadEngineException("invalid_manifest"); }
            // completed counts bytes of files that are verified or installed. visible is the last
            // reported value. receivedNetwork counts body bytes received across all attempts and
            // files.
            long completed = 0, visible = 0, receivedNetwork = 0; bool reconnect = AutomaticReconnect; int done = 0;
            string current = null;
            // The lambda captures done, current and receivedNetwork by reference, so each report
            // shows their latest values.
            Action<long, string> report = (d, p) => { visible = d; Report(progress, d, total, done, frozen.files.Length, current, p, receivedNetwork); };
            report(completed, "preparing");
            cancel.ThrowIfCancellationRequested();
            string root;
            // UNC paths are rejected, and root ends in exactly one separator. Reparse points are
            // checked before and after creating the directory, so a link present at either moment
            // fails with unsafe_path.
            try { root = Path.GetFullPath(installDir); if (root.StartsWith(@"\\", StringComparison.Ordinal)) throw new DownloadEngineException("unsupported_install_path"); root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar; NoReparse(root); Directory.CreateDirectory(root); NoReparse(root); }
            catch (DownloadEngineException) { throw; }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is ArgumentException) { throw new DownloadEngineException("install_path_failed"); }
            // Both names begin with ".zalroren", which Relative forbids in manifest paths, so no
            // manifest entry can collide with the cache or the lock.
            string cache = SafePath(root, ".zalroren") + Path.DirectorySeparatorChar, ownerPath = SafePath(root, ".zalroren-download.lock");
            NoReparse(ownerPath); FileStream owner;
            // The lock file is opened with FileShare.None and held for the whole run; a second run
            // on the same directory cannot open it and gets install_locked.
            try { owner = new FileStream(ownerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new DownloadEngineException("install_locked"); }
            catch (UnauthorizedAccessException) { throw new DownloadEngineException("install_locked"); }
            using (owner)
            {
                try
                {
                    // Directories are created before any file is checked, so file paths resolve
                    // inside existing folders.
                    NoReparse(cache); Directory.CreateDirectory(cache); NoReparse(cache); AssertSame(m, frozen); PrepareDirectories(root, frozen); AssertSame(m, frozen);
                    // verified holds names whose installed file already matches and is skipped by
                    // the second pass; spaceNeed sums the bytes still to download.
                    var verified = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long spaceNeed = 0;
                    for (int i = 0; i < frozen.files.Length; i++)
                    {
                        var f = frozen.files[i]; AssertCurrent(m, frozen, i, true); cancel.ThrowIfCancellationRequested(); current = f.name;
                        string path = SafePath(root, f.name); NoReparse(path); report(completed, "checking");
                        // Only a file of exactly the expected size is hashed; any other existing
                        // file is left for the download pass to replace.
                        if (File.Exists(path) && new FileInfo(path).Length == f.size)
                        {
                            string existing = await HashFile(path, cancel).ConfigureAwait(false); AssertCurrent(m, frozen, i, true);
                            if (string.Equals(existing, f.sha256, StringComparison.OrdinalIgnoreCase)) { verified.Add(f.name); completed = checked(completed + f.size); done++; report(completed, "verified"); continue; }
                        }
                        // The part name is derived from version and file identity, so a part from
                        // another release is never resumed. A part longer than the file throws
                        // range_invalid.
                        string part = PartPath(cache, frozen.version, f); NoReparse(part); long partLength = File.Exists(part) ? new FileInfo(part).Length : 0; if (partLength > f.size) throw new DownloadEngineException("range_invalid");
                        // A full-length part with the wrong hash is truncated so it downloads from
                        // zero; for example, size 100 with a bad 100-byte part adds 100 to
                        // spaceNeed instead of 0.
                        if (partLength == f.size && partLength > 0 && !string.Equals(await HashFile(part, cancel).ConfigureAwait(false), f.sha256, StringComparison.OrdinalIgnoreCase)) { using (var reset = OpenPart(part)) reset.SetLength(0); partLength = 0; }
                        // Only the missing tail counts toward space: size 100 with a 40-byte part
                        // adds 60.
                        spaceNeed = checked(spaceNeed + f.size - partLength);
                    }
                    // Free space is checked once for all remaining downloads before any network
                    // traffic.
                    AssertSame(m, frozen); CheckSpace(root, spaceNeed);
                    for (int i = 0; i < frozen.files.Length; i++)
                    {
                        var f = frozen.files[i]; AssertCurrent(m, frozen, i, true);
                        if (verified.Contains(f.name)) continue; AssertCurrent(m, frozen, i, true); cancel.ThrowIfCancellationRequested(); current = f.name;
                        string destination = SafePath(root, f.name), part = PartPath(cache, frozen.version, f); NoReparse(destination); NoReparse(part);
                        // Opening with OpenOrCreate creates an empty part when none exists, so
                        // later FileInfo lengths are valid.
                        using (var fs = OpenPart(part))
                        {
                            if (fs.Length > f.size) throw new DownloadEngineException("range_invalid");
                            // fs is disposed before hashing because it holds FileShare.None and
                            // HashFile opens the same file again.
                            if (fs.Length == f.size && f.size > 0) { fs.Dispose(); string hash = await HashFile(part, cancel).ConfigureAwait(false); if (!string.Equals(hash, f.sha256, StringComparison.OrdinalIgnoreCase)) { using (var fr = OpenPart(part)) fr.SetLength(0); } }
                        }
                        // expired counts 401/403 answers for this file; retry counts reconnects
                        // and sets the backoff exponent.
                        int expired = 0; int retry = 0;
                        // Each pass of this loop resumes from the current part length until the
                        // part reaches the manifest size.
                        while (new FileInfo(part).Length < f.size)
                        {
                            // The delay is computed from retry before it is incremented, so the
                            // waits are 1, 2 and then 4 seconds.
                            TimeSpan delay = TimeSpan.FromSeconds(1 << retry); bool wait = false;
                            try
                            {
                                // Space is rechecked for the bytes this file still needs. A new
                                // ticket is resolved on every attempt, and the manifest is checked
                                // again because the callback may have taken time.
                                AssertCurrent(m, frozen, i, true); cancel.ThrowIfCancellationRequested(); CheckSpace(root, f.size - new FileInfo(part).Length); DownloadTicket ticket = await resolve(Clone(f), cancel).ConfigureAwait(false); AssertCurrent(m, frozen, i, true); cancel.ThrowIfCancellationRequested();
                                // start is the resume offset sent in the Range header.
                                Uri url = ValidateTicket(ticket, f); long start = new FileInfo(part).Length;
                                HttpResponseMessage response = await Get(url, ticket.cookie, start, cancel).ConfigureAwait(false);
                                using (response)
                                {
                                    int status = (int)response.StatusCode;
                                    // An auth rejection loops straight back for a new ticket with
                                    // no delay and without using a reconnect retry.
                                    if (status == 401 || status == 403) { if (expired++ >= MaximumExpiredRetries) throw new DownloadEngineException("ticket_expired"); continue; }
                                    if (status == 416) throw new DownloadEngineException("range_rejected");
                                    // Timeouts, rate limits and server errors become
                                    // http_transient only when reconnecting, since no catch filter
                                    // retries http_error.
                                    if (status == 408 || status == 429 || (status >= 500 && status <= 599))
                                    {
                                        var after = response.Headers.RetryAfter;
                                        // Retry-After is honoured only for 429 and clamped to 1 to
                                        // 30 seconds, taking either its delta or its date minus
                                        // now; Retry-After 120 gives 30 seconds.
                                        if (status == 429 && after != null) delay = TimeSpan.FromSeconds(Math.Max(1, Math.Min(30, after.Delta.HasValue ? after.Delta.Value.TotalSeconds : (after.Date.HasValue ? (after.Date.Value - DateTimeOffset.UtcNow).TotalSeconds : delay.TotalSeconds))));
                                        throw new DownloadEngineException(reconnect ? "http_transient" : "http_error");
                                    }
                                    if (status != 200 && status != 206) throw new DownloadEngineException("http_error");
                                    if (response.Content == null) throw new DownloadEngineException("response_invalid");
                                    if (response.Content.Headers.ContentEncoding.Any(IsNotIdentity)) throw new DownloadEngineException("encoding_unsupported");
                                    long responseBytes;
                                    if (status == 206)
                                    {
                                        // The range must start at the resume offset and fit the
                                        // file, and responseBytes is its length: start 40 and size
                                        // 100 with "bytes 40-99/100" gives 60.
                                        ContentRangeHeaderValue range; try { range = response.Content.Headers.ContentRange; } catch (FormatException) { throw new DownloadEngineException("range_invalid"); } ValidateContentRange(range, start, f.size); responseBytes = range.To.Value - range.From.Value + 1;
                                    }
                                    else
                                    {
                                        // A 200 answer carries the whole file, so a Content-Length
                                        // other than the manifest size means the server holds a
                                        // different file.
                                        responseBytes = f.size; if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != f.size) throw new DownloadVersionConflictException();
                                    }
                                    // When both the range and Content-Length are present, they
                                    // must agree.
                                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != responseBytes) throw new DownloadEngineException("range_invalid");
                                    // The linked token fires on user cancellation or idle timeout,
                                    // and its registration disposes the response, which unblocks a
                                    // pending read.
                                    using (var bodyIdle = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                                    using (bodyIdle.Token.Register(() => AbortBody(response)))
                                    {
                                        // The idle timer is armed only around awaits and disarmed
                                        // in finally, so time spent writing to disk never counts
                                        // as idle.
                                        bodyIdle.CancelAfter(TimeSpan.FromSeconds(BodyIdleTimeoutSeconds));
                                        Stream source;
                                        try { source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false); }
                                        catch (Exception x) when (x is IOException || x is HttpRequestException || x is ObjectDisposedException || x is OperationCanceledException)
                                        { throw BodyFailure(cancel, bodyIdle.Token); }
                                        finally { bodyIdle.CancelAfter(Timeout.InfiniteTimeSpan); }
                                        // If the token fired while the await completed, the
                                        // response may already be disposed, so the attempt is
                                        // treated as stopped anyway.
                                        BodyStopped(cancel, bodyIdle.Token);
                                        using (source)
                                        using (var output = OpenPart(part))
                                        {
                                            // A 200 reply while resuming means the server ignored
                                            // the range and sent the whole file, so the part
                                            // restarts from zero.
                                            if (status == 200 && start > 0)
                                            {
                                                output.SetLength(0);
                                                start = 0;
                                                report(checked(completed + start), "restarting");
                                            }
                                            // bodyRead counts bytes of this response only, and is
                                            // compared with responseBytes.
                                            output.Position = start; var buffer = new byte[BufferSize]; long bodyRead = 0;
                                            report(checked(completed + start), "downloading");
                                            while (true)
                                            {
                                                // false skips the directory-list comparison on each
                                                // chunk; the header and this file entry are still
                                                // compared.
                                                AssertCurrent(m, frozen, i, false); cancel.ThrowIfCancellationRequested();
                                                bodyIdle.CancelAfter(TimeSpan.FromSeconds(BodyIdleTimeoutSeconds));
                                                int n;
                                                try { n = await source.ReadAsync(buffer, 0, buffer.Length, bodyIdle.Token).ConfigureAwait(false); }
                                                catch (Exception x) when (x is IOException || x is HttpRequestException || x is ObjectDisposedException || x is OperationCanceledException)
                                                { throw BodyFailure(cancel, bodyIdle.Token); }
                                                finally { bodyIdle.CancelAfter(Timeout.InfiniteTimeSpan); }
                                                BodyStopped(cancel, bodyIdle.Token);
                                                if (n == 0) break;
                                                // Written as a subtraction so that bodyRead + n
                                                // cannot overflow. It throws before writing if this
                                                // read would go past the announced body length.
                                                // Example: responseBytes 100, bodyRead 90, n 20
                                                // gives 90 > 80, so it throws.
                                                if (bodyRead > responseBytes - n) throw new DownloadEngineException("response_oversized");
                                                // The write uses only the user token, so the idle
                                                // timer cannot cancel a disk write.
                                                try { await output.WriteAsync(buffer, 0, n, cancel).ConfigureAwait(false); }
                                                catch (OperationCanceledException) { throw; }
                                                catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { throw new DownloadEngineException("disk_write_failed"); }
                                                bodyRead = checked(bodyRead + n); receivedNetwork = checked(receivedNetwork + n);
                                                // output.Position is absolute in the part, so
                                                // progress includes bytes kept from earlier
                                                // attempts.
                                                report(checked(completed + output.Position), "downloading");
                                            }
                                            // Flush(true) forces the data to disk before the
                                            // attempt is judged complete or resumed.
                                            try { output.Flush(true); } catch (IOException) { throw new DownloadEngineException("disk_write_failed"); }
                                            // A short body is retriable; the bytes already written
                                            // stay in the part, and the next attempt resumes after
                                            // them.
                                            if (bodyRead != responseBytes) throw new DownloadEngineException("network_interrupted");
                                        }
                                    }
                                }
                            }
                            catch (DownloadEngineException failure) when (reconnect && retry < 3 && (failure.Code == "network_interrupted" || failure.Code == "body_timeout" || failure.Code == "http_transient"))
                            {
                                // Only these three codes are retried, and only while fewer than
                                // three retries were used; other codes propagate.
                                retry++; report(checked(completed + new FileInfo(part).Length), "reconnecting"); wait = true;
                            }
                            catch (HttpRequestException)
                            {
                                // With reconnect off, the exception propagates unchanged; after
                                // three retries it becomes network_interrupted.
                                if (!reconnect) throw;
                                if (retry >= 3) throw new DownloadEngineException("network_interrupted");
                                retry++; report(checked(completed + new FileInfo(part).Length), "reconnecting"); wait = true;
                            }
                            // The backoff wait observes cancel, so pausing during a wait throws
                            // immediately.
                            if (wait) await Task.Delay(delay, cancel).ConfigureAwait(false);
                        }
                        AssertCurrent(m, frozen, i, true); cancel.ThrowIfCancellationRequested(); report(checked(completed + f.size), "verifying");
                        // The loop exits only once the part length reaches the file size, so any
                        // other length here is treated as a version conflict.
                        if (new FileInfo(part).Length != f.size) throw new DownloadVersionConflictException();
                        string actual = await HashFile(part, cancel).ConfigureAwait(false);
                        AssertCurrent(m, frozen, i, true); cancel.ThrowIfCancellationRequested();
                        // On a mismatch the part stays in the cache; on the next run the check
                        // pass sees a full-length part with a bad hash and truncates it.
                        if (!string.Equals(actual, f.sha256, StringComparison.OrdinalIgnoreCase)) throw new DownloadEngineException("hash_mismatch");
                        NoReparse(destination); NoReparse(part); EnsureDirectory(Path.GetDirectoryName(destination));
                        // The backup name for File.Replace gets a random suffix when a file with
                        // that name already exists in the cache.
                        string previous = SafePath(cache, Key(frozen.version, f) + ".previous");
                        if (File.Exists(previous)) previous += "." + Guid.NewGuid().ToString("N");
                        // An existing destination is swapped in one File.Replace call that keeps
                        // the old copy as the backup; otherwise the part is simply moved.
                        try { if (File.Exists(destination)) File.Replace(part, destination, previous, false); else File.Move(part, destination); }
                        catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { throw new DownloadEngineException("activation_failed"); }
                        // completed advances only after the file is in place, so "installed"
                        // reflects activated bytes.
                        completed = checked(completed + f.size); done++; report(completed, "installed");
                    }
                    AssertSame(m, frozen); report(completed, "complete");
                }
                catch (OperationCanceledException) { report(visible, "paused"); throw; }
                catch (IOException) { throw new DownloadEngineException("disk_io_failed"); }
                catch (UnauthorizedAccessException) { throw new DownloadEngineException("disk_io_failed"); }
            }
        }
        /// <summary>
        /// Disposing the response aborts a blocked body read. Exceptions are swallowed because this
        /// runs inside a token callback.
        /// </summary>
        private static void AbortBody(HttpResponseMessage response) { try { response.Dispose(); } catch (Exception) { } }
        /// <summary>
        /// User cancellation takes precedence: if both tokens fired, OperationCanceledException is
        /// thrown instead of body_timeout.
        /// </summary>
        private static void BodyStopped(CancellationToken user, CancellationToken body)
        {
            if (user.IsCancellationRequested) throw new OperationCanceledException(user);
            if (body.IsCancellationRequested) throw new DownloadEngineException("body_timeout");
        }
        /// <summary>
        /// The exception is returned so callers can write throw BodyFailure(...), but BodyStopped
        /// may first throw a more specific one.
        /// </summary>
        private static DownloadEngineException BodyFailure(CancellationToken user, CancellationToken body)
        { BodyStopped(user, body); return new DownloadEngineException("network_interrupted"); }
        /// <summary>
        /// The part is opened with async IO and exclusive sharing and is created if missing; open
        /// failures map to disk_write_failed.
        /// </summary>
        private static FileStream OpenPart(string path)
        { try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, BufferSize, true); } catch(IOException) { throw new DownloadEngineException("disk_write_failed"); } catch(UnauthorizedAccessException) { throw new DownloadEngineException("disk_write_failed"); } }
        private static void Report(IProgress<DownloadProgress> reporter, long done, long total, int files, int count, string name, string phase, long received = 0)
        { if (reporter != null) reporter.Report(new DownloadProgress { completedBytes = done, totalBytes = total, receivedBytes = received, completedFiles = files, totalFiles = count, currentFile = name, phase = phase }); }
        /// <summary>
        /// Requires schema 1 and a non-blank version of at most 200 characters without control
        /// characters. Files must number 1 to 65536 with valid relative names, non-negative sizes,
        /// unique names ignoring case, unique ids compared ordinally, and 64-hex-digit hashes. Each
        /// entry is copied.
        /// </summary>
        internal static ReleaseManifest Freeze(ReleaseManifest m)
        {
            if (m == null || m.schema != 1 || string.IsNullOrWhiteSpace(m.version) || m.version.Length > 200 || m.version.Any(char.IsControl) || m.files == null || m.files.Length == 0 || m.files.Length > MaximumFiles || (m.directories != null && m.directories.Length > MaximumDirectories)) throw new DownloadEngineException("invalid_manifest");
            if (!string.IsNullOrEmpty(m.launcher) && (!Relative(m.launcher) || !m.launcher.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))) throw new DownloadEngineException("invalid_manifest");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var files = new ReleaseFile[m.files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                var f = m.files[i];
                if (f == null || !Relative(f.name) || f.size < 0 || string.IsNullOrWhiteSpace(f.file_id) || f.file_id.Length > 512 || f.file_id.Any(char.IsControl) || f.sha256 == null || !Regex.IsMatch(f.sha256, @"\A[0-9a-fA-F]{64}\z") || !names.Add(f.name) || !identities.Add(f.file_id)) throw new DownloadEngineException("invalid_manifest");
                files[i] = Clone(f);
            }
            // The directory array is cloned, so later changes to the caller's array cannot reach
            // the frozen copy.
            var directories = m.directories == null ? new string[0] : (string[])m.directories.Clone();
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in directories)
            {
                // A directory may not be listed twice or share a path with a file.
                if (!Relative(p) || !dirs.Add(p) || names.Contains(p)) throw new DownloadEngineException("invalid_manifest");
            }
            // No path may lie beneath a file: with files "a" and "a/b", "a" is both a file and a
            // parent of "a/b", so the manifest is rejected.
            foreach (var p in names.Concat(dirs))
                foreach (var parent in Parents(p)) if (names.Contains(parent)) throw new DownloadEngineException("invalid_manifest");
            return new ReleaseManifest { schema = m.schema, version = m.version, launcher = m.launcher, files = files, directories = directories };
        }
        private static ReleaseFile Clone(ReleaseFile f) { return new ReleaseFile { name = f.name, file_id = f.file_id, sha256 = f.sha256, size = f.size }; }
        /// <summary>
        /// Header fields and lengths are always compared; directory entries are compared one by one
        /// only when checkDirectories is true.
        /// </summary>
        private static void AssertHeader(ReleaseManifest m, ReleaseManifest snapshot, bool checkDirectories)
        {
            if (m.schema != snapshot.schema || m.version != snapshot.version || m.launcher != snapshot.launcher || m.files == null || m.files.Length != snapshot.files.Length) throw new DownloadVersionConflictException();
            string[] directories = m.directories;
            if ((directories == null ? 0 : directories.Length) != snapshot.directories.Length) throw new DownloadVersionConflictException();
            if (checkDirectories) for (int i = 0; i < snapshot.directories.Length; i++) if (directories[i] != snapshot.directories[i]) throw new DownloadVersionConflictException();
        }
        private static void AssertFile(ReleaseManifest m, ReleaseManifest snapshot, int index)
        {
            ReleaseFile input = m.files[index], original = snapshot.files[index];
            // The hash is compared ignoring case; name, id and size must match exactly.
            if (input == null || input.name != original.name || input.file_id != original.file_id || input.size != original.size || !string.Equals(input.sha256, original.sha256, StringComparison.OrdinalIgnoreCase)) throw new DownloadVersionConflictException();
        }
        private static void AssertCurrent(ReleaseManifest m, ReleaseManifest snapshot, int index, bool checkDirectories) { AssertHeader(m, snapshot, checkDirectories); AssertFile(m, snapshot, index); }
        /// <summary>
        /// Compares the header, every directory and every file, and runs at phase boundaries.
        /// </summary>
        private static void AssertSame(ReleaseManifest m, ReleaseManifest snapshot) { AssertHeader(m, snapshot, true); for (int i = 0; i < snapshot.files.Length; i++) AssertFile(m, snapshot, i); }
        internal static bool Relative(string path)
        {
            // Manifest paths use '/', never start with it and contain no backslash. Up to 32
            // segments are allowed, and none may start with ".zalroren", which is kept for the cache
            // and the lock.
            if (string.IsNullOrEmpty(path) || path.Length > 240 || path[0] == '/' || path.IndexOf('\\') >= 0 || !WellFormedUtf16(path)) return false;
            // Split keeps empty segments, so "a//b" or a trailing "/" yields an empty segment that
            // Leaf rejects.
            string[] parts = path.Split('/'); if (parts.Length > 32) return false;
            foreach (string p in parts) if (!Leaf(p) || p.StartsWith(".zalroren", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
        /// <summary>
        /// Rejects unpaired surrogates, e.g. a high surrogate at the end or a lone low surrogate.
        /// </summary>
        private static bool WellFormedUtf16(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                if (char.IsHighSurrogate(value[index]))
                {
                    if (index + 1 == value.Length || !char.IsLowSurrogate(value[index + 1])) return false;
                    index++;
                }
                else if (char.IsLowSurrogate(value[index])) return false;
            }
            return true;
        }
        private static bool Leaf(string name)
        {
            // Rejects "." and "..", names with a trailing dot or space, invalid file-name
            // characters, control characters, and any name that Path.GetFileName would change.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 160 || name == "." || name == ".." || name != Path.GetFileName(name) || name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Any(char.IsControl)) return false;
            // The device check uses the text before the first dot with trailing spaces trimmed, so
            // "nul.txt" and "COM1 .log" are both rejected.
            string first = name.Split('.')[0].TrimEnd(' ');
            return !Regex.IsMatch(first, @"\A(CON|PRN|AUX|NUL|COM[1-9\u00b9\u00b2\u00b3]|LPT[1-9\u00b9\u00b2\u00b3])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        /// <summary>
        /// Maps a '/'-separated relative path under root, then normalizes it. The result must stay
        /// inside root and be at most 259 characters.
        /// </summary>
        private static string SafePath(string root, string relative)
        {
            string output; try { output = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); }
            catch (PathTooLongException) { throw new DownloadEngineException("install_path_too_long"); }
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The prefix check applies to every caller, including cache paths built from Key, and
            // rejects anything that normalizes outside root.
            if (!output.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new DownloadEngineException("unsafe_path");
            if (output.Length > 259) throw new DownloadEngineException("install_path_too_long"); return output;
        }
        /// <summary>
        /// Directories are limited to 247 characters, and an existing file at the path is a
        /// conflict.
        /// </summary>
        private static void EnsureDirectory(string path)
        { NoReparse(path); if (path.Length > 247) throw new DownloadEngineException("install_path_too_long"); if (File.Exists(path)) throw new DownloadEngineException("path_conflict"); Directory.CreateDirectory(path); NoReparse(path); }
        /// <summary>
        /// The required set holds every listed directory plus the ancestors of every directory and
        /// file. A file path that exists as a directory, or a required directory that exists as a
        /// file, is a conflict. Creation runs shallowest first by slash count.
        /// </summary>
        private static void PrepareDirectories(string root, ReleaseManifest m)
        {
            var required = new HashSet<string>(m.directories, StringComparer.OrdinalIgnoreCase);
            foreach (string d in m.directories) foreach (string p in Parents(d)) required.Add(p);
            foreach (var f in m.files) { string p = SafePath(root,f.name); NoReparse(p); if (Directory.Exists(p)) throw new DownloadEngineException("path_conflict"); foreach (string parent in Parents(f.name)) required.Add(parent); }
            foreach (string p in required) { string full = SafePath(root,p); NoReparse(full); if (File.Exists(full)) throw new DownloadEngineException("path_conflict"); }
            foreach (string p in required.OrderBy(p=>p.Count(c=>c=='/')).ThenBy(p=>p,StringComparer.OrdinalIgnoreCase)) EnsureDirectory(SafePath(root,p));
        }
        /// <summary>
        /// Walks from the path up to the volume root and rejects any existing component that has
        /// the reparse-point attribute; components that do not exist are skipped.
        /// </summary>
        private static void NoReparse(string path)
        {
            // Trailing separators are trimmed except on the root itself, so "C:\" stays intact.
            string current = Path.GetFullPath(path), pathRoot = Path.GetPathRoot(current); current = current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); if (current.Length < pathRoot.Length) current = pathRoot;
            while (!string.IsNullOrEmpty(current)) { if (File.Exists(current) || Directory.Exists(current)) if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new DownloadEngineException("unsafe_path"); var parent = Directory.GetParent(current); current = parent == null ? null : parent.FullName; }
        }
        /// <summary>
        /// Hashes version, file id, lowercased file hash and name joined by newlines into 64
        /// lowercase hex characters; a change in any of them gives a new part name.
        /// </summary>
        private static string Key(string version, ReleaseFile f)
        { using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(version + "\n" + f.file_id + "\n" + f.sha256.ToLowerInvariant() + "\n" + f.name))).Replace("-", "").ToLowerInvariant(); }
        internal static string PartPath(string cache, string version, ReleaseFile f) { return SafePath(cache, Key(version, f) + ".part"); }
        /// <summary>
        /// Compares free space on root's volume with the bytes needed; query failures become
        /// disk_space_check_failed.
        /// </summary>
        private static void CheckSpace(string root, long needed)
        { try { if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < needed) throw new DownloadEngineException("disk_space_insufficient"); } catch (IOException) { throw new DownloadEngineException("disk_space_check_failed"); } catch (UnauthorizedAccessException) { throw new DownloadEngineException("disk_space_check_failed"); } }
        /// <summary>
        /// Returns lowercase hex; callers compare it with manifest hashes ignoring case.
        /// </summary>
        private static async Task<string> HashFile(string path, CancellationToken cancel)
        {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[BufferSize];
                while (true)
                {
                    int n = await input.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false);
                    if (n == 0) break;
                    // Cancellation is also checked after each read, before the block is hashed.
                    cancel.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, n, buffer, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
        private static Uri ValidateTicket(DownloadTicket ticket, ReleaseFile f)
        {
            // The ticket must name the same file id and size as the frozen entry.
            if (ticket == null || ticket.file_id != f.file_id || ticket.file_size != f.size) throw new DownloadEngineException("ticket_mismatch");
            // The cookie may be empty but not null, is at most 8192 characters, and contains no
            // control characters.
            if (ticket.cookie == null || ticket.cookie.Length > 8192 || ticket.cookie.Any(char.IsControl)) throw new DownloadEngineException("invalid_file_cookie");
            return ValidateUrl(ticket.url);
        }
        private static Uri ValidateUrl(string text)
        {
            // Accepts only absolute HTTPS URLs on port 443 with no user info and no raw CR or LF.
            Uri u; if (string.IsNullOrEmpty(text) || text.IndexOfAny(new [] { '\r', '\n' }) >= 0 || !Uri.TryCreate(text, UriKind.Absolute, out u) || u.Scheme != "https" || u.Port != 443 || !string.IsNullOrEmpty(u.UserInfo)) throw new DownloadEngineException("unsafe_download_url");
            // CR and LF are also rejected after percent-decoding, so "%0D%0A" fails.
            string unescaped = Uri.UnescapeDataString(text);
            if (unescaped.IndexOfAny(new [] { '\r', '\n' }) >= 0) throw new DownloadEngineException("unsafe_download_url");
            // The host must equal, or be a subdomain of, one of two fixed domains.
            string h = u.DnsSafeHost; if (h != "weiyun.com" && !h.EndsWith(".weiyun.com", StringComparison.OrdinalIgnoreCase) && h != "qq.com" && !h.EndsWith(".qq.com", StringComparison.OrdinalIgnoreCase)) throw new DownloadEngineException("unsafe_download_url");
            return u;
        }
        /// <summary>
        /// Sends a ranged GET and follows redirect statuses, resolving a relative Location against
        /// the current URL and validating each target. Headers are read before returning, and the
        /// caller disposes the response.
        /// </summary>
        private async Task<HttpResponseMessage> Get(Uri url, string cookie, long start, CancellationToken cancel)
        {
            for (int redirects = 0; redirects <= MaximumRedirects; redirects++)
            {
                HttpResponseMessage response;
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // The range is sent even when start is 0, so a 206 answer can carry the whole
                    // file.
                    request.Headers.Range = new RangeHeaderValue(start, null);
                    if (cookie.Length > 0) request.Headers.TryAddWithoutValidation("Cookie", cookie);
                    request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                    try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false); }
                    catch (OperationCanceledException) { if (cancel.IsCancellationRequested) throw; throw new DownloadEngineException("network_interrupted"); }
                    catch (HttpRequestException) { throw new DownloadEngineException("network_interrupted"); }
                }
                int status = (int)response.StatusCode;
                if (status != 301 && status != 302 && status != 303 && status != 307 && status != 308) return response;
                Uri location = response.Headers.Location; response.Dispose();
                if (location == null || redirects == MaximumRedirects) throw new DownloadEngineException("redirect_invalid");
                url = ValidateUrl(location.IsAbsoluteUri ? location.AbsoluteUri : new Uri(url, location).AbsoluteUri);
            }
            throw new DownloadEngineException("redirect_invalid");
        }
        /// <summary>
        /// A wrong unit, missing length or different total size is a version conflict; bad offsets
        /// are range_invalid. With start 40 and total 100, "bytes 0-99/100" is range_invalid and
        /// "bytes 40-99/120" is a conflict.
        /// </summary>
        internal static void ValidateContentRange(ContentRangeHeaderValue range, long start, long total)
        {
            if (range == null || range.Unit != "bytes" || !range.HasRange || !range.HasLength || range.Length.Value != total) throw new DownloadVersionConflictException();
            if (range.From.Value != start || range.To.Value < start || range.To.Value >= total) throw new DownloadEngineException("range_invalid");
        }
        private static bool IsNotIdentity(string encoding){return !string.Equals(encoding,"identity",StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Yields ancestors nearest first: "a/b/c" gives "a/b", then "a".
        /// </summary>
        private static IEnumerable<string> Parents(string path)
        {
            for (int slash = path.LastIndexOf('/'); slash >= 0; slash = path.LastIndexOf('/'))
            {
                path = path.Substring(0, slash);
                yield return path;
            }
        }
    }
}
