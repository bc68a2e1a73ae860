/*
 * Per-licence counts: issued, allocated to groups and used by accounts. The nullable Registered
 * and Evaluation counts stay null when no value is given.
 */
namespace Garmevan.StoragePlatform.Common.Structs
{
  using Renvinex.Utilities.AppInsights;

  public struct LicenceAllocation
  {
    public int LicenceNr;

    public string LicenceName;

    public int Issued;

    public int AllocatedToGroups;

    public int UsedByAccounts;

    public int? Registered;

    public int? Evaluation;

    public int? EvaluationOld;
  }
}
