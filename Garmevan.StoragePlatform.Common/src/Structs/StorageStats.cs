/*
 * Storage statistics carried over XML-RPC, with every figure held as a string, so consumers must
 * parse numbers themselves. With MappingAction.Ignore, members missing from an incoming struct
 * raise no error, and null strings are left out when the struct is serialized.
 */
using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.Common.Structs
{
  [XmlRpcMissingMapping(MappingAction.Ignore)]
  public struct StorageStats
  {
    public string OnDiskCount;
    public string OnDiskCountDup;
    public string OnDiskSize;
    public string OnDiskSizeDup;
    public string ProtectedSizeLB;
    public string ProtectedSize;
    public string ProtectedSizeAll;
    public string ProtectedSizeDup;
    public string IndexSize;
    public string TotalOnDiskSize;
    public string TotalOnDiskCount;
    public string TotalProtectedSize;
    public string AccountOnDiskCount;
    public string AccountOnDiskCountAll;
    public string AccountOnDiskCountDup;
    /// <summary>
    /// Savings come in pairs of a Size field and a Perc field: global SIS, local SIS, patch
    /// compression and the SIS total.
    /// </summary>
    public string SavingGlobalSISSize;
    public string SavingGlobalSISPerc;
    public string SavingLocalSISSize;
    public string SavingLocalSISPerc;
    public string SavingPatchCompSize;
    public string SavingPatchCompPerc;
    public string SavingTotalSisSize;
    public string SavingTotalSisPerc;
    public string TotalSpaceSavingSize;
    public string SavingTotalPerc;
    public string MirrorServer;
  }
}
