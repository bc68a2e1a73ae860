/*
 * Checks how the activation page normalises keys. KeyTextMask turns pasted keys into lower-case
 * 8-4-4-4-12 text and stops short on partial input. NumberTextMask keeps only digits. Also checks
 * that the default OLE DB connection string converts to one SqlClient accepts, and that one it
 * cannot read is refused.
 */
using System;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard;
using Microsoft.Data.SqlClient;
using Xunit;
using InstallerGlobal = Garmevan.StoragePlatform.Setup.InstallationWizard.Global;

namespace Garmevan.StoragePlatform.Setup.Tests
{
    public class KeyAndConnectionStringTests
    {
        // The activation page's mask; a key is complete when it fills the mask.
        private const string KeyMask = "________-____-____-____-____________";

        [Fact]
        public void PastedKeyIsLowerCasedAndDashedIntoTheMask()
        {
            var mask = new KeyTextMask(KeyMask, true);

            // Braces and spaces are dropped, hex letters are lower-cased and dashes go in at the
            // mask's dash positions, giving 36 characters.
            var key = mask.Parse("{0123ABCD 0123 0123 0123 0123456789AB}");

            Assert.Equal("0123abcd-0123-0123-0123-0123456789ab", key);
            Assert.Equal(KeyMask.Length, key.Length);
        }

        [Fact]
        public void DashesOutsideTheMaskAreDroppedAndPartialKeysStayShort()
        {
            var mask = new KeyTextMask(KeyMask, true);

            // In "01-23ABCD-01" the dash after 01 falls where the mask wants a digit, so it is
            // dropped. The next dash lands at the mask's dash, giving the 11 characters
            // "0123abcd-01". "84a4 3" keeps its digits only: "8443".
            Assert.Equal("0123abcd-01", mask.Parse("01-23ABCD-01"));
            Assert.Equal("8443", new NumberTextMask().Parse("84a4 3"));
        }

        [Fact]
        public void ADashPastTheEndOfTheMaskIsDropped()
        {
            var mask = new KeyTextMask(KeyMask, true);

            // The 36 characters already fill the mask, so the extra final dash is dropped.
            Assert.Equal("0123abcd-0123-0123-0123-0123456789ab", mask.Parse("0123ABCD-0123-0123-0123-0123456789AB-"));
        }

        [Fact]
        public void DefaultConnectionStringLosesItsProviderForTheSqlClient()
        {
            var oleDb = InstallerGlobal.DefaultConnectionString("StoragePlatform", @"(local)\SQLEXPRESS");
            Assert.StartsWith("Provider=SQLOLEDB.1;", oleDb);

            // GetConnectionString strips the Provider keyword. The builder then shows the server,
            // the database, integrated security and multiple active result sets.
            var sql = new SqlConnectionStringBuilder(InstallerGlobal.GetConnectionString(oleDb));

            Assert.False(sql.ContainsKey("Provider"));
            Assert.Equal(@"(local)\SQLEXPRESS", sql.DataSource);
            Assert.Equal("StoragePlatform", sql.InitialCatalog);
            Assert.True(sql.IntegratedSecurity);
            Assert.True(sql.MultipleActiveResultSets);
        }

        [Fact]
        public void UnreadableConnectionStringIsRefused()
        {
            // An unknown keyword makes the conversion fail with an ApplicationException, not a
            // partial string.
            var ex = Assert.Throws<ApplicationException>(() => InstallerGlobal.GetConnectionString("Provider=SQLOLEDB.1;No Such Keyword=1"));
            Assert.Contains("Could not derive a connection string", ex.Message);
        }
    }
}
