/*
 * Declares how Windows firewall rules are created, removed by name and looked up by application
 * path; RuleAction and RuleDirection come in through the static using of WindowsFirewall.
 */
using System.Collections.Generic;
using static Garmevan.StoragePlatform.Common.Windows.WindowsFirewall;
using NetFwTypeLib;

namespace Garmevan.StoragePlatform.Common.Windows
{
    public interface IWindowsFirewall
    {
        void CreateRule(string name, RuleAction action, RuleDirection direction, string appPath, string description = null);

        void RemoveRule(string name);

        IEnumerable<string> FindRulesWithAppPath(string appPath);
    }
}
