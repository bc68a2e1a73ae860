using System;
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Represents a path to Group from the root
    /// </summary>
    public class BackupGroupPaths
    {

        /// <summary>
        /// Primary key of the group this path row describes; a row comes from the BackupGroupPath
        /// set, which maps it to the database and never writes it from here.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Gets/sets primary key of parent group
        /// </summary>        
        public Nullable<int> ParentId { get; set; }
    
        /// <summary>
        /// Gets/sets Group Name
        /// </summary>        
        public string Name { get; set; }
    
        /// <summary>
        /// Gets/sets Type (Host, Template,Group)
        /// </summary>        
        public int GroupType { get; set; }
    
        /// <summary>
        /// Gets/sets Name of group from root to group (e.g. Root/Group1/GroupA)
        /// </summary>        
        public string GroupPath { get; set; }
    
        /// <summary>
        /// Gets/sets Id of group from root to group (e.g. 4/1603/166112)
        /// </summary>        
        public string IdPath { get; set; }

        #region "manual additions"

        /// <summary>
        /// Client version ceiling for the group, carried alongside the path so a caller reading
        /// paths can also read this limit without loading the group.
        /// </summary>
        public string ClientMaxVersion { get; set; }

        #endregion


    }
}
