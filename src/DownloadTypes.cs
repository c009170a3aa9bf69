/*
 * Defines the manifest, file, ticket and progress shapes the engine reads and reports. It also
 * holds a sliding-window download speed meter and the coded exceptions the engine throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalroren.Downloader
{
    public sealed class ReleaseFile
    {
        public string name { get; set; }
        public string file_id { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }
    public sealed class ReleasePackage
    {
        public ReleaseFile file { get; set; }
        public string root { get; set; }
    }
    public sealed class ReleaseManifest
    {
        public int schema { get; set; }
        public string version { get; set; }
        public string launcher { get; set; }
        public ReleaseFile[] files { get; set; }
        public string[] directories { get; set; }
        public ReleasePackage package { get; set; }
    }
    public sealed class DownloadTicket
    {
        public string file_id { get; set; }
        public string url { get; set; }
        public string cookie { get; set; }
        public long file_size { get; set; }
    }
    public sealed class DownloadProgress
    {
        public long completedBytes { get; set; }
        public long receivedBytes { get; set; }
        public long totalBytes { get; set; }
        public int completedFiles { get; set; }
        public int totalFiles { get; set; }
        public string currentFile { get; set; }
        public string phase { get; set; }
    }
    /// <summary>
    /// Keeps timed samples of a cumulative byte count, but only while the phase is "downloading";
    /// any other phase, or a drop in bytes, resets it.
    /// </summary>
    internal sealed class DownloadRate
    {
        private struct Sample
        {
            public double Time;
            public long Bytes;
        }
        private readonly Queue<Sample> samples = new Queue<Sample>();
        private bool active;
        public void Reset()
        {
            samples.Clear();
            active = false;
        }
        public void Observe(string phase, long bytes, double now)
        {
            if (phase != "downloading")
            {
                Reset();
                return;
            }
            if (samples.Count > 0 && bytes < samples.Last().Bytes)
            {
                Reset();
            }
            active = true;
            // A repeated byte count is not queued, so the first time a count was reached is kept.
            if (samples.Count == 0 || bytes != samples.Last().Bytes)
            {
                samples.Enqueue(new Sample { Time = now, Bytes = bytes });
            }
            Trim(now);
        }
        private void Trim(double now)
        {
            // At least two samples always remain. The oldest is dropped while the next one is
            // older than five seconds, so the window starts just before now minus five.
            while (samples.Count > 2 && samples.ElementAt(1).Time < now - 5d)
            {
                samples.Dequeue();
            }
        }
        public double BytesPerSecond(double now)
        {
            if (!active || samples.Count < 2)
            {
                return 0;
            }
            Trim(now);
            var latest = samples.Last();
            var oldest = samples.Peek();
            // Returns 0 when no new bytes arrived for two seconds; samples (0, 0) and (4, 4000) at
            // now 5 give 4000 / 5 = 800.
            if (now - latest.Time >= 2 || now <= oldest.Time)
            {
                return 0;
            }
            return Math.Max(0, (latest.Bytes - oldest.Bytes) / (now - oldest.Time));
        }
    }
    public class DownloadEngineException : Exception
    {
        public string Code { get; private set; }
        /// <summary>
        /// Code holds the bare code, and the message adds a fixed prefix.
        /// </summary>
        public DownloadEngineException(string code) : base("Download failed: " + code) { Code = code; }
    }
    /// <summary>
    /// Raised when the manifest changes mid-run or the server's size disagrees; it derives from
    /// DownloadEngineException, so catches on the base type see it too.
    /// </summary>
    public sealed class DownloadVersionConflictException : DownloadEngineException
    {
        public DownloadVersionConflictException() : base("version_conflict")
        {
        }
    }
}
