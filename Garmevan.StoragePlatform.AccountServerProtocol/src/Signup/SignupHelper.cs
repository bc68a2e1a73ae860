/*
 * Validates a sign-up JSON web token against the server secret and reads the parent tenant and
 * collection ids from its payload, checks a proposed tenant name through the group manager, and
 * builds and sends the welcome mail. CreateWelcomeEmailParameters produces the dictionary whose
 * five keys SendWelcomeEmail reads, so a dictionary built any other way must carry all five or the
 * indexer throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Interfaces;
using Garmevan.StoragePlatform.Common;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Signup
{
    /// <summary>
    /// Reads the sign-up token that GET api/backup/Groups/signup/{id} issues (signed with
    /// Globals.ServerSecret), checks tenant names and sends the welcome mail.
    /// </summary>
    public class SignupHelper : ISignupHelper
    {
        /// <summary>
        /// Keys of the welcome mail dictionary, shared by CreateWelcomeEmailParameters and
        /// SendWelcomeEmail.
        /// </summary>
        public const string EmailAddressParameter = "EmailAddress";
        public const string FullNameParameter = "FullName";
        public const string BaseUrlParameter = "BaseUrl";
        public const string DomainParameter = "Domain";
        public const string PortalUrlParameter = "PortalUrl";

        public SignupHelper(ISignupTelemetry telemetry, IGroupManager groupManager, ISmtpHelper smtpHelper)
        {
            Telemetry = telemetry;
            GroupManager = groupManager;
            SmtpHelper = smtpHelper;
        }

        public ISignupTelemetry Telemetry { get; }

        private IGroupManager GroupManager { get; }

        private ISmtpHelper SmtpHelper { get; }

        /// <summary>
        /// A token with a bad signature throws (SecurityTokenInvalidSignatureException); a valid token
        /// without both ids gives false.
        /// </summary>
        public bool TryGetPayloadValues(string token, out SignupPayloadProperties payloadProperties)
        {
            payloadProperties = null;
            // The token is validated before any claim is read, so no id is taken from a token with
            // a bad signature; payloadProperties stays null on both the false and the throwing
            // path.
            var jwt = SecurityTokens.ValidateJSONWebToken(token, Globals.ServerSecret);

            // Both claims must parse, and because of the short-circuit the collection id is not
            // read when the tenant id fails.
            if (!TryGetInt(jwt.Payload, SignupPayloadPropertyNames.PARENT_TENANT_ID, out int tenantId) ||
                !TryGetInt(jwt.Payload, SignupPayloadPropertyNames.PARENT_COLLECTION_ID, out int collectionId))
            {
                return false;
            }

            payloadProperties = new SignupPayloadProperties
            {
                ParentTenantId = tenantId,
                ParentCollectionId = collectionId
            };
            return true;
        }

        private static bool TryGetInt(IDictionary<string, object> payload, string name, out int value)
        {
            value = 0;
            // The claim value is turned into invariant text and then parsed, so a number of
            // another numeric type and a numeric string both work: 42 as a long gives "42" and
            // then 42, while "4.2", a missing or null claim, or 3000000000 (beyond int) give false
            // with value 0.
            return payload.TryGetValue(name, out object raw) && raw != null &&
                   int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A tenant's name also names its collection, so it follows the group name rules.
        /// </summary>
        public bool IsTenantNameValid(string name, out string errorMessage)
        {
            return GroupManager.IsGroupNameValid(name, out errorMessage, "tenant");
        }

        public static Dictionary<string, string> CreateWelcomeEmailParameters(string emailAddress, string fullName, string baseUrl, string domain, string portalUrl)
        {
            return new Dictionary<string, string>
            {
                { EmailAddressParameter, emailAddress },
                { FullNameParameter, fullName },
                { BaseUrlParameter, baseUrl },
                { DomainParameter, domain },
                { PortalUrlParameter, portalUrl }
            };
        }

        public void SendWelcomeEmail(Dictionary<string, string> welcomeParameters)
        {
            var subject = "Welcome to {0}".FormatWith(welcomeParameters[DomainParameter]);
            // The placeholders take the full name, the base URL and the portal URL, in that order.
            var body = "Hello {0},\r\n\r\nYour tenant has been created. Sign in at {1} or at {2}.".FormatWith(
                welcomeParameters[FullNameParameter], welcomeParameters[BaseUrlParameter], welcomeParameters[PortalUrlParameter]);

            // Waited for, so a failure reaches the caller, which reports the mail as not sent.
            SmtpHelper.SendMailAsync(welcomeParameters[EmailAddressParameter], subject, body).GetAwaiter().GetResult();
        }
    }
}
