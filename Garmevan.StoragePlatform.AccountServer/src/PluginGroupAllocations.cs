/*
 * Row of the view that StoragePlatformEntities exposes as PluginGroupAllocation, pairing a group's
 * name and type with a feature's licence details and its counts.
 */
using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    public class PluginGroupAllocations
    {
        public int GroupId { get; set; }
        public int PluginId { get; set; }
        public bool IsFeature { get; set; }
        public string GroupName { get; set; }
        public int GroupType { get; set; }
        public int LicenceNr { get; set; }
        public string ShortName { get; set; }
        public string Description { get; set; }
        public int Allocated { get; set; }
        /// <summary>
        /// Used, Reg, Eval and EvalOld are nullable while Allocated is not, so readers must handle
        /// a missing count.
        /// </summary>
        public Nullable<int> Used { get; set; }
        public Nullable<int> Reg { get; set; }
        public Nullable<int> Eval { get; set; }
        public Nullable<int> EvalOld { get; set; }
    }
}
