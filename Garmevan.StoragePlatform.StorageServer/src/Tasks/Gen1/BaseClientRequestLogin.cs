/*
 * Login-stage client request that keeps every key and account check from BaseClientRequest but
 * skips the disk capacity verification.
 */
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1
{
	public class BaseClientRequestLogin : BaseClientRequest
	{
		public BaseClientRequestLogin(IClientProxy client, IClientRequest request)
			: base(client, request)
		{
		}

		protected override bool ShouldVerifyDiskCapacity()
		{
			return false;
		}
	}
}
