using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OtpServer;
using Garmevan.StoragePlatform.AccountServerProtocol.Api;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth
{
    /// <summary>
    /// Lists the tenants in which the email address of a verified FindTenants challenge has a user,
    /// so a login page can send the user to the right tenant. The transaction id is the bearer value
    /// of the Authorization header.
    /// </summary>
    [Route("auth/[controller]")]
    public class UserTenantsController : ASBaseDbApiController
    {
        private readonly IOtpManager _otpManager;

        public UserTenantsController(IDbAccess dbAccess, IOtpManager otpManager) : base(dbAccess)
        {
            _otpManager = otpManager;
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            string transactionId = Requests.OtpRequestUtils.ExtractRequestTransactionIdFromHeaders(Request);
            if (Formatting.IsNullOrEmpty(transactionId))
            {
                return BadRequest(Resources.Transaction_ID_is_required);
            }

            Task randomDelayTask = _otpManager.WaitForRandomDurationAsync();
            try
            {
                var otpInfo = _otpManager.GetVerifiedOtpInfo(transactionId, OtpPurpose.FindTenants);
                if (otpInfo == null || Formatting.IsNullOrEmpty(otpInfo.DeliveryContact))
                {
                    Logger.Warn("A tenant look-up was made with an invalid, used or expired OTP transaction ID");
                    return BadRequest(Resources.Transaction_ID_is_not_valid);
                }

                string emailAddress = otpInfo.DeliveryContact;
                var found = await (from user in DbAccess.AccessUser
                                   join tenant in DbAccess.Tenants on user.TenantId equals tenant.Id
                                   where !user.Deleted && !user.Disabled && user.EmailAddress == emailAddress
                                   select new { UserName = user.Name, tenant.BaseUrl, TenantName = tenant.Name, tenant.ImsEnabled }).ToListAsync();

                _otpManager.ConsumeVerifiedOtp(transactionId, OtpPurpose.FindTenants);

                // Users of a tenant linked to an identity management system sign in there, with no
                // password here.
                List<DiscoveredUser> users = found.Select(f => new DiscoveredUser(f.UserName, f.BaseUrl, f.TenantName, !f.ImsEnabled)).ToList();
                return Ok(users);
            }
            finally
            {
                await randomDelayTask;
            }
        }
    }
}
