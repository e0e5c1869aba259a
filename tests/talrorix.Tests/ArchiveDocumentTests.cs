/*
 * Three groups of domain tests. ArchiveDocumentTests covers the document lifecycle, Persian date
 * parsing and person validation. ArchiveSecurityTests turns server claim dictionaries into an
 * ArchiveSecurityContext and exercises session expiry, revocation and renewal. ArchiveSyncTests
 * checks the process-wide cloud document boundary and the formatting of sync failure text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using talrorix.AdvancedArchive.Domain;
using Xunit;

namespace talrorix.Tests
{
    public class ArchiveDocumentTests
    {
        [Fact]
        public void DraftMovesToTemporaryOnlyWhenItsContentIsComplete()
        {
            // Office, type and title are set, but validation for Temporary still reports two
            // problems; after the case number and date below are filled it reports none, so those
            // two are what Temporary adds.
            var document = new ArchiveDocument { OfficeId = "office-1", DocumentTypeCode = "sale", Title = "سند فروش" };
            Assert.Equal(2, document.ValidateFor(ArchiveDocumentStatus.Temporary).Count);
            document.CaseNumber = "14";
            document.DocumentDatePersian = "۱۴۰۲/۵/۷";
            // Dates are normalized before validating; the Persian-digit date has to be parsed into
            // its stored forms before ValidateFor sees it.
            document.NormalizeAndValidateDates();
            Assert.Empty(document.ValidateFor(ArchiveDocumentStatus.Temporary));
            // Draft to Temporary needs no reason; null is accepted.
            document.TransitionTo(ArchiveDocumentStatus.Temporary, null);
            Assert.Equal(ArchiveDocumentStatus.Temporary, document.Status);
            // The same complete-for-Temporary document still has two problems for Final, so Final
            // demands more than Temporary.
            Assert.Equal(2, document.ValidateFor(ArchiveDocumentStatus.Final).Count);
        }

        [Fact]
        public void TransitionsOutsideTheLifecycleAreRefused()
        {
            var document = new ArchiveDocument();
            // A fresh document cannot jump to Final, even with a reason.
            Assert.Throws<InvalidOperationException>(() => document.TransitionTo(ArchiveDocumentStatus.Final, "x"));
            // SetStatusFromStorage places the document in a state without going through the
            // transition rules, so each state's exits can be probed.
            document.SetStatusFromStorage(ArchiveDocumentStatus.Final);
            // Leaving Final for Temporary needs a reason; whitespace counts as no reason, while
            // real text is accepted.
            Assert.False(document.CanTransitionTo(ArchiveDocumentStatus.Temporary, " "));
            Assert.True(document.CanTransitionTo(ArchiveDocumentStatus.Temporary, "اصلاح"));
            document.SetStatusFromStorage(ArchiveDocumentStatus.Archived);
            // Archived and Cancelled do not return to Draft, with or without a reason.
            Assert.False(document.CanTransitionTo(ArchiveDocumentStatus.Draft, "اصلاح"));
            document.SetStatusFromStorage(ArchiveDocumentStatus.Cancelled);
            Assert.False(document.CanTransitionTo(ArchiveDocumentStatus.Draft, null));
        }

        [Fact]
        public void PersianDatesNormalizeToThePaddedAndCanonicalForms()
        {
            // Surrounding spaces, Persian or Latin digits and '-' or '.' separators are all
            // accepted. Month and day are zero-padded (5 → 05, 7 → 07), and Canonical is the
            // Gregorian ISO date, so 1402/05/07 becomes 2023-07-29.
            var date = PersianDateValue.ParseRequired(" ۱۴۰۲-5.7 ", "تاریخ");
            Assert.Equal("1402/05/07", date.NormalizedPersian);
            Assert.Equal("2023-07-29", date.Canonical);
            // A blank optional date yields null instead of an exception.
            Assert.Null(PersianDateValue.ParseOptional("  ", "تاریخ"));
            // Month 13, year 1100, a missing day and non-digit text each raise FormatException.
            foreach (var bad in new[] { "1402/13/01", "1100/01/01", "1402/01", "abc/1/1" })
                Assert.Throws<FormatException>(() => PersianDateValue.ParseRequired(bad, "تاریخ"));
        }

        [Fact]
        public void PersonValidationNeedsANameAndAWellFormedNationalId()
        {
            // A natural person with a last name is valid; the identifier may use Persian digits
            // and a hyphen, and its ten digits pass.
            Assert.Empty(new ArchivePerson { PersonType = ArchivePersonType.Natural, LastName = "رضایی", NationalIdentifier = "۰۰۱-۲۳۴۵۶۷۸" }.Validate());
            // No name plus a non-digit identifier gives two separate errors.
            Assert.Equal(2, new ArchivePerson { PersonType = ArchivePersonType.Natural, NationalIdentifier = "12a45678" }.Validate().Count);
            // A first name alone does not meet the name rule for a legal person, which is this
            // person's only error.
            Assert.Single(new ArchivePerson { PersonType = ArchivePersonType.Legal, FirstName = "علی" }.Validate());
            // A seven-digit identifier is the only error here; the first name is enough for a
            // natural person.
            Assert.Single(new ArchivePerson { PersonType = ArchivePersonType.Natural, FirstName = "علی", NationalIdentifier = "1234567" }.Validate());
        }
    }

    public class ArchiveSecurityTests
    {
        /// <summary>
        /// Builds a claim set the resolver accepts: authenticated, server-issued, remote source,
        /// AdvancedArchive mode, issued a minute ago and expiring in ten. The permission list mixes
        /// separators, case and an unknown entry. Tests copy it and change one claim.
        /// </summary>
        static Dictionary<string, object> Claims(string role)
        {
            var now = DateTime.UtcNow;
            return new Dictionary<string, object>
            {
                { "IsAuthenticated", "true" }, { "IssuerType", "DjangoServer" }, { "Source", "RemoteServer" },
                { "AuthenticationMode", "AdvancedArchive" }, { "OfficeId", "office-7" }, { "PersonId", "person-3" },
                { "RoleCode", role }, { "jti", "session-1" }, { "PermissionVersion", "2" },
                { "iat", now.AddMinutes(-1).ToString("o", CultureInfo.InvariantCulture) },
                { "exp", now.AddMinutes(10).ToString("o", CultureInfo.InvariantCulture) },
                { "Permissions", "search; EDIT|unknown" }
            };
        }

        [Fact]
        public void ServerClaimsResolveToTheRolePermissions()
        {
            ArchiveSecurityContext context; string error;
            // The role's surrounding spaces are tolerated.
            Assert.True(ArchiveAuthorizationResolver.TryResolve(true, Claims(" Viewer "), out context, out error));
            // The office id comes back prefixed with ActorNamespace, not as the raw claim.
            Assert.Equal(ArchiveServerIdentity.ActorNamespace + "office-7", context.OfficeId);
            Assert.True(context.Has(ArchivePermission.Search));
            // Viewer gets Search but not Edit, although the claim list names EDIT, so permissions
            // follow the role, not the list; Demand throws for a missing one.
            Assert.Throws<UnauthorizedAccessException>(() => context.Demand(ArchivePermission.Edit));
            // A custom role without read is refused even though its list grants other permissions.
            Assert.False(ArchiveAuthorizationResolver.TryResolve(true, Claims("custom"), out context, out error));
            // On failure the out context is null and the error text is filled.
            Assert.Null(context);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void DeniedOrMalformedClaimsFailClosed()
        {
            ArchiveSecurityContext context; string error;
            // A local PermissionDenied answer fails and its error text contains the Persian phrase
            // asserted below.
            var denied = Claims("clerk"); denied["Source"] = "Local"; denied["Code"] = "PermissionDenied";
            Assert.False(ArchiveAuthorizationResolver.TryResolve(true, denied, out context, out error));
            Assert.Contains("مدیر دفتر", error);
            // A '|' inside the office id is refused.
            var unsafeId = Claims("clerk"); unsafeId["OfficeId"] = "office|7";
            Assert.False(ArchiveAuthorizationResolver.TryResolve(true, unsafeId, out context, out error));
            // An expiry thirty minutes ahead is refused, though the ten-minute one in Claims
            // passes.
            var tooLong = Claims("clerk"); tooLong["exp"] = DateTime.UtcNow.AddMinutes(30).ToString("o", CultureInfo.InvariantCulture);
            Assert.False(ArchiveAuthorizationResolver.TryResolve(true, tooLong, out context, out error));
            var unknownRole = Claims("guest");
            Assert.False(ArchiveAuthorizationResolver.TryResolve(true, unknownRole, out context, out error));
            // With false as the first argument even valid claims are refused.
            Assert.False(ArchiveAuthorizationResolver.TryResolve(false, Claims("clerk"), out context, out error));
        }

        [Fact]
        public void SessionsExpireRevokeAndRenewOnlyWithTheSameAuthority()
        {
            // Both contexts share office, actor, permissions, role and version; only the session
            // id and the later expiry differ, which is what renewal allows.
            var context = new ArchiveSecurityContext("o", "a", "t", ArchivePermission.Read, "clerk", "s1", 1, DateTime.UtcNow.AddMinutes(5));
            var renewed = new ArchiveSecurityContext("o", "a", "t", ArchivePermission.Read, "clerk", "s2", 1, DateTime.UtcNow.AddMinutes(15));
            var fingerprint = context.SessionFingerprint;
            Assert.True(context.TryRenewSameAuthority(renewed));
            Assert.Equal("s2", context.SessionId);
            // A renewal swaps in the new session id, and the fingerprint changes with it.
            Assert.NotEqual(fingerprint, context.SessionFingerprint);
            // Adding Edit changes the authority, so the renewal is refused.
            Assert.False(context.TryRenewSameAuthority(new ArchiveSecurityContext("o", "a", "t", ArchivePermission.Read | ArchivePermission.Edit, "clerk", "s3", 1, DateTime.UtcNow.AddMinutes(15))));
            // Revoke drops every permission and cancels the session token.
            context.Revoke();
            Assert.False(context.Has(ArchivePermission.Read));
            Assert.True(context.SessionCancellationToken.IsCancellationRequested);
            var expired = new ArchiveSecurityContext("o", "a", "t", ArchivePermission.Read, "clerk", "s1", 1, DateTime.UtcNow.AddSeconds(-1), DateTime.UtcNow.AddMinutes(-2));
            // Once expired, Demand throws even for a permission the context holds.
            Assert.Throws<UnauthorizedAccessException>(() => expired.Demand(ArchivePermission.Read));
            // The constructor rejects this pair of timestamps, where the last argument is later
            // than the one before it.
            Assert.Throws<ArgumentException>(() => new ArchiveSecurityContext("o", "a", "t", ArchivePermission.Read, "clerk", "s1", 1, DateTime.UtcNow, DateTime.UtcNow.AddMinutes(1)));
        }
    }

    public class ArchiveSyncTests
    {
        [Fact]
        public void TheCloudBoundaryBlocksDocumentEgressOnlyInLanOnlyMode()
        {
            // The boundary mode is static, so the finally block puts back CloudApi for any other
            // test that reads it.
            try
            {
                ArchiveCloudDocumentBoundary.Configure(ArchiveSyncTransportMode.Hybrid);
                // Hybrid mode lets document egress through without throwing.
                ArchiveCloudDocumentBoundary.DemandCloudDocumentEgress("upload");
                ArchiveCloudDocumentBoundary.Configure(ArchiveSyncTransportMode.LanOnly);
                // BlockedAttempts is a running total, so only the increase is checked.
                var before = ArchiveCloudDocumentBoundary.GetEvidence().BlockedAttempts;
                // The thrown message is the configuration code itself, and the endpoint is stored
                // trimmed.
                var error = Assert.Throws<UnauthorizedAccessException>(() => ArchiveCloudDocumentBoundary.DemandCloudDocumentEgress(" archive_sync_upload "));
                Assert.Equal(ArchiveConfigurationCodes.SyncCloudBoundaryBlocked, error.Message);
                var evidence = ArchiveCloudDocumentBoundary.GetEvidence();
                Assert.Equal(before + 1, evidence.BlockedAttempts);
                Assert.Equal("archive_sync_upload", evidence.LastBlockedEndpoint);
                // An undefined mode value is rejected.
                Assert.Throws<ArgumentOutOfRangeException>(() => ArchiveCloudDocumentBoundary.Configure((ArchiveSyncTransportMode)9));
            }
            finally { ArchiveCloudDocumentBoundary.Configure(ArchiveSyncTransportMode.CloudApi); }
        }

        [Fact]
        public void FailureTextAddsTheHttpStatusAndIncidentOnlyWhenWellFormed()
        {
            var incident = Guid.NewGuid();
            // With Description "503" and a details dictionary carrying an IncidentId, the text
            // ends with " 503) :" and the GUID in "D" form.
            var text = ArchiveSyncApiContract.Failure(new Dictionary<string, object> { { "Description", "503" }, { "Details", new Dictionary<string, object> { { "IncidentId", incident.ToString() } } } });
            Assert.EndsWith(" 503) :" + incident.ToString("D"), text);
            // When details are not a dictionary, the "99" does not appear, and the text equals
            // what Failure returns for null.
            var plain = ArchiveSyncApiContract.Failure(new Dictionary<string, object> { { "Description", "99" }, { "Details", "not a dictionary" } });
            Assert.DoesNotContain("99", plain);
            Assert.Equal(ArchiveSyncApiContract.Failure(null), plain);
        }
    }
}
