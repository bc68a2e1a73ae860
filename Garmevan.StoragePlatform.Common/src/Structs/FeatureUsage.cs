/*
 * Feature usage record: a date, an edition, the feature name, and counts of uses, failures and
 * accounts.
 */
using Renvinex.Utilities.AppInsights;
using System;

namespace Garmevan.StoragePlatform.Common.Structs
{
  public struct FeatureUsage
  {
    public DateTime DateUsed;

    public int Edition;

    public string Feature;

    public int Used;

    public int Failures;

    public int Accounts;
  }
}
