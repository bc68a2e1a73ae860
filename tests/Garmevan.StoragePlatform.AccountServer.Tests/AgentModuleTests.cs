using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Garmevan.StoragePlatform.Common.BackupAgent;

using Newtonsoft.Json.Linq;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// The agent module updates for a remote machine, chosen as api/agent/accounts/{guid}/updates chooses them: the
    /// newest module whose requirements the machine meets, and only the machine's modules that a trusted certificate
    /// signed count as present. (That a trusted one is then not sent cannot be shown here: BomCertificateStore casts the
    /// key to RSACryptoServiceProvider, which fails off Windows.)
    /// </summary>
    public class AgentModuleTests
    {
        [Fact]
        public void OnlyTheNewestModulesTheMachineMeetsAndLacksAreSent()
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=modules", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                {
                    var folder = Path.Combine(Path.GetTempPath(), "sp-boms-" + Guid.NewGuid().ToString("N"));
                    ASGlobals.Settings.ArtifactsPath = folder;
                    Directory.CreateDirectory(AgentModuleBoms.BomFolder);
                    AgentModule Sign(string bom) => new AgentModule
                    {
                        bom = bom,
                        signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(bom), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
                        certificate = Convert.ToBase64String(cert.RawData)
                    };
                    void Offer(string file, string bom)
                    {
                        var module = Sign(bom);
                        var path = Path.Combine(AgentModuleBoms.BomFolder, file);
                        File.WriteAllText(path, module.bom);
                        File.WriteAllText(path + ".sig", module.signature);
                        File.WriteAllText(path + ".cer", module.certificate);
                    }

                    const string tool = "{\"name\":\"tool\",\"version\":\"1.0\"}";
                    Offer("core1.bom", "{\"name\":\"core\",\"version\":\"1.0\"}");
                    Offer("core2.bom", "{\"name\":\"core\",\"version\":\"2.0-beta\",\"requirements\":{\"os\":{\"regex\":\"^linux\"}}}");
                    Offer("tool.bom", tool);
                    var trusted = new BomCertificateStore(new[] { cert.Thumbprint });

                    string[] Updates(JObject environment) => new AgentModuleBoms().GetAgentModuleBoms(true)
                        .Concat(environment.SelectRemoteBoms(trusted)).WhereRequirementsAreMet(environment).SelectLatestBoms().ToAgentModules()
                        .Select(m => (string)JObject.Parse(m.bom)["name"] + " " + (string)JObject.Parse(m.bom)["version"]).OrderBy(n => n).ToArray();

                    var windows = new JObject { ["os"] = "windows" };
                    Assert.Equal(new[] { "core 1.0", "tool 1.0" }, Updates(windows));
                    Assert.Equal(new[] { "core 2.0-beta", "tool 1.0" }, Updates(new JObject { ["os"] = "linux" }));

                    // A module the machine reports with a signature no trusted certificate made does not count as present.
                    var forged = Sign(tool);
                    forged.signature = Convert.ToBase64String(new byte[256]);
                    windows["boms"] = new JArray(JObject.FromObject(forged));
                    Assert.Equal(new[] { "core 1.0", "tool 1.0" }, Updates(windows));
                }
            }
        }
    }
}
