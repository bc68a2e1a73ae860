/*
 * Keeps Windows firewall rules for programs through the firewall type library. Each method opens
 * its own NetFwPolicy2 and works on its rule collection, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetFwTypeLib;

namespace Garmevan.StoragePlatform.Common.Windows
{
    /// <summary>
    /// Inbound and outbound rules of the Windows firewall for the servers' programs (through the
    /// firewall type library; Windows only).
    /// </summary>
    public class WindowsFirewall : IWindowsFirewall
    {
        /// <summary>
        /// The values are the type library's own constants, so CreateRule only casts them.
        /// </summary>
        public enum RuleAction
        {
            Block = NET_FW_ACTION_.NET_FW_ACTION_BLOCK,
            Allow = NET_FW_ACTION_.NET_FW_ACTION_ALLOW
        }

        public enum RuleDirection
        {
            Inbound = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN,
            Outbound = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT
        }

        /// <summary>
        /// Adds an enabled rule for the program at appPath. The description may be null.
        /// </summary>
        public void CreateRule(string name, RuleAction action, RuleDirection direction, string appPath, string description = null)
        {
            INetFwPolicy2 policy = new NetFwPolicy2();
            policy.Rules.Add(new NetFwRule
            {
                Name = name,
                Description = description,
                ApplicationName = appPath,
                Action = (NET_FW_ACTION_)action,
                Direction = (NET_FW_RULE_DIRECTION_)direction,
                Enabled = true
            });
        }

        public void RemoveRule(string name)
        {
            // Rules are removed by name.
            new NetFwPolicy2().Rules.Remove(name);
        }

        public IEnumerable<string> FindRulesWithAppPath(string appPath)
        {
            // Matches paths without regard to case. Distinct folds rules that share a name, and
            // ToList reads the whole collection before returning.
            return new NetFwPolicy2().Rules.Cast<INetFwRule>()
                .Where(rule => string.Equals(rule.ApplicationName, appPath, StringComparison.OrdinalIgnoreCase))
                .Select(rule => rule.Name)
                .Distinct()
                .ToList();
        }
    }
}
