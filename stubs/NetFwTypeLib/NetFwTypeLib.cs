// Stand-in for the Windows firewall COM type library (NetFwTypeLib), not served by any registry, for
// the firewall helper behind Common's IWindowsFirewall (CreateRule, RemoveRule, FindRulesWithAppPath) that
// Setup InstallationWizard/Global.cs uses. On Windows the policy object talks to the system's firewall
// through late-bound COM ("HNetCfg.FwPolicy2", "HNetCfg.FWRule"); elsewhere there is no Windows
// firewall and creating the policy throws PlatformNotSupportedException.
using System;
using System.Collections;
using System.Collections.Generic;

namespace NetFwTypeLib
{
    /// <summary>What a rule does with matching traffic (values as the Windows firewall defines them).</summary>
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1
    }

    /// <summary>Which traffic a rule applies to (values as the Windows firewall defines them).</summary>
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        string Description { get; set; }
        string ApplicationName { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        bool Enabled { get; set; }
    }

    /// <summary>The firewall's rules; enumerating yields <see cref="INetFwRule"/> items.</summary>
    public interface INetFwRules : IEnumerable
    {
        int Count { get; }
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }

    /// <summary>A rule description, to be added with <see cref="INetFwRules.Add"/>.</summary>
    public class NetFwRule : INetFwRule
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ApplicationName { get; set; }
        public NET_FW_ACTION_ Action { get; set; } = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
        public NET_FW_RULE_DIRECTION_ Direction { get; set; } = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
        public bool Enabled { get; set; } = true;
    }

    /// <summary>The system's firewall policy (Windows only).</summary>
    public class NetFwPolicy2 : INetFwPolicy2
    {
        private readonly dynamic _policy;

        public NetFwPolicy2()
        {
            var type = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false) : null;
            if (type == null)
                throw new PlatformNotSupportedException("The Windows firewall is not available on this system.");
            _policy = Activator.CreateInstance(type);
        }

        public INetFwRules Rules => new ComRules(_policy.Rules);

        private sealed class ComRules : INetFwRules
        {
            private readonly dynamic _rules;

            public ComRules(dynamic rules)
            {
                _rules = rules;
            }

            public int Count => (int)_rules.Count;

            public void Add(INetFwRule rule)
            {
                dynamic comRule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
                comRule.Name = rule.Name;
                if (rule.Description != null)
                    comRule.Description = rule.Description;
                if (rule.ApplicationName != null)
                    comRule.ApplicationName = rule.ApplicationName;
                comRule.Action = (int)rule.Action;
                comRule.Direction = (int)rule.Direction;
                comRule.Enabled = rule.Enabled;
                _rules.Add(comRule);
            }

            public void Remove(string name)
            {
                _rules.Remove(name);
            }

            public IEnumerator GetEnumerator()
            {
                var result = new List<INetFwRule>();
                foreach (dynamic comRule in (IEnumerable)_rules)
                {
                    result.Add(new NetFwRule
                    {
                        Name = comRule.Name,
                        Description = comRule.Description,
                        ApplicationName = comRule.ApplicationName,
                        Action = (NET_FW_ACTION_)(int)comRule.Action,
                        Direction = (NET_FW_RULE_DIRECTION_)(int)comRule.Direction,
                        Enabled = comRule.Enabled
                    });
                }
                return result.GetEnumerator();
            }
        }
    }
}
