/*
 * Sends one length-prefixed message over TLS 1.2 with a client certificate and reads back a short
 * receipt. The server certificate must pass the pinned-root validator with both the expected
 * server thumbprint and the trusted root. One timeout bounds the connect and each socket read and
 * write.
 */
using Txt = talrorix.Localization.Strings;
using System; using System.IO; using System.Net.Security; using System.Net.Sockets; using System.Security.Authentication; using System.Security.Cryptography.X509Certificates; using talrorix.AdvancedArchive.Domain;
namespace talrorix.AdvancedArchive.Infrastructure {
 public static class ArchiveLanTlsClient {
  /// <summary>
  /// Because the Obsolete attribute is set as an error, any call fails to compile. If invoked
  /// anyway, for example by reflection, the body throws NotSupportedException.
  /// </summary>
  [Obsolete("Disabled insecure overload. Pin the trusted server CA root.",true)] public static ArchiveLanReceipt Send(string host,int port,byte[] message,int timeoutMilliseconds,X509Certificate2 clientCertificate,string expectedServerThumbprint){throw new NotSupportedException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanTlsClient.OverloadDisabled"));}
  public static ArchiveLanReceipt Send(string host,int port,byte[] message,int timeoutMilliseconds,X509Certificate2 clientCertificate,string expectedServerThumbprint,string trustedServerRootThumbprint) {
   var trustedRoot=ArchiveLanCertificateValidator.Normalize(trustedServerRootThumbprint);var expectedServer=ArchiveLanCertificateValidator.Normalize(expectedServerThumbprint);
   if(clientCertificate==null||!clientCertificate.HasPrivateKey) throw new ArgumentException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanTlsClient.ClientCertificateRequired"));
   // Waiting on BeginConnect's handle gives the connect a timeout. The timeout exception leaves
   // the using block, which disposes the client.
   using(var client=new TcpClient()){var begin=client.BeginConnect(host,port,null,null);if(!begin.AsyncWaitHandle.WaitOne(timeoutMilliseconds))throw new TimeoutException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanTlsClient.ConnectTimedOut"));client.EndConnect(begin);client.ReceiveTimeout=timeoutMilliseconds;client.SendTimeout=timeoutMilliseconds;
   using(var stream=client.GetStream())using(var ssl=new SslStream(stream,false,(s,cert,chain,errors)=>ArchiveLanCertificateValidator.ValidatePinnedRoot(cert,chain,errors,expectedServer,trustedRoot,false))){var certs=new X509CertificateCollection();certs.Add(clientCertificate);ssl.AuthenticateAsClient(host,certs,SslProtocols.Tls12,true);
   // The message goes out as its Int32 length followed by its bytes. The reply is read as a flag,
   // a BinaryReader length-prefixed string and two more flags; a false first flag throws with the
   // status appended.
   using(var writer=new BinaryWriter(ssl,System.Text.Encoding.UTF8,true))using(var reader=new BinaryReader(ssl,System.Text.Encoding.UTF8,true)){writer.Write(message.Length);writer.Write(message);writer.Flush();bool accepted=reader.ReadBoolean();var status=reader.ReadString();bool pair=reader.ReadBoolean();bool duplicate=reader.ReadBoolean();if(!accepted)throw new InvalidDataException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanTlsClient.PairRefused")+status);return new ArchiveLanReceipt{Accepted=true,StatusCode=status,PairComplete=pair,Duplicate=duplicate};}}}}}
}
