/*
 * Runs a mutual-TLS TCP server that answers one framed request per connection. Each client's
 * certificate is checked, its request frame is decoded and dispatched to ArchiveLanDataService,
 * and one response frame is written back. RunAsync accepts in a loop and hands clients to tasks
 * capped by a semaphore, while ReceiveOneAsync serves a single client. Both use the lifecycle
 * lock, the active-client set that Stop closes, and the per-connection deadline that closes
 * sockets to break blocked I/O.
 */
using Txt = talrorix.Localization.Strings;
using System; using System.Collections.Generic; using System.IO; using System.Net; using System.Net.Security; using System.Net.Sockets; using System.Security.Authentication; using System.Security.Cryptography.X509Certificates; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Globalization; using talrorix.AdvancedArchive.Domain;
namespace talrorix.AdvancedArchive.Infrastructure {
 public sealed class ArchiveLanDataHostOptions {
  public ArchiveLanDataHostOptions() {
   MaxConcurrentClients=8; IoTimeoutMilliseconds=15000; ConnectionDeadlineMilliseconds=20000; ShutdownTimeoutMilliseconds=10000; Backlog=32;
  }
  public int MaxConcurrentClients{get;set;}
  public int IoTimeoutMilliseconds{get;set;}
  public int ConnectionDeadlineMilliseconds{get;set;}
  public int ShutdownTimeoutMilliseconds{get;set;}
  public int Backlog{get;set;}
  /// <summary>
  /// Each bound is inclusive: MaxConcurrentClients of 0 or 65 throws, and 1 through 64 pass. The
  /// constructor defaults all lie inside these ranges.
  /// </summary>
  internal void Validate() {
   if(MaxConcurrentClients<1||MaxConcurrentClients>64)throw new ArgumentOutOfRangeException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.MaxConcurrentClients"));
   if(IoTimeoutMilliseconds<500||IoTimeoutMilliseconds>300000)throw new ArgumentOutOfRangeException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.IoTimeoutMilliseconds"));
   if(ConnectionDeadlineMilliseconds<1000||ConnectionDeadlineMilliseconds>300000)throw new ArgumentOutOfRangeException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ConnectionDeadlineMilliseconds"));
   if(ShutdownTimeoutMilliseconds<500||ShutdownTimeoutMilliseconds>60000)throw new ArgumentOutOfRangeException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ShutdownTimeoutMilliseconds"));
   if(Backlog<1||Backlog>256)throw new ArgumentOutOfRangeException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Backlog"));
  }
 }
 /// <summary>
 /// Only ChangeMetrics updates these counters, and it does so under the metrics lock.
 /// CompletedConnections rises whenever ActiveConnections is decremented, so a rejected client
 /// counts as both rejected and completed.
 /// </summary>
 public sealed class ArchiveLanDataHostMetrics {
  public long AcceptedConnections{get;internal set;}
  public long CompletedConnections{get;internal set;}
  public long RejectedConnections{get;internal set;}
  public long FaultedConnections{get;internal set;}
  public long TimedOutConnections{get;internal set;}
  public int ActiveConnections{get;internal set;}
 }
 public sealed class ArchiveLanDataTlsHost {
  readonly ArchiveLanDataService _service; readonly IPAddress _address; readonly int _port; readonly X509Certificate2 _serverCertificate; readonly string _trustedClientRoot; readonly ArchiveLanDataHostOptions _options;
  /// <summary>
  /// _listener and _running are guarded by _lifecycleLock, _activeClients by _clientsLock and
  /// _metrics by _metricsLock. No method here holds two of these locks at once.
  /// </summary>
  TcpListener _listener; bool _running; readonly object _metricsLock=new object(), _lifecycleLock=new object(), _clientsLock=new object(); readonly ArchiveLanDataHostMetrics _metrics=new ArchiveLanDataHostMetrics(); readonly HashSet<TcpClient> _activeClients=new HashSet<TcpClient>();
  public ArchiveLanDataTlsHost(ArchiveLanDataService service,IPAddress address,int port,X509Certificate2 serverCertificate,string trustedClientRootThumbprint):this(service,address,port,serverCertificate,trustedClientRootThumbprint,new ArchiveLanDataHostOptions()){}
  /// <summary>
  /// A null address falls back to loopback. Port 0 is accepted, so the system picks the port and
  /// BoundPort reports it after start.
  /// </summary>
  public ArchiveLanDataTlsHost(ArchiveLanDataService service,IPAddress address,int port,X509Certificate2 serverCertificate,string trustedClientRootThumbprint,ArchiveLanDataHostOptions options) {
   if(service==null)throw new ArgumentNullException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ServiceParameter")); if(serverCertificate==null||!serverCertificate.HasPrivateKey)throw new ArgumentException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ServerCertificateRequired"));
   if(port<0||port>65535)throw new ArgumentOutOfRangeException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.PortParameter")); if(options==null)throw new ArgumentNullException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.OptionsParameter")); options.Validate(); _trustedClientRoot=ArchiveLanCertificateValidator.Normalize(trustedClientRootThumbprint);
   _service=service;_address=address??IPAddress.Loopback;_port=port;_serverCertificate=serverCertificate;_options=options;
  }
  public int BoundPort{get;private set;}
  /// <summary>
  /// Copies every counter inside the lock, so the caller gets a consistent snapshot that later
  /// updates leave unchanged.
  /// </summary>
  public ArchiveLanDataHostMetrics GetMetrics(){lock(_metricsLock){return new ArchiveLanDataHostMetrics{AcceptedConnections=_metrics.AcceptedConnections,CompletedConnections=_metrics.CompletedConnections,RejectedConnections=_metrics.RejectedConnections,FaultedConnections=_metrics.FaultedConnections,TimedOutConnections=_metrics.TimedOutConnections,ActiveConnections=_metrics.ActiveConnections};}}
  /// <summary>
  /// Stopping the listener makes a pending accept throw, which ends the accept loops. Clients are
  /// copied out under the lock and closed outside it, and close failures are ignored because a
  /// socket may already be gone.
  /// </summary>
  public void Stop() {
   TcpListener listener; lock(_lifecycleLock) listener=_listener; try{listener?.Stop();}catch{}
   TcpClient[] clients; lock(_clientsLock){clients=new TcpClient[_activeClients.Count];_activeClients.CopyTo(clients);}
   foreach(var client in clients) try{client.Close();}catch{}
  }
  /// <summary>
  /// Serves one connection and returns the bound port, without touching the metrics. On
  /// cancellation, Stop closes the listener and any registered client. The finally clears lifecycle
  /// state even if accept or handling threw.
  /// </summary>
  public async Task<int> ReceiveOneAsync(CancellationToken cancellationToken) {
   var listener=CreateStartedListener();
   try {
    using(cancellationToken.Register(Stop)) { var client=await listener.AcceptTcpClientAsync().ConfigureAwait(false); RegisterClient(client); try{await Task.Run(()=>HandleClientBlocking(client,cancellationToken)).ConfigureAwait(false);}finally{UnregisterClient(client);} return BoundPort; }
   } finally { Stop(); MarkStopped(listener); }
  }
  public async Task RunAsync(CancellationToken cancellationToken) {
   var listener=CreateStartedListener(); var slots=new SemaphoreSlim(_options.MaxConcurrentClients,_options.MaxConcurrentClients); var workers=new List<Task>();
   try {
    using(cancellationToken.Register(Stop))
     while(!cancellationToken.IsCancellationRequested) {
      TcpClient client=null;
      try{client=await listener.AcceptTcpClientAsync().ConfigureAwait(false);ChangeMetrics(true,false,false,1);}
      catch(ObjectDisposedException) { if(cancellationToken.IsCancellationRequested)break; throw;}
      catch(SocketException) { if(cancellationToken.IsCancellationRequested)break; ChangeMetrics(false,false,true,0); continue; }
      // Wait(0) takes a slot without blocking; with every slot busy, the client is closed at once.
      // With the default of 8, a ninth simultaneous client gives accepted +1 and active +1, then
      // rejected +1, completed +1 and active -1, leaving active at 8.
      if(!slots.Wait(0)) { try{client.Close();}catch{} ChangeMetrics(false,true,false,-1); continue; }
      // The client is registered before its worker starts, so Stop can close it even if the worker
      // has not begun.
      RegisterClient(client);
      var worker=Task.Run(()=>HandleClientWorker(client,cancellationToken,slots));
      // Workers that have finished are pruned on each accept, so the list does not grow over a
      // long run.
      workers.Add(worker);workers.RemoveAll(x=>x.IsCompleted);
     }
   } finally {
    Stop();
    var tasks=workers.ToArray(); var shutdown=tasks.Length==0?Task.FromResult(0):Task.WhenAll(tasks);
    var delay=Task.Delay(_options.ShutdownTimeoutMilliseconds);
    // Each worker catches its own exceptions and records the outcome, so a failure here is
    // ignored. Slots are disposed and the listener marked stopped only if every worker ends within
    // ShutdownTimeoutMilliseconds. Otherwise a fault is counted and TimeoutException is thrown.
    if(await Task.WhenAny(shutdown,delay).ConfigureAwait(false)==shutdown){try{await shutdown.ConfigureAwait(false);}catch{}slots.Dispose();MarkStopped(listener);}
     else {ChangeMetrics(false,false,true,0);throw new TimeoutException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.StopTimedOut"));}
   }
  }
  /// <summary>
  /// The check and the assignment share the lock, so two concurrent starts cannot both pass.
  /// LocalEndpoint is read after Start, when a port-0 request has its real port.
  /// </summary>
  TcpListener CreateStartedListener() { lock(_lifecycleLock){ if(_running||_listener!=null)throw new InvalidOperationException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.AlreadyRunning")); var listener=new TcpListener(_address,_port); listener.Start(_options.Backlog); _listener=listener; _running=true; BoundPort=((IPEndPoint)listener.LocalEndpoint).Port; return listener; } }
  void MarkStopped(TcpListener listener){lock(_lifecycleLock){if(ReferenceEquals(_listener,listener))_listener=null;_running=false;}}
  void RegisterClient(TcpClient client){lock(_clientsLock)_activeClients.Add(client);} void UnregisterClient(TcpClient client){lock(_clientsLock)_activeClients.Remove(client);}
  /// <summary>
  /// Every outcome decrements the active count and so adds a completed connection. A clean finish
  /// counts nothing else, a deadline TimeoutException counts as timed out, and any other exception
  /// counts as a fault. The finally unregisters the client and returns its slot.
  /// </summary>
  void HandleClientWorker(TcpClient client,CancellationToken token,SemaphoreSlim slots){ try{HandleClientBlocking(client,token);ChangeMetrics(false,false,false,-1);}catch(TimeoutException){ChangeMetrics(false,false,false,-1,true);}catch{ChangeMetrics(false,false,true,-1);}finally{UnregisterClient(client);slots.Release();}}
  /// <summary>
  /// Any negative delta also counts one completed connection. For example, (false,false,true,0)
  /// counts a fault without changing active or completed.
  /// </summary>
  void ChangeMetrics(bool accepted,bool rejected,bool faulted,int activeDelta,bool timedOut=false){lock(_metricsLock){if(accepted)_metrics.AcceptedConnections++;if(rejected)_metrics.RejectedConnections++;if(faulted)_metrics.FaultedConnections++;if(timedOut)_metrics.TimedOutConnections++;if(activeDelta<0)_metrics.CompletedConnections++;_metrics.ActiveConnections+=activeDelta;}}
  void HandleClientBlocking(TcpClient client,CancellationToken cancellationToken) {
   // The timer thread sets this to 1, so the catch below can tell a deadline close from other
   // failures.
   int deadlineExpired=0;
   using(client)
   using(cancellationToken.Register(()=>{try{client.Close();}catch{}}))
   using(new Timer(_=>{Interlocked.Exchange(ref deadlineExpired,1);try{client.Close();}catch{}},null,_options.ConnectionDeadlineMilliseconds,Timeout.Infinite)) {
    try {
     // These timeouts bound each single read or write, while the timer bounds the whole
     // connection.
     client.ReceiveTimeout=_options.IoTimeoutMilliseconds;
     client.SendTimeout=_options.IoTimeoutMilliseconds;
     using(var network=client.GetStream()) { X509Certificate2 remote=null;
      try {
       // The client is accepted only if the pinned-root check passes. A copy of its certificate is
       // kept so the thumbprint can reach the service; the copy is disposed in the finally below,
       // or replaced and disposed if the callback runs again.
       var validation=new RemoteCertificateValidationCallback((s,c,ch,e)=>{ if(!ArchiveLanCertificateValidator.ValidatePinnedRoot(c,ch,e,null,_trustedClientRoot,true))return false; if(remote!=null)remote.Dispose(); remote=new X509Certificate2(c);return true;});
       // A client certificate is required, only TLS 1.2 is enabled, and revocation is checked.
       using(var ssl=new SslStream(network,false,validation)) { ssl.AuthenticateAsServer(_serverCertificate,true,SslProtocols.Tls12,true);
       // Exactly one request frame is read, and the response is built in memory, so a Dispatch
       // failure midway never sends a half-written reply.
       using(var input=new MemoryStream(ArchiveLanDataFrameCodec.ReadFrame(ssl),false))using(var reader=new BinaryReader(input,Encoding.UTF8,true))using(var output=new MemoryStream()) using(var writer=new BinaryWriter(output,Encoding.UTF8,true)) {
        try{Dispatch(reader,writer,remote==null?null:remote.Thumbprint);}
         catch(UnauthorizedAccessException){ResetResponse(output,writer);WriteError(writer,Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.UnauthorizedAccessCode"),Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.AccessRefused"));}
         catch(InvalidDataException){ResetResponse(output,writer);WriteError(writer,Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.InvalidRequestCode"),Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.InvalidRequest"));}
         catch(EndOfStreamException){ResetResponse(output,writer);WriteError(writer,Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.FrameTooLargeCode"),Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.ClosedMidFrame"));}
         catch(Exception ex){ResetResponse(output,writer);WriteError(writer,Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ServerErrorCode")+ex.GetType().Name,Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.RequestFailed"));}
        // The response always holds at least the status flag, so it meets the codec's one-byte
        // minimum.
        writer.Flush();ArchiveLanDataFrameCodec.WriteFrame(ssl,output.ToArray());ssl.Flush();}}
      }finally{if(remote!=null)remote.Dispose();}}
    }catch(Exception){
      // CompareExchange with equal value and comparand acts as an atomic read. If the deadline
      // closed the socket, the worker sees TimeoutException and counts a timeout instead of a
      // fault.
      if(Interlocked.CompareExchange(ref deadlineExpired,1,1)==1) throw new TimeoutException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.DeadlinePassed"));
      throw;
    }
   }
  }
  /// <summary>
  /// Success uses the same header as an error: a true flag, the OK code and the localized
  /// empty-string value, then the command's payload.
  /// </summary>
  static void WriteOk(BinaryWriter w){w.Write(true);ArchiveLanDataWireCodec.WriteString(w,Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.OkCode"));ArchiveLanDataWireCodec.WriteString(w,Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.EmptyString"));}
  static void WriteError(BinaryWriter w,string code,string message){w.Write(false);ArchiveLanDataWireCodec.WriteString(w,code);ArchiveLanDataWireCodec.WriteString(w,message);}
  /// <summary>
  /// Pending writer bytes are flushed first so they cannot land after the truncation.
  /// </summary>
  static void ResetResponse(MemoryStream output,BinaryWriter writer){writer.Flush();output.Position=0;output.SetLength(0);}
  /// <summary>
  /// Any bytes left after the expected fields make the request invalid.
  /// </summary>
  static void DemandEnd(BinaryReader reader){if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new InvalidDataException();}
  void Dispatch(BinaryReader r,BinaryWriter w,string thumbprint) {
   // Every request starts with the magic number, version 1, a command byte and four context
   // strings; any mismatch makes it invalid.
   if(r.ReadInt32()!=ArchiveLanDataWireCodec.Magic)throw new InvalidDataException();if(r.ReadInt32()!=1)throw new InvalidDataException();
   // The cast accepts any byte. A value that matches no handled command falls through to the final
   // throw.
   ArchiveLanDataCommand command=(ArchiveLanDataCommand)r.ReadByte();var context=ArchiveLanDataWireCodec.ReadContext(r,thumbprint);
   if(command==ArchiveLanDataCommand.Status){DemandEnd(r);var s=_service.GetStatus(context);WriteOk(w);w.Write(s.Connected);w.Write(s.OfflineEditingEnabled);ArchiveLanDataWireCodec.WriteString(w,s.Mode);w.Write(s.PendingConflicts);w.Write(s.ServerUtc.ToBinary());return;}
   if(command==ArchiveLanDataCommand.GetDocument){var id=ArchiveLanDataWireCodec.ReadString(r);DemandEnd(r);var d=_service.GetDocument(context,id);WriteOk(w);ArchiveLanDataWireCodec.WriteDocument(w,d);return;}
   if(command==ArchiveLanDataCommand.CreateDraft){var d=ArchiveLanDataWireCodec.ReadDocument(r);DemandEnd(r);var x=_service.CreateDraft(context,d);WriteOk(w);ArchiveLanDataWireCodec.WriteMutation(w,x);return;}
   if(command==ArchiveLanDataCommand.UpdateDraft){var expected=r.ReadInt32();var d=ArchiveLanDataWireCodec.ReadDocument(r);DemandEnd(r);var x=_service.UpdateDraft(context,d,expected);WriteOk(w);ArchiveLanDataWireCodec.WriteMutation(w,x);return;}
   // The reply carries the next cursor, the more flag, the count, then each change's cursor, three
   // strings and time. A null page or one over 500 changes becomes an invalid-request error.
   if(command==ArchiveLanDataCommand.Changes){var cursor=r.ReadInt64();var max=r.ReadInt32();DemandEnd(r);var page=_service.GetChangesSince(context,cursor,max);if(page==null||page.Changes==null||page.Changes.Count>500)throw new InvalidDataException();WriteOk(w);w.Write(page.NextCursor);w.Write(page.HasMore);w.Write(page.Changes.Count);foreach(var c in page.Changes){w.Write(c.Cursor);ArchiveLanDataWireCodec.WriteString(w,c.EventCode);ArchiveLanDataWireCodec.WriteString(w,c.EntityId);ArchiveLanDataWireCodec.WriteString(w,c.ActorId);w.Write(c.CreatedAtUtc.ToBinary());}return;}
   throw new InvalidDataException();
  }
 }
}
