/*
 * Exercises licence handling on a FormBuilderController built by the test site. Entries are made
 * with FullTrial, given an expiry and written with AuthorizationControllerStore. A new controller
 * is then created, so that IsExpiration and ReaderLicenseByXml read back what was written. One
 * test covers RemoteAuthentication falling back to a stored trial; the other covers which entry
 * ContrastAuthorization returns for a stored entry and a server answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NorteNor.FormBuilder.Controller;
using NorteNor.Modules.LicenseMVC;
using Xunit;

namespace NorteNor.Tests
{
    /// <summary>
    /// The licence (job 9) through AuthorizationControllerBase as the module's controllers use it; the licence
    /// server's host does not resolve here.
    /// </summary>
    [Collection("site")]
    public class LicenseTests
    {
        public LicenseTests()
        {
            TestSite.Reset();
        }

        /// <summary>
        /// Every call builds a new controller. The tests write an entry and then read IsExpiration
        /// from a fresh one.
        /// </summary>
        private static FormBuilderController Controller() => TestSite.Controller<FormBuilderController>("FormBuilder", "Views");

        /// <summary>Stores a licence entry for this portal whose expiry has passed.</summary>
        internal static void StoreExpiredLicence()
        {
            FormBuilderController c = Controller();
            // Builds a trial entry whose expiry lies one minute in the past, then writes a list
            // holding only that entry.
            AuthorizationEntity trial = c.FullTrial(VersionType.Trial);
            trial.ExpirationTime = DateTime.Now.AddMinutes(-1);
            new AuthorizationControllerStore(c).StoreWriter(new List<AuthorizationEntity> { trial });
        }

        [Fact]
        public void UnreachableServerStoresTrialThatExpires()
        {
            // With no reachable server, RemoteAuthentication must write the licence file with a
            // trial for this portal that runs 9 to 10 days from now and is not yet expired.
            Controller().RemoteAuthentication();
            Assert.True(File.Exists(TestSite.LicenseFile));

            FormBuilderController c = Controller();
            AuthorizationEntity stored = c.ReaderLicenseByXml();
            Assert.Equal(c.PortalGuid, stored.PortalGUID);
            Assert.Equal((int)VersionType.Trial, stored.ModuleEdition);
            Assert.InRange(stored.ExpirationTime, DateTime.Now.AddDays(9), DateTime.Now.AddDays(10));
            Assert.False(c.IsExpiration);

            // Moving the stored expiry a minute into the past and writing it back under the
            // module's name makes a new controller report IsExpiration as true.
            stored.ExpirationTime = DateTime.Now.AddMinutes(-1);
            new AuthorizationControllerStore(c, c.BaseModuleName).StoreWriter(new List<AuthorizationEntity> { stored });
            Assert.True(Controller().IsExpiration);
        }

        /// <summary>
        /// stored: edition of the stored entry (-1: none); the server answers with serverEdition and message.
        /// expected: which entry ContrastAuthorization keeps ("stored", "server" or a new "trial").
        /// </summary>
        [Theory]
        [InlineData(0, 0, "", "stored")]
        [InlineData(1, 1, "Error: unknown portal", "stored")]
        [InlineData(1, 3, "", "server")]
        [InlineData(-1, 2, "", "server")]
        [InlineData(-1, 0, "Error: unknown portal", "trial")]
        public void ContrastKeepsTheRightEntry(int stored, int serverEdition, string message, string expected)
        {
            FormBuilderController c = Controller();
            AuthorizationEntity local = null;
            // A negative stored edition means there is no local entry, so local stays null.
            if (stored >= 0)
            {
                local = c.FullTrial((VersionType)stored);
                // The local entry runs 5 days and the server's runs 365, so which entry is kept
                // depends on edition and message, not on the later expiry.
                local.ExpirationTime = DateTime.Now.AddDays(5);
            }
            AuthorizationEntity server = c.FullTrial((VersionType)serverEdition);
            server.ExpirationTime = DateTime.Now.AddDays(365);
            server.ReturnMessage = message;

            AuthorizationEntity result = c.ContrastAuthorization(local, server);

            if (expected == "stored")
            {
                // When the stored entry is kept, it carries the server's ReturnMessage. In row 2,
                // the edition 1 local entry is kept yet reads 'Error: unknown portal'.
                Assert.Same(local, result);
                Assert.Equal(message, result.ReturnMessage);
            }
            else if (expected == "server")
            {
                Assert.Same(server, result);
            }
            else
            {
                // This case has no local entry and an edition 0 server answer with an error
                // message, so a new trial of 9 to 10 days is made. An edition 2 answer without a
                // message is used as it is.
                Assert.Equal((int)VersionType.Trial, result.ModuleEdition);
                Assert.InRange(result.ExpirationTime, DateTime.Now.AddDays(9), DateTime.Now.AddDays(10));
            }
        }
    }
}
