/*
 * Describes one artifact by its path, hash and size; its string form shows the path, else the
 * hash, else "<null>".
 */
using System.Diagnostics.CodeAnalysis;


namespace Garmevan.StoragePlatform.Common.BackupAgent;

public sealed class BomArtifact{

    public string path { get; set; }
    public string hash { get; set; }
    public long   size { get; set; }

    public override string ToString() => path ?? hash ?? "<null>";
}
