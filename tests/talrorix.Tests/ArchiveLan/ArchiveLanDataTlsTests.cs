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
                var service = new ArchiveLanDataService(office.Dir("store", "replica", "advanced-archive.sqlite"), office.Dir("p", "lan-data.sqlite"), office.Dir("p", "private"), new ArchiveLanSessionAuthority(() => current), office.Primary.OfficeId);
                var root = LanTestCertificates.Root.Thumbprint; var server = LanTestCertificates.Server; var client = LanTestCertificates.Client;
                var host = new ArchiveLanDataTlsHost(service, IPAddress.Loopback, 0, server, root);
                using (var stop = new CancellationTokenSource(60000))
                {
                    var running = host.RunAsync(stop.Token);
                    var tls = new ArchiveLanDataTlsClient("127.0.0.1", host.BoundPort, 15000, client, server.Thumbprint, root);
                    Func<ArchiveLanDataRequestContext> call = () => ArchiveLanClientSession.Create(LanOffice.Claims("HW-B"), "HW-B");
                    // Until the primary approves this device's certificate the service refuses it.
                    await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Task.Run(() => tls.GetStatus(call())));
                    var registry = new ArchiveLanSyncStore(office.Dir("p", "private"), new ArchiveSecurityContext(office.Primary.OfficeId, office.Primary.ActorId, "", ArchivePermission.Read | ArchivePermission.ManageRoles));
                    registry.Initialize();
                    registry.ApproveDeviceCertificate("HW-B", "Branch", client.Thumbprint, client.NotAfter.ToUniversalTime());

                    Assert.True((await Task.Run(() => tls.GetStatus(call()))).Connected);
                    // A lease refresh expires the authority the host started with and puts a new one in its place.
                    current.ExpiresUtc = DateTime.UtcNow.AddSeconds(-1); current = ArchiveLanAccountAuthority.FromServer(true, LanOffice.Claims("HW-P"), "HW-P");
                    var draft = new ArchiveDocument { DocumentTypeCode = "OTHER", DocumentTypeVersion = 1, Title = "پیش‌نویس شعبه" };
                    var created = await Task.Run(() => tls.CreateDraft(call(), draft));
                    Assert.True(created.Applied);
                    draft.Id = created.EntityId; draft.Title = "پیش‌نویس ویرایش‌شده";
                    var updated = await Task.Run(() => tls.UpdateDraft(call(), draft, 1));
                    Assert.Equal(2, updated.RevisionNumber);
                    draft.Title = "ویرایش دیرهنگام";
                    var stale = await Task.Run(() => tls.UpdateDraft(call(), draft, 1));
                    Assert.True(stale.Conflict);
                    Assert.Equal(2, stale.RevisionNumber);
                    Assert.Equal("پیش‌نویس ویرایش‌شده", (await Task.Run(() => tls.GetDocument(call(), created.EntityId))).Title);
                    Assert.Equal(1, (await Task.Run(() => tls.GetStatus(call()))).PendingConflicts);

                    // A certificate from another root fails the handshake.
                    var stranger = new ArchiveLanDataTlsClient("127.0.0.1", host.BoundPort, 15000, LanTestCertificates.Stranger, server.Thumbprint, root);
                    var refused = await Record.ExceptionAsync(() => Task.Run(() => stranger.GetStatus(call())));
                    Assert.True(refused is System.IO.IOException || refused is System.Security.Authentication.AuthenticationException, refused?.GetType().FullName);
                    stop.Cancel();
                    await running;
                }
            }
        }
    }
}
