/*
 * Holds a bom together with its signature and certificate, each as a settable string.
 */
using System.Diagnostics.CodeAnalysis;


namespace Garmevan.StoragePlatform.Common.BackupAgent;

public class AgentModule{

    public string bom         { get; set; }
    public string signature   { get; set; }
    public string certificate { get; set; }
}
