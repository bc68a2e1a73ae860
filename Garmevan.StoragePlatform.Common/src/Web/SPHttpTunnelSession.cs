/*
 * Adds client version, download and brand details to a session that is saved through the base
 * type's serializer, which lists this class as a known type, and fills them into a tunnel DTO.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Web
{
	[Serializable]
	[DataContract]
	public class SPHttpTunnelSession : SPHttpSession
	{
		[DataMember]
		public string ClientVersion { get; set; }

		[DataMember]
		public string JreUri { get; set; }

		[DataMember]
		public string ClientUri { get; set; }

		[DataMember]
		public string Brand { get; set; }

		[DataMember]
		public string BrandUri { get; set; }

		/// <summary>
		/// Copies tunnel-specific fields, then the shared ones, into the tunnel DTO.
		/// </summary>
		public override HttpSession GetDto( bool clearSensitiveFields = false )
		{
			var dto = new HttpTunnelSession
			{
				ClientVersion = ClientVersion,
				Brand = Brand,
				ClientUri = ClientUri,
				BrandUri = BrandUri,
				JreUri = JreUri
			};
			// This runs after the tunnel fields are set, so when clearSensitiveFields is true the
			// returned tunnel DTO still has its session id and key cleared.
			SetCommonDtoProperties( dto, clearSensitiveFields );
			return dto;
		}
	}
}
