/*
 * Builds the storage server's service provider and checks that LocalSettings.GetOrCreate returns
 * one cached object for an account's settings file. That object is the one in the manager's
 * LocalSettingsCache under the account guid, which is the file's parent folder name. A rewrite
 * with a later last write time yields a new object that replaces it in the cache. The file lives
 * in a random temporary folder that is deleted afterwards.
 */
using System;
using System.IO;

using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServerProtocol;

using Microsoft.Extensions.DependencyInjection;

using Xunit;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>
    /// The storage server's registrations give SSManager its in-memory caches (stubs/EasyCaching.InMemory), and
    /// LocalSettings keeps an account's settings file in the "LocalSettings" one.
    /// </summary>
    public class LocalSettingsCacheTests
    {
        [Fact]
        public void AnAccountsSettingsAreCachedUntilTheFileChanges()
        {
            var services = new ServiceCollection();
            services.AddStorageServerServices();
            using (var provider = services.BuildServiceProvider())
            {
                var manager = provider.GetRequiredService<SSManager>();
                // The manager resolved from the provider must be the one SSManager.Instance
                // exposes.
                Assert.Same(manager, SSManager.Instance);
                Assert.NotNull(manager.LocalSettingsCache);

                var accountGuid = Guid.NewGuid().ToString();
                // The account guid is the settings file's parent folder, and the cache is looked
                // up by that name; the random outer folder keeps runs apart.
                var folder = Path.Combine(Path.GetTempPath(), "sp-localsettings-" + Guid.NewGuid().ToString("N"), accountGuid);
                Directory.CreateDirectory(folder);
                try
                {
                    var path = Path.Combine(folder, "LocalSettings.txt");
                    File.WriteAllText(path, "AccountType=Backup\r\nSyncToken=first\r\n");
                    // Setting the write time ten minutes back leaves the rewrite below clearly
                    // later than the cached read.
                    File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-10));

                    var first = LocalSettings.GetOrCreate(path);
                    Assert.Equal("first", first.SyncToken);
                    Assert.Same(first, manager.LocalSettingsCache.Get<LocalSettings>(accountGuid).Value);
                    Assert.Same(first, LocalSettings.GetOrCreate(path));

                    // A file written after the cached copy was read is read again.
                    File.WriteAllText(path, "AccountType=Backup\r\nSyncToken=second\r\n");
                    // Setting the time to now makes the rewrite newer than the first read even
                    // where file times are coarse.
                    File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                    var second = LocalSettings.GetOrCreate(path);
                    Assert.NotSame(first, second);
                    Assert.Equal("second", second.SyncToken);
                    Assert.Same(second, manager.LocalSettingsCache.Get<LocalSettings>(accountGuid).Value);
                }
                finally
                {
                    // Deleting the parent removes the random outer folder along with the account
                    // folder inside it.
                    Directory.Delete(Path.GetDirectoryName(folder), true);
                }
            }
        }
    }
}
