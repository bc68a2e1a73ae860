/*
 * Maps each IOtpTelemetry call to one telemetry event named after the method, all built by Track.
 * Every event carries tenant, e-mail address, delivery type and purpose; the transaction id and
 * the reason are added only by the calls that pass them.
 */
using System.Collections.Generic;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;

using Microsoft.ApplicationInsights;

namespace Garmevan.StoragePlatform.AccountServer.OtpServer
{
    /// <summary>Records the steps of a one-time passcode request as events of the server's telemetry client.</summary>
    public class OtpTelemetry : IOtpTelemetry
    {
        private readonly TelemetryClient telemetryClient;

        /// <summary>Creates the recorder over the server's telemetry client.</summary>
        public OtpTelemetry(TelemetryClient telemetryClient)
        {
            this.telemetryClient = telemetryClient;
        }

        /// <inheritdoc />
        public void OtpRequested(string tenant, string emailAddress, NotificationType deliveryType, OtpPurpose purpose)
        {
            // No transaction id or reason is passed, so the event has only the four base
            // properties.
            Track("OtpRequested", null, null, tenant, emailAddress, deliveryType, purpose);
        }

        /// <inheritdoc />
        public void OtpRequestInvalid(string transactionId, string tenant, string emailAddress, NotificationType deliveryType, OtpPurpose purpose)
        {
            Track("OtpRequestInvalid", transactionId, null, tenant, emailAddress, deliveryType, purpose);
        }

        /// <inheritdoc />
        public void OtpRequestFailed(string reason, string tenant, string emailAddress, NotificationType deliveryType, OtpPurpose purpose)
        {
            // The reason goes into a Reason property; no TransactionId is set.
            Track("OtpRequestFailed", null, reason, tenant, emailAddress, deliveryType, purpose);
        }

        /// <inheritdoc />
        public void OtpSent(string transactionId, string tenant, string emailAddress, NotificationType deliveryType, OtpPurpose purpose)
        {
            Track("OtpSent", transactionId, null, tenant, emailAddress, deliveryType, purpose);
        }

        private void Track(string name, string transactionId, string reason, string tenant, string emailAddress, NotificationType deliveryType, OtpPurpose purpose)
        {
            // Tenant and EmailAddress are set even when null; the enums are written by ToString,
            // their names for defined values.
            var properties = new Dictionary<string, string>
            {
                ["Tenant"] = tenant,
                ["EmailAddress"] = emailAddress,
                ["DeliveryType"] = deliveryType.ToString(),
                ["OtpPurpose"] = purpose.ToString()
            };
            // Optional properties are left out rather than set to null, so events without them
            // lack the key.
            if (transactionId != null)
            {
                properties["TransactionId"] = transactionId;
            }

            if (reason != null)
            {
                properties["Reason"] = reason;
            }

            // Each call sends exactly one custom event with these properties and no metrics.
            telemetryClient.TrackEvent(name, properties);
        }
    }
}
