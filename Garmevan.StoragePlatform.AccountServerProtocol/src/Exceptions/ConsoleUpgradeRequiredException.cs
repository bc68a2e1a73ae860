/*
 * Defines an XML-RPC exception for an outdated console, which the base class logs at NLog Info
 * level.
 */
using System;
using CookComputing.XmlRpcV3;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Exceptions
{
    public class ConsoleUpgradeRequiredException : CustomLogLevelXmlRpcException
    {
        /// <summary>
        /// A null message falls back to the upgrade notice and support pointer, separated by a
        /// blank line.
        /// </summary>
        public ConsoleUpgradeRequiredException(string message = null) : 
            base(message ?? Properties.Resources.Your_Console_is_outdated__Please_upgrade_your_Console_to_the_latest_version_ + Environment.NewLine + Environment.NewLine + Properties.Resources.For_assistance__see_FAQ_1078_on_our_Support_Portal_,
                  NLog.LogLevel.Info)
        {
            
        }
        
    }
}
