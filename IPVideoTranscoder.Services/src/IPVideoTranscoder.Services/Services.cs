/*
 * Stores application settings as JSON, forcing a default theme and a minimum theme revision
 * whenever the file is loaded or saved. It also sorts source failures into DNS, TLS or HTTP kinds,
 * either from exception chains or from ffmpeg output lines, and allows only one start batch to run
 * at a time. SettingsService routes LoadAsync and SaveAsync through one semaphore, so Current is
 * replaced only after the file has been read or written.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Utilities;
using Microsoft.Win32;
namespace IPVideoTranscoder.Services;
public sealed class SettingsService:ISettingsService
{
 static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web){WriteIndented=true};
 /// <summary>
 /// Any stored revision below this resets the theme. For example, a file at revision 20 is
 /// rewritten with Theme "Light" and revision 21.
 /// </summary>
 const int RequiredThemeRevision=21;
 readonly string _path; readonly SemaphoreSlim _gate=new(1,1);
 public AppSettings Current{get;private set;}=new();
 public SettingsService(string dataDirectory){Directory.CreateDirectory(dataDirectory);_path=Path.Combine(dataDirectory,"settings.json");}
 public async Task LoadAsync(CancellationToken cancellationToken=default){await _gate.WaitAsync(cancellationToken);try
 {
  // With no file, the defaults are written out first, so the next load reads them back from disk.
  if(!File.Exists(_path)){var defaults=new AppSettings{Theme="Light",ThemeRevision=RequiredThemeRevision};await PersistAsync(defaults,cancellationToken);Current=defaults;return;}
  AppSettings loaded; using(var stream=File.OpenRead(_path)) loaded=await JsonSerializer.DeserializeAsync<AppSettings>(stream,Options,cancellationToken)??new();
  if(loaded.ThemeRevision<RequiredThemeRevision||string.IsNullOrWhiteSpace(loaded.Theme)){loaded.Theme="Light";loaded.ThemeRevision=RequiredThemeRevision;await PersistAsync(loaded,cancellationToken);}
  Current=loaded;
 }finally{_gate.Release();}
 }
 /// <summary>
 /// A blank theme becomes "Light". Math.Max keeps a higher revision, so 25 stays 25 while 3 becomes
 /// 21.
 /// </summary>
 public async Task SaveAsync(AppSettings settings,CancellationToken cancellationToken=default){await _gate.WaitAsync(cancellationToken);try{if(string.IsNullOrWhiteSpace(settings.Theme))settings.Theme="Light";settings.ThemeRevision=Math.Max(settings.ThemeRevision,RequiredThemeRevision);await PersistAsync(settings,cancellationToken);Current=settings;}finally{_gate.Release();}}
 /// <summary>
 /// Writing to a temp file first means a failed write leaves the existing settings intact, and the
 /// old file is copied to .bak before the replace. After a successful Move the temp file is gone,
 /// so the finally block only removes leftovers from a failed write or move.
 /// </summary>
 async Task PersistAsync(AppSettings settings,CancellationToken cancellationToken){var temp=_path+".tmp"; try{await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(settings,Options),cancellationToken); if(File.Exists(_path))File.Copy(_path,_path+".bak",true); File.Move(temp,_path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
}

public enum SourceInputFailureKind{None,Dns,Tls,Http,Timeline}
internal sealed class SourceInputException:IOException
{
 public SourceInputException(SourceInputFailureKind kind,string message):base(message)=>Kind=kind;
 public SourceInputFailureKind Kind{get;}
 public static SourceInputException? FromException(Exception exception)
 {
  // Walks the inner-exception chain, and the first match wins. An already wrapped
  // SourceInputException comes back as is, and null means no known cause was found.
  for(Exception? current=exception;current is not null;current=current.InnerException)
  {
   if(current is SourceInputException typed) return typed;
   if(current is AuthenticationException || current is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError }) return Tls();
   if(current is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }) return new(SourceInputFailureKind.Dns,"Source host name could not be resolved.");
   if(current is HttpRequestException { StatusCode: HttpStatusCode.NotFound }) return new(SourceInputFailureKind.Http,"Source returned HTTP 404 Not Found.");
   if(current is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized }) return new(SourceInputFailureKind.Http,"Source returned HTTP 401 Unauthorized.");
   if(current is HttpRequestException { StatusCode: HttpStatusCode.Forbidden }) return new(SourceInputFailureKind.Http,"Source returned HTTP 403 Forbidden.");
  }
  return null;
 }
 /// <summary>
 /// Matches any of these certificate phrases ignoring case and maps them to a TLS failure. Every
 /// other line yields null.
 /// </summary>
 public static SourceInputException? FromFfmpegLine(string line)
  => line.Contains("Peer certificate failed verification",StringComparison.OrdinalIgnoreCase)||line.Contains("certificate verify failed",StringComparison.OrdinalIgnoreCase)||line.Contains("certificate has expired",StringComparison.OrdinalIgnoreCase)||line.Contains("certificate is not yet valid",StringComparison.OrdinalIgnoreCase)||line.Contains("certificate verification failed",StringComparison.OrdinalIgnoreCase)?Tls():null;
 static SourceInputException Tls()=>new(SourceInputFailureKind.Tls,"Source TLS certificate validation/handshake failed. Check source certificate chain/hostname, Windows clock and trust. Certificate verification remains enabled.");
}
public sealed class StartBatchCoordinator
{
 readonly object _gate=new(); CancellationTokenSource? _active;
 public bool IsRunning{get{lock(_gate)return _active is not null;}}
 public void Cancel(){lock(_gate)_active?.Cancel();}
 public async Task<bool> RunAsync(Func<CancellationToken,Task> operation)
 {
  CancellationTokenSource batch;
  // A call made while a batch is active returns false without running the operation.
  lock(_gate){if(_active is not null)return false;batch=_active=new CancellationTokenSource();}
  // Only cancellation of this batch's own token is swallowed, so other cancellations still
  // propagate. Clearing and disposing under the same lock that Cancel takes keeps Cancel away from
  // a disposed source and lets the next batch start.
  try{await operation(batch.Token);}
  catch(OperationCanceledException) when(batch.IsCancellationRequested){}
  finally{lock(_gate){_active=null;batch.Dispose();}}
  return true;
 }
}
