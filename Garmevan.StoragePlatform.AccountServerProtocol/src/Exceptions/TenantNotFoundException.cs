/*
 * Defines an exception for a tenant that was not found, whose message comes from passing the id to
 * FormatWith on a resource template.
 */
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Exceptions
{
	public class TenantNotFoundException : System.Exception
	{
		public TenantNotFoundException(int id) : base(Garmevan.StoragePlatform.AccountServer.Properties.Resources.Tenant_with_id_x_not_found.FormatWith(id))
		{
		}
	}
}
