/*
 * Sends each request to an archive data server over its own TCP connection secured with TLS 1.2
 * and a client certificate, then decodes the reply. Each public method gives Call a command, an
 * optional payload writer and a payload reader. Call builds the request body, sends it as one
 * frame, reads one frame back, and checks a success flag, an error code and a detail string before
 * the payload is read. The server certificate is checked against the leaf and root thumbprints
 * normalized in the constructor, and no connection is kept between calls.
 */
using Txt = talrorix.Localization.Strings;
using talrorix.AdvancedArchive.Domain;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace talrorix.AdvancedArchive.Infrastructure
{
    public sealed class ArchiveLanDataTlsClient
    {
        private readonly string _host; private readonly int _port; private readonly int _timeout;
        private readonly X509Certificate2 _clientCertificate; private readonly string _serverLeaf; private readonly string _serverRoot;
        public ArchiveLanDataTlsClient(string host, int port, int timeoutMilliseconds, X509Certificate2 clientCertificate, string expectedServerThumbprint, string trustedServerRootThumbprint)
        {
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException(Txt.L("HostRequired", "Archive data server host is required."));
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");
            // The same timeout is used separately for the connect wait, for sending and for
            // receiving.
            if (timeoutMilliseconds < 100) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            // The client certificate must carry its private key, because the TLS handshake uses it
            // to prove the client's identity.
            if (clientCertificate == null || !clientCertificate.HasPrivateKey) throw new ArgumentException(Txt.L("CertInvalid", "Certificate private key is unavailable."));
            // Both thumbprints are normalized once here, so every handshake's validation callback
            // reuses the same stored values.
            _serverLeaf = ArchiveLanCertificateValidator.Normalize(expectedServerThumbprint);
            _serverRoot = ArchiveLanCertificateValidator.Normalize(trustedServerRootThumbprint);
            _host = host.Trim(); _port = port; _timeout = timeoutMilliseconds; _clientCertificate = clientCertificate;
        }
        public ArchiveLanDataServiceStatus GetStatus(ArchiveLanDataRequestContext c)
        {
            return Call<ArchiveLanDataServiceStatus>(c, ArchiveLanDataCommand.Status, null, delegate(BinaryReader r)
            {
                return new ArchiveLanDataServiceStatus { Connected = r.ReadBoolean(), OfflineEditingEnabled = r.ReadBoolean(), Mode = ArchiveLanDataWireCodec.ReadString(r), PendingConflicts = r.ReadInt32(), ServerUtc = DateTime.FromBinary(r.ReadInt64()) };
            });
        }
        public ArchiveDocument GetDocument(ArchiveLanDataRequestContext c, string id) { return Call(c, ArchiveLanDataCommand.GetDocument, delegate(BinaryWriter w) { ArchiveLanDataWireCodec.WriteString(w, id); }, ArchiveLanDataWireCodec.ReadDocument); }
        public ArchiveLanDataMutationResult CreateDraft(ArchiveLanDataRequestContext c, ArchiveDocument d) { return Call(c, ArchiveLanDataCommand.CreateDraft, delegate(BinaryWriter w) { ArchiveLanDataWireCodec.WriteDocument(w, d); }, ArchiveLanDataWireCodec.ReadMutation); }
        /// <summary>
        /// The expected value is written before the document, so the server's reader must read the
        /// fields in that same order.
        /// </summary>
        public ArchiveLanDataMutationResult UpdateDraft(ArchiveLanDataRequestContext c, ArchiveDocument d, int expected) { return Call(c, ArchiveLanDataCommand.UpdateDraft, delegate(BinaryWriter w) { w.Write(expected); ArchiveLanDataWireCodec.WriteDocument(w, d); }, ArchiveLanDataWireCodec.ReadMutation); }
        public ArchiveLanDataChangePage GetChangesSince(ArchiveLanDataRequestContext c, long cursor, int pageSize)
        {
            if (cursor < 0L) throw new ArgumentOutOfRangeException("cursor");
            // A page holds 1 to 500 entries, and the reader below refuses any count above the
            // pageSize asked for.
            if (pageSize < 1 || pageSize > 500) throw new ArgumentOutOfRangeException("pageSize");
            return Call<ArchiveLanDataChangePage>(c, ArchiveLanDataCommand.Changes, delegate(BinaryWriter w) { w.Write(cursor); w.Write(pageSize); }, delegate(BinaryReader r)
            {
                // The count is checked before the loop runs, so a bad length cannot drive reads.
                // With pageSize 50, a count of 60 throws. A count of 0 gives an empty page.
                var p = new ArchiveLanDataChangePage { NextCursor = r.ReadInt64(), HasMore = r.ReadBoolean() }; int count = r.ReadInt32(); if (count < 0 || count > pageSize || count > 500) throw new InvalidDataException(Txt.L("FrameTooLarge", "Invalid change page."));
                // Each change is read field by field in a fixed order that must match the server's
                // encoding.
                for (int i = 0; i < count; i++) p.Changes.Add(new ArchiveLanDataChange { Cursor = r.ReadInt64(), EventCode = ArchiveLanDataWireCodec.ReadString(r), EntityId = ArchiveLanDataWireCodec.ReadString(r), ActorId = ArchiveLanDataWireCodec.ReadString(r), CreatedAtUtc = DateTime.FromBinary(r.ReadInt64()) });
                return p;
            });
        }
        private T Call<T>(ArchiveLanDataRequestContext context, ArchiveLanDataCommand command, Action<BinaryWriter> writePayload, Func<BinaryReader, T> readPayload)
        {
            // The body is magic, version 1, the command byte, the context and then the payload.
            // leaveOpen keeps the stream usable after the writer, and Flush makes sure every byte
            // reaches it before ToArray copies it.
            byte[] request; using (var ms = new MemoryStream()) using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) { w.Write(ArchiveLanDataWireCodec.Magic); w.Write(1); w.Write((byte)command); ArchiveLanDataWireCodec.WriteContext(w, context); if (writePayload != null) writePayload(w); w.Flush(); request = ms.ToArray(); }
            // The size limit is checked before connecting, so an oversized request fails without
            // any network traffic.
            if (request.Length > ArchiveLanDataFrameCodec.MaxMessageBytes) throw new InvalidDataException(Txt.L("FrameTooLarge", "Archive data request is too large."));
            using (var client = new TcpClient())
            {
                // BeginConnect with WaitOne puts a time limit on the connect step. EndConnect then
                // raises any connection failure. On timeout, the using block disposes the socket.
                IAsyncResult c = client.BeginConnect(_host, _port, null, null); if (!c.AsyncWaitHandle.WaitOne(_timeout)) throw new TimeoutException(Txt.L("ConnectTimeout", "Connection to the archive data server timed out.")); client.EndConnect(c); client.ReceiveTimeout = _timeout; client.SendTimeout = _timeout;
                // Whether the server certificate is accepted is decided only by the pinned leaf
                // and root check, which is also given the policy errors.
                using (var stream = client.GetStream()) using (var ssl = new SslStream(stream, false, (object sender, X509Certificate remote, X509Chain chain, SslPolicyErrors errors) => ArchiveLanCertificateValidator.ValidatePinnedRoot(remote, chain, errors, _serverLeaf, _serverRoot, false)))
                {
                    // _host is used as the target name, and the final true turns on certificate
                    // revocation checking.
                    var certificates = new X509CertificateCollection(); certificates.Add(_clientCertificate); ssl.AuthenticateAsClient(_host, certificates, SslProtocols.Tls12, true);
                    ArchiveLanDataFrameCodec.WriteFrame(ssl, request); byte[] responseBody = ArchiveLanDataFrameCodec.ReadFrame(ssl);
                    // On failure, known error codes become specific exception types with the
                    // detail as their message. Any other code is combined with the detail in an
                    // InvalidOperationException.
                    using (var ms = new MemoryStream(responseBody, false)) using (var r = new BinaryReader(ms, Encoding.UTF8, true)) { bool success = r.ReadBoolean(); string error = ArchiveLanDataWireCodec.ReadString(r), detail = ArchiveLanDataWireCodec.ReadString(r); if (!success) { if (error == "UnauthorizedAccess") throw new UnauthorizedAccessException(detail); if (error == "InvalidRequest" || error == "FrameTooLarge") throw new InvalidDataException(detail); throw new InvalidOperationException(error + ": " + detail); }
                        // The payload reader must use up the whole body exactly. Any bytes left
                        // after it are treated as a bad response.
                        T value = readPayload(r); if (ms.Position != ms.Length) throw new InvalidDataException(Txt.L("InvalidFrame", "Archive data response contains unexpected data.")); return value; }
                }
            }
        }
    }
}
