using System.Collections.Generic;
using System.Resources;
using Garmevan.StoragePlatform.Common.Extensions;
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.DataContracts
{
	/// <summary>
	/// Provides account settings (un-encrypted).
	/// </summary>
	public struct AccountSettingsAndKey
	{
		public Dictionary<string, string> Settings
		{ get; set; }
		public byte[] Key
		{ get; set; }
	}
	
	public struct AccountSettingsStrings
	{
		public string Settings
		{ get; set; }
		public string LocalSettings
		{ get; set; }
		public byte[] Key
		{ get; set; }
	}
	
	/// <summary>
	/// Provides the old and new account encryption keys.
	/// </summary>
	public struct ChangeAccountKey
	{
		public byte[] oldKey
		{ get; set; }
		public byte[] oldKey2
		{ get; set; }
		public byte[] newKey
		{ get; set; }
	}
}
