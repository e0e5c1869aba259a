/*
 * Checks that ArchiveSecret returns the session's jti only while the context is live with Read
 * permission and the viewer role: Revoke empties it, an expired session gets an empty one, and a
 * Search-only custom role gets an empty one too.
 */
using System;
using talrorix.AdvancedArchive.Domain;
using Xunit;

namespace talrorix.Tests
{
    public class ArchiveScreensTests
    {
        // The remote preview renders a live attachment only with the session's secret.
        [Fact]
        public void ThePreviewSecretEndsWithTheSession()
        {
            var live = new ArchiveSecurityContext("o", "a", "t", ArchivePermission.Read, "viewer", "jti-1", 1, DateTime.UtcNow.AddMinutes(10));
            Assert.Equal("jti-1", live.ArchiveSecret);
            live.Revoke();
            Assert.Equal("", live.ArchiveSecret);
            // This session expired one second ago, and the extra time argument lies two minutes in
            // the past.
            var expired = new ArchiveSecurityContext("o", "a", "t", ArchivePermission.Read, "viewer", "jti-2", 1, DateTime.UtcNow.AddSeconds(-1), DateTime.UtcNow.AddMinutes(-2));
            Assert.Equal("", expired.ArchiveSecret);
            // Even an unexpired session gets no secret when it has Search permission and the
            // custom role.
            Assert.Equal("", new ArchiveSecurityContext("o", "a", "t", ArchivePermission.Search, "custom", "jti-3", 1, DateTime.UtcNow.AddMinutes(10)).ArchiveSecret);
        }
    }
}
