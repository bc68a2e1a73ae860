/*
 * Maps a stored erasure record to its JSON form and turns the numeric status into its enum name.
 */
using System;

using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;

using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A data erasure request as api/data/erasures returns it; its status by name, as a PATCH takes it.</summary>
    public class dtoDataErasure
    {
        /// <summary>
        /// The empty constructor lets Json.NET create an instance when it reads a request body.
        /// </summary>
        public dtoDataErasure()
        {
        }

        /// <summary>
        /// A null erasure throws when its first member is read.
        /// </summary>
        public dtoDataErasure(IDataErasure erasure)
        {
            ErasureId = erasure.ErasureGuid;
            CreatedBy = erasure.CreatedBy;
            CreatedOn = erasure.CreatedOn;
            Reason = erasure.Reason;
            Notes = erasure.Notes;
            // Casting to DataErasureStatus and calling ToString gives the member name for a
            // defined value, or just the digits for an undefined one, such as "7".
            Status = ((DataErasureStatus)erasure.Status).ToString();
        }

        [JsonProperty("erasureId")] public Guid ErasureId { get; set; }

        [JsonProperty("createdBy")] public string CreatedBy { get; set; }

        [JsonProperty("createdOn")] public DateTime CreatedOn { get; set; }

        [JsonProperty("reason")] public string Reason { get; set; }

        [JsonProperty("notes")] public string Notes { get; set; }

        [JsonProperty("status")] public string Status { get; set; }
    }
}
