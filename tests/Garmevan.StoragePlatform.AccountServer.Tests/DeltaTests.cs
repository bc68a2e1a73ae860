/*
 * Deserializes a PATCH body into Delta<dtoBackupGroupUpdate> with web defaults. It then checks
 * which properties the delta records and what Patch writes onto an existing object.
 */
using System.Linq;
using System.Text.Json;

using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Web.OData;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>A partial update (group PATCH): only what the body names changes.</summary>
    public class DeltaTests
    {
        [Fact]
        public void OnlyThePropertiesInTheBodyArePatched()
        {
            var body = "{\"disabled\":true,\"defaultLimitMB\":0,\"unknown\":1}";
            // Web defaults read names case-insensitively, so "disabled" and "defaultLimitMB" match
            // Disabled and DefaultLimitMB.
            var patch = JsonSerializer.Deserialize<Delta<dtoBackupGroupUpdate>>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));

            // "unknown" names no property and is not recorded; the order follows the body.
            Assert.Equal(new[] { "Disabled", "DefaultLimitMB" }, patch.GetChangedPropertyNames().ToArray());

            // AccountManager is missing from the body, so Patch has to leave it as it is.
            var group = new dtoBackupGroupUpdate { AccountManager = "kept", DefaultLimitMB = 50 };
            patch.Patch(group);
            Assert.True(group.Disabled);
            Assert.Equal(0, group.DefaultLimitMB);
            Assert.Equal("kept", group.AccountManager);
        }
    }
}
