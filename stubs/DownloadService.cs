// Stand-in for the download service (Distribution.Endpoint: /manifest, /resolve, /resolve-batch)
// and its file host, which can't be had here. It signs the release it is given with a key of its
// own, issues tickets with fresh cookies on a weiyun.com host, and serves the files' bytes from
// the Range start to a request that carries a live cookie.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Zalroren.Downloader
{
    public sealed class DownloadService : HttpMessageHandler
    {
        private readonly RSA key = RSA.Create();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly ReleaseManifest manifest;
        private readonly IDictionary<string, byte[]> contents;
        private readonly Dictionary<string, string> cookies = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Every request as "METHOD path?query", with the Range start after a file request.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// This many file requests from now on answer 503.
        /// </summary>
        public int Unavailable { get; set; }
        public DownloadService(ReleaseManifest manifest, IDictionary<string, byte[]> contents)
        {
            this.manifest = manifest; this.contents = contents;
        }
        public string PublicKeyXml { get { return key.ToXmlString(false); } }
        /// <summary>
        /// Every cookie issued so far stops working.
        /// </summary>
        public void Expire() { lock (cookies) cookies.Clear(); }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            string path = request.RequestUri.AbsolutePath, line = request.Method + " " + request.RequestUri.PathAndQuery;
            if (request.Method == HttpMethod.Get && path.StartsWith("/files/", StringComparison.Ordinal))
            {
                long start = request.Headers.Range == null ? 0 : request.Headers.Range.Ranges.First().From.GetValueOrDefault();
                lock (Requests) Requests.Add(line + " " + start);
                return Task.FromResult(Serve(Uri.UnescapeDataString(path.Substring(7)), request, start));
            }
            lock (Requests) Requests.Add(line);
            if (request.Method == HttpMethod.Get && path == "/manifest")
            {
                string text = serializer.Serialize(manifest);
                string signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                return Task.FromResult(Json(serializer.Serialize(new { manifest = text, signature = signature })));
            }
            if (request.Method == HttpMethod.Post && (path == "/resolve" || path == "/resolve-batch"))
            {
                var body = (Dictionary<string, object>)serializer.DeserializeObject(request.Content.ReadAsStringAsync().Result);
                if ((string)body["version"] != manifest.version) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Conflict));
                if (path == "/resolve") return Task.FromResult(Json(serializer.Serialize(Ticket((string)body["file_id"]))));
                var files = ((object[])body["files"]).Cast<Dictionary<string, object>>().Select(f => Ticket((string)f["file_id"])).ToArray();
                return Task.FromResult(Json(serializer.Serialize(new { files = files })));
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
        private DownloadTicket Ticket(string fileId)
        {
            string cookie = "ticket=" + Guid.NewGuid().ToString("N");
            lock (cookies) cookies[cookie] = fileId;
            return new DownloadTicket { file_id = fileId, file_size = contents[fileId].Length, url = "https://dl.weiyun.com/files/" + Uri.EscapeDataString(fileId), cookie = cookie };
        }
        private HttpResponseMessage Serve(string fileId, HttpRequestMessage request, long start)
        {
            if (Unavailable > 0) { Unavailable--; return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable); }
            IEnumerable<string> sent; string owner = null;
            string cookie = request.Headers.TryGetValues("Cookie", out sent) ? sent.First() : "";
            lock (cookies) cookies.TryGetValue(cookie, out owner);
            if (owner != fileId) return new HttpResponseMessage(HttpStatusCode.Forbidden);
            byte[] bytes = contents[fileId];
            if (request.Headers.Range == null) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
            if (start >= bytes.Length) return new HttpResponseMessage((HttpStatusCode)416);
            var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(bytes, (int)start, bytes.Length - (int)start) };
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, bytes.Length - 1, bytes.Length);
            return response;
        }
        private static HttpResponseMessage Json(string text)
        {
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
        }
    }
}
