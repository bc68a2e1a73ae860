/*
 * Sends each sign-up step as an Application Insights custom event named "Signup." plus the step,
 * with the step's values as string properties. Each public method builds a fresh property
 * dictionary and passes it to Track, which adds the transaction id held by the instance before
 * sending. The id can only be set, so it must be set before the events of a flow are raised; until
 * then events carry a null TransactionId, and a later set changes the id of every event after it.
 */
using System.Collections.Generic;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServerProtocol.Interfaces;
using Microsoft.ApplicationInsights;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Signup
{
    /// <summary>
    /// Records the steps of sign-up as telemetry events ("Signup.*"); every event of one flow carries
    /// its transaction id.
    /// </summary>
    public class SignupTelemetry : ISignupTelemetry
    {
        public SignupTelemetry(TelemetryClient telemetryClient)
        {
            TelemetryClient = telemetryClient;
        }

        private TelemetryClient TelemetryClient { get; }

        /// <summary>
        /// Shared by all events raised through this instance and written only through
        /// TransactionId.
        /// </summary>
        private string _transactionId;

        public string TransactionId { set { _transactionId = value; } }

        private void Track(string name, Dictionary<string, string> properties)
        {
            // The id is set on the caller's dictionary after it is built, so it overwrites any
            // property of the same name rather than throwing as Add would.
            properties["TransactionId"] = _transactionId;
            // The event name becomes, for example, "Signup.SignupFailed".
            TelemetryClient.TrackEvent("Signup." + name, properties);
        }

        public void SignupRequested(dtoTenantSignup tenantDetails, string sessionId = null)
        {
            // Null details or a null tenant give null TenantName and BaseUrl properties instead of
            // throwing.
            Track("SignupRequested", new Dictionary<string, string>
            {
                { "TenantName", tenantDetails?.Tenant?.Name },
                { "BaseUrl", tenantDetails?.Tenant?.BaseUrl },
                { "SessionId", sessionId }
            });
        }

        public void SignupOtpValid(string emailAddress)
        {
            Track("SignupOtpValid", new Dictionary<string, string> { { "EmailAddress", emailAddress } });
        }

        public void SignupFailed(string reason, string emailAddress = null)
        {
            // EmailAddress is sent as null when the caller leaves it out.
            Track("SignupFailed", new Dictionary<string, string> { { "Reason", reason }, { "EmailAddress", emailAddress } });
        }

        public void SignupSuccessful(string emailAddress, dtoTenantSignup tenantDetails)
        {
            Track("SignupSuccessful", new Dictionary<string, string>
            {
                { "EmailAddress", emailAddress },
                { "TenantName", tenantDetails?.Tenant?.Name },
                { "BaseUrl", tenantDetails?.Tenant?.BaseUrl }
            });
        }

        public void WelcomeEmailFailedToSend(string emailAddress)
        {
            Track("WelcomeEmailFailedToSend", new Dictionary<string, string> { { "EmailAddress", emailAddress } });
        }

        /// <summary>
        /// The ids arrive as strings and are sent as given.
        /// </summary>
        public void TokenIssued(string username, string collectionId, string tenantId)
        {
            Track("TokenIssued", new Dictionary<string, string> { { "UserName", username }, { "CollectionId", collectionId }, { "TenantId", tenantId } });
        }

        public void TokenRequested(string username, string groupGuid)
        {
            Track("TokenRequested", new Dictionary<string, string> { { "UserName", username }, { "GroupGuid", groupGuid } });
        }

        public void AvailabilityRequested(string name, string baseUrl)
        {
            Track("AvailabilityRequested", new Dictionary<string, string> { { "Name", name }, { "BaseUrl", baseUrl } });
        }

        public void AvailabilityFailed(string reason, string name, string baseUrl, int? tenantId = null, int? collectionId = null)
        {
            // Ids that are left out are sent as null properties; given ones are written as
            // invariant text.
            Track("AvailabilityFailed", new Dictionary<string, string>
            {
                { "Reason", reason }, { "Name", name }, { "BaseUrl", baseUrl },
                { "TenantId", tenantId?.ToInvariantString() }, { "CollectionId", collectionId?.ToInvariantString() }
            });
        }

        public void AvailabilityCheckTrue(string name, string baseUrl, int tenantId, int collectionId)
        {
            Track("AvailabilityCheckTrue", new Dictionary<string, string>
            {
                { "Name", name }, { "BaseUrl", baseUrl }, { "TenantId", tenantId.ToInvariantString() }, { "CollectionId", collectionId.ToInvariantString() }
            });
        }

        public void AvailabilityCheckFalse(string reason, string name, string baseUrl, int tenantId, int collectionId)
        {
            // Unlike AvailabilityFailed, both ids are required here, so this event always carries
            // them.
            Track("AvailabilityCheckFalse", new Dictionary<string, string>
            {
                { "Reason", reason }, { "Name", name }, { "BaseUrl", baseUrl }, { "TenantId", tenantId.ToInvariantString() }, { "CollectionId", collectionId.ToInvariantString() }
            });
        }
    }
}
