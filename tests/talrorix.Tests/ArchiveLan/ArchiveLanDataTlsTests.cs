/*
 * Runs the LAN data service end to end, once behind a TLS host on loopback whose client pins the
 * server thumbprint and a root, and once called in process with explicit operation ids. The
 * service gets its session through a delegate, so a test can swap the authority mid-run and the
 * host uses the replacement on its next request. Device approval goes through an
 * ArchiveLanSyncStore opened on the same private folder the service was given, which is why both
 * name office.Dir("p", "private"). Drafts carry revision numbers, and an update that names an
 * outdated base revision comes back as a conflict instead of being applied.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using Xunit;

namespace talrorix.Tests.ArchiveLan
{
    public class ArchiveLanDataTlsTests
    {
        [Fact]
        public async Task ApprovedBranchEditsDraftsOverPinnedTlsAndOthersAreRefused()
        {
            using (var office = new LanOffice())
            {
                var current = office.Primary;
                // The authority delegate closes over the local variable current, so reassigning
                // current further down changes what the service reads on each later request.
                var service = new ArchiveLanDataService(office.Dir("store", "replica", "advanced-archive.sqlite"), office.Dir("p", "lan-data.sqlite"), office.Dir("p", "private"), new ArchiveLanSessionAuthority(() => current), office.Primary.OfficeId);
                var root = LanTestCertificates.Root.Thumbprint; var server = LanTestCertificates.Server; var client = LanTestCertificates.Client;
                // Port 0 asks the operating system for a free port, and BoundPort reports the
                // chosen one to the clients built below.
                var host = new ArchiveLanDataTlsHost(service, IPAddress.Loopback, 0, server, root);
                // The 60-second token bounds the whole exchange, so a hung host cannot keep the
                // test running.
                using (var stop = new CancellationTokenSource(60000))
                {
                    // The host task is started without being awaited here; it is awaited only
                    // after stop.Cancel() at the end.
                    var running = host.RunAsync(stop.Token);
                    var tls = new ArchiveLanDataTlsClient("127.0.0.1", host.BoundPort, 15000, client, server.Thumbprint, root);
                    // Each call builds a fresh request context carrying HW-B's claims.
                    Func<ArchiveLanDataRequestContext> call = () => ArchiveLanClientSession.Create(LanOffice.Claims("HW-B"), "HW-B");
                    // Until the primary approves this device's certificate the service refuses it.
                    await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Task.Run(() => tls.GetStatus(call())));
                    // The registry's context includes ManageRoles, which the approval below needs,
                    // and it opens the same private folder the service reads.
                    var registry = new ArchiveLanSyncStore(office.Dir("p", "private"), new ArchiveSecurityContext(office.Primary.OfficeId, office.Primary.ActorId, "", ArchivePermission.Read | ArchivePermission.ManageRoles));
                    registry.Initialize();
                    // Approval ties the device id to the client certificate's thumbprint and to
                    // its expiry converted to UTC.
                    registry.ApproveDeviceCertificate("HW-B", "Branch", client.Thumbprint, client.NotAfter.ToUniversalTime());
                    Assert.Equal("HW-B", registry.GetDeviceIdentity("HW-B").DeviceId);

                    // The client, certificate and connection settings are unchanged, so the
                    // approval alone turns the earlier refusal into a connected status.
                    Assert.True((await Task.Run(() => tls.GetStatus(call()))).Connected);
                    // A lease refresh expires the authority the host started with and puts a new one in its place.
                    current.ExpiresUtc = DateTime.UtcNow.AddSeconds(-1); current = ArchiveLanAccountAuthority.FromServer(true, LanOffice.Claims("HW-P"), "HW-P");
                    var draft = new ArchiveDocument { DocumentTypeCode = "OTHER", DocumentTypeVersion = 1, Title = "پیش‌نویس شعبه" };
                    // The client methods are synchronous, so Task.Run moves each call off the test
                    // thread.
                    var created = await Task.Run(() => tls.CreateDraft(call(), draft));
                    Assert.True(created.Applied);
                    draft.Id = created.EntityId; draft.Title = "پیش‌نویس ویرایش‌شده";
                    // The update names base revision 1 and produces revision 2.
                    var updated = await Task.Run(() => tls.UpdateDraft(call(), draft, 1));
                    Assert.Equal(2, updated.RevisionNumber);
                    draft.Title = "ویرایش دیرهنگام";
                    // The stored draft is now at revision 2, but this update still names base
                    // revision 1.
                    var stale = await Task.Run(() => tls.UpdateDraft(call(), draft, 1));
                    Assert.True(stale.Conflict);
                    // The conflict reports the current revision, 2, and the stored title stays at
                    // the earlier edit, as the next assertion checks.
                    Assert.Equal(2, stale.RevisionNumber);
                    Assert.Equal("پیش‌نویس ویرایش‌شده", (await Task.Run(() => tls.GetDocument(call(), created.EntityId))).Title);
                    // The refused update appears in the status as exactly one pending conflict.
                    Assert.Equal(1, (await Task.Run(() => tls.GetStatus(call()))).PendingConflicts);

                    // A certificate from another root fails the handshake.
                    var stranger = new ArchiveLanDataTlsClient("127.0.0.1", host.BoundPort, 15000, LanTestCertificates.Stranger, server.Thumbprint, root);
                    // Record.ExceptionAsync captures the failure instead of asserting a type,
                    // because a failed handshake can surface as either of the two exceptions
                    // checked next.
                    var refused = await Record.ExceptionAsync(() => Task.Run(() => stranger.GetStatus(call())));
                    // The full type name becomes the assertion message, so an unexpected
                    // exception, or none at all, is named in the failure.
                    Assert.True(refused is System.IO.IOException || refused is System.Security.Authentication.AuthenticationException, refused?.GetType().FullName);
                    stop.Cancel();
                    await running;
                }
            }
        }

        [Fact]
        public void RetryOfAFailedOrStaleOperationRunsAgain()
        {
            using (var office = new LanOffice())
            {
                // There is no TLS host here; the certificate thumbprint that approval checks
                // against is set on each request directly.
                var service = new ArchiveLanDataService(office.Dir("store", "replica", "advanced-archive.sqlite"), office.Dir("p", "lan-data.sqlite"), office.Dir("p", "private"), new ArchiveLanSessionAuthority(() => office.Primary), office.Primary.OfficeId);
                var registry = new ArchiveLanSyncStore(office.Dir("p", "private"), new ArchiveSecurityContext(office.Primary.OfficeId, office.Primary.ActorId, "", ArchivePermission.Read | ArchivePermission.ManageRoles));
                registry.Initialize();
                registry.ApproveDeviceCertificate("HW-B", "Branch", LanTestCertificates.Client.Thumbprint, LanTestCertificates.Client.NotAfter.ToUniversalTime());
                // The operation id is the key the service uses to recognise a retry of the same
                // mutation.
                Func<string, ArchiveLanDataRequestContext> call = operation =>
                {
                    var request = ArchiveLanClientSession.Create(LanOffice.Claims("HW-B"), "HW-B");
                    request.OperationId = operation; request.CertificateThumbprint = LanTestCertificates.Client.Thumbprint;
                    return request;
                };
                var draft = new ArchiveDocument { Id = "D1", DocumentTypeCode = "OTHER", DocumentTypeVersion = 1, Title = "پیش‌نویس" };
                // An update that arrives before its draft fails; once the draft exists its retry runs.
                Assert.Throws<InvalidOperationException>(() => service.UpdateDraft(call("op-1"), draft, 1));
                Assert.True(service.CreateDraft(call("op-2"), draft).Applied);
                // Sending op-1 again after its failure runs the update again instead of repeating
                // the failure, moving the draft from revision 1 to 2.
                Assert.Equal(2, service.UpdateDraft(call("op-1"), draft, 1).RevisionNumber);

                // An attempt that died while Started is taken over by a retry two minutes on.
                var missing = new ArchiveDocument { Id = "D2", DocumentTypeCode = "OTHER", DocumentTypeVersion = 1, Title = "بی‌سند" };
                // op-3 fails because D2 is never created.
                Assert.Throws<InvalidOperationException>(() => service.UpdateDraft(call("op-3"), missing, 1));
                using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + office.Dir("p", "lan-data.sqlite")))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    // The journal row for op-3 is rewritten to Started with a creation time far in
                    // the past, which imitates an attempt that stopped partway long ago.
                    command.CommandText = "UPDATE LanMutationJournal SET Status='Started',CreatedAtUtc='2000-01-01T00:00:00.0000000Z' WHERE OperationID='op-3';";
                    // Exactly one row matches, which shows the failed attempt was journaled under
                    // op-3.
                    Assert.Equal(1, command.ExecuteNonQuery());
                }
                // The retry of that stale Started entry runs the update and fails the same way,
                // because D2 still does not exist.
                Assert.Throws<InvalidOperationException>(() => service.UpdateDraft(call("op-3"), missing, 1));
            }
        }
    }
}
