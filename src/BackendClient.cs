/*
 * Sends HTTPS requests to one configured download service and returns response bodies as text or
 * as typed download tickets. Every public call builds a request factory and passes it to
 * ReadAsync, which handles the overall time limit, retries, the size cap and cancellation. When
 * AutomaticReconnect is set, network errors, 408 and 5xx replies are retried with growing delays,
 * while 429 replies are always retried after waiting. Ticket replies are parsed with
 * JavaScriptSerializer, and batch replies are checked against the requested files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Linq;

namespace Zalroren.Downloader {
  public sealed class BackendClient : IDisposable {
    public bool AutomaticReconnect {get;set;}
    readonly HttpClient client;readonly Uri endpoint;
    public BackendClient(string apiEndpoint): this(apiEndpoint,null){}
    internal BackendClient(string apiEndpoint,HttpMessageHandler testHandler){
      // Accepts only an absolute https address on port 443 with no user info, query or fragment,
      // so relative paths below resolve against a plain origin.
      Uri uri;if(!Uri.TryCreate(apiEndpoint,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.Port!=443||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment))throw new InvalidOperationException("下载服务配置无效。");
      endpoint=uri;
      // Redirects and cookies are turned off, and the client timeout is infinite because ReadAsync
      // enforces its own 35 second limit through a token.
      client=new HttpClient(testHandler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false});
      client.Timeout=Timeout.InfiniteTimeSpan;
    }
    /// <summary>
    /// Runs from a cancellation callback, so any failure while disposing is ignored.
    /// </summary>
    private static void AbortResponse(HttpResponseMessage response){try{response.Dispose();}catch(Exception){}}
    /// <summary>
    /// Takes a factory instead of a request because an HttpRequestMessage can be sent only once, so
    /// each attempt needs a new one.
    /// </summary>
    private async Task<string> ReadAsync(Func<HttpRequestMessage> createRequest,CancellationToken cancel){
      using(var total=CancellationTokenSource.CreateLinkedTokenSource(cancel)){
        // The 35 seconds cover every attempt and every retry delay together.
        total.CancelAfter(TimeSpan.FromSeconds(35));
        for(int attempt=0;attempt<3;attempt++){
          TimeSpan delay=TimeSpan.Zero;
          try{
            using(var request=createRequest()){
              HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,total.Token).ConfigureAwait(false);
              using(response)
              using(total.Token.Register(()=>AbortResponse(response))){
                try{
                  total.Token.ThrowIfCancellationRequested();
                  if(response.StatusCode==HttpStatusCode.Conflict)throw new DownloadVersionConflictException();
                  if(response.StatusCode==(HttpStatusCode)429){
                    if(attempt==2)throw new InvalidOperationException("下载服务请求繁忙，请稍后重试。");
                    delay=TimeSpan.FromSeconds(10);RetryConditionHeaderValue retry=response.Headers.RetryAfter;
                    // A Delta value is used as given, and a Date value is turned into the time
                    // left. The result is clamped to 0–30 s, so a Retry-After of 120 becomes 30
                    // and a date already passed becomes 0.
                    if(retry!=null){if(retry.Delta.HasValue)delay=retry.Delta.Value;else if(retry.Date.HasValue)delay=retry.Date.Value-DateTimeOffset.UtcNow;}
                    delay=TimeSpan.FromSeconds(Math.Max(0,Math.Min(30,delay.TotalSeconds)));
                  }else{
                    // Turns 408 and 5xx into a retry only when AutomaticReconnect is set, and
                    // otherwise they fall through as a plain failure.
                    if(AutomaticReconnect&&(response.StatusCode==HttpStatusCode.RequestTimeout||(int)response.StatusCode>=500))throw new DownloadEngineException("service_transient");
                    if(!response.IsSuccessStatusCode)throw new InvalidOperationException("下载服务暂时不可用，请稍后重试。");
                    using(var source=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using(var stream=new MemoryStream()){var buffer=new byte[8192];int read;while((read=await source.ReadAsync(buffer,0,buffer.Length,total.Token).ConfigureAwait(false))>0){total.Token.ThrowIfCancellationRequested();if(stream.Length+read>33554432)throw new InvalidOperationException("下载服务返回的数据无效。");stream.Write(buffer,0,read);}
                    // Strict UTF-8 decoding throws on invalid bytes instead of replacing them.
                    total.Token.ThrowIfCancellationRequested();return new UTF8Encoding(false,true).GetString(stream.ToArray());
                    }
                  }
                }catch(Exception){if(total.IsCancellationRequested)throw new OperationCanceledException(total.Token);throw;}
              }
            }
          }catch(HttpRequestException){if(!AutomaticReconnect||attempt==2||total.IsCancellationRequested)throw;delay=TimeSpan.FromSeconds(1<<attempt);}catch(IOException){if(!AutomaticReconnect||attempt==2||total.IsCancellationRequested)throw;delay=TimeSpan.FromSeconds(1<<attempt);}catch(DownloadEngineException exception){if(!AutomaticReconnect||exception.Code!="service_transient"||attempt==2||total.IsCancellationRequested)throw;delay=TimeSpan.FromSeconds(1<<attempt);}
          await Task.Delay(delay,total.Token).ConfigureAwait(false);
        }
        throw new InvalidOperationException("下载服务请求繁忙，请稍后重试。");
      }
    }
    public Task<string> GetManifestAsync(CancellationToken cancel){return ReadAsync(()=>new HttpRequestMessage(HttpMethod.Get,new Uri(endpoint,"/manifest")),cancel);}
    /// <summary>
    /// The refresh flag adds refresh=1 to the query. Any parse failure is reported as an invalid
    /// address format.
    /// </summary>
    public async Task<DownloadTicket> ResolveAsync(ReleaseManifest manifest,ReleaseFile file,CancellationToken cancel,bool refresh=false){var serializer=new JavaScriptSerializer{MaxJsonLength=2097152,RecursionLimit=12};var body=serializer.Serialize(new {version=manifest.version,name=file.name,file_id=file.file_id,sha256=file.sha256});var text=await ReadAsync(()=>new HttpRequestMessage(HttpMethod.Post,new Uri(endpoint,refresh?"/resolve?refresh=1":"/resolve")){Content=new StringContent(body,Encoding.UTF8,"application/json")},cancel).ConfigureAwait(false);try{return serializer.Deserialize<DownloadTicket>(text);}catch(Exception){throw new InvalidOperationException("下载地址格式无效。");}}
    private sealed class BatchReply{public DownloadTicket[] files {get;set;}}
    public async Task<DownloadTicket[]> ResolveBatchAsync(ReleaseManifest manifest,ReleaseFile[] files,CancellationToken cancel,bool refresh=false){
      // A batch must hold 1 to 20 files.
      if(files==null||files.Length<1||files.Length>20)throw new ArgumentException("Invalid batch size.");
      var serializer=new JavaScriptSerializer{MaxJsonLength=2097152,RecursionLimit=12};
      var body=serializer.Serialize(new{version=manifest.version,files=files.Select(f=>new{name=f.name,file_id=f.file_id,sha256=f.sha256}).ToArray()});
      var text=await ReadAsync(()=>new HttpRequestMessage(HttpMethod.Post,new Uri(endpoint,refresh?"/resolve-batch?refresh=1":"/resolve-batch")){Content=new StringContent(body,Encoding.UTF8,"application/json")},cancel).ConfigureAwait(false);
      BatchReply reply;try{reply=serializer.Deserialize<BatchReply>(text);}catch(Exception){throw new InvalidDataException("Invalid batch download reply.");}
      if(reply==null||reply.files==null||reply.files.Length!=files.Length)throw new InvalidDataException("Incomplete batch download reply.");
      // Replies must match the request by position: same file_id and a file_size equal to the
      // requested size.
      for(int i=0;i<files.Length;i++)if(reply.files[i]==null||reply.files[i].file_id!=files[i].file_id||reply.files[i].file_size!=files[i].size)throw new InvalidDataException("Batch file identity mismatch.");
      return reply.files;
    }
    public void Dispose(){client.Dispose();}
  }
}
