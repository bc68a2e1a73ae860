using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>What a backup client is told about its account besides the account's row: the group's profile, the slave account servers.</summary>
    public static class AccountProfile
    {
        /// <summary>
        /// The settings of a group's profile XML (ProfiledSettings): each setting element holds value elements whose Name
        /// attribute names the value. Empty for no profile.
        /// </summary>
        public static Dictionary<string, string> Parse(string xml)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(xml))
            {
                return result;
            }

            var document = new XmlDocument();
            document.LoadXml(xml);
            foreach (var setting in document.ChildNodes.OfType<XmlElement>().SelectMany(p => p.ChildNodes.OfType<XmlElement>()))
            {
                foreach (var value in setting.ChildNodes.OfType<XmlElement>())
                {
                    result[value.GetAttribute("Name")] = value.InnerText;
                }
            }

            return result;
        }

        /// <summary>The slave account servers (BackupServer rows of that type, not deleted) as "ip:port".</summary>
        public static string[] SlaveAccountServers()
        {
            var slave = (int)PresetServerType.SlaveAccountServer;
            using (var db = new StoragePlatformEntities())
            {
                return db.BackupServer.Where(s => s.ServerTypeId == slave && !s.Deleted).OrderBy(s => s.Id).ToList()
                    .Select(s => s.IP + ":" + s.Port.ToString(CultureInfo.InvariantCulture)).ToArray();
            }
        }
    }
}
