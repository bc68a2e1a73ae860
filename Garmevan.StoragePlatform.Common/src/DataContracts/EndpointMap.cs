using System.Resources;
using Garmevan.StoragePlatform.Common.Extensions;
using CookComputing.XmlRpc;
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.DataContracts
{
	/// <summary>
	/// Provides a simple data structure for the server to respond with service details, identifying which services are accessibile via which protocol and access points.
	/// </summary>
	public class EndpointMap
	{
		public string InterfaceName
		{ get; set; }

		public string Endpoint
		{ get; set; }

		public bool InSecure
		{ get; set; }

		public EndpointMap() { }
	}
}
