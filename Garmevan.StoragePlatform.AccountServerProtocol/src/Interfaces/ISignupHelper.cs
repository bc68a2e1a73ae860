/*
 * Signup support: exposes telemetry, extracts payload properties from a token in Try style, sends
 * a welcome email from parameters, and validates tenant names with an error message.
 */
using System.Collections.Generic;
using Garmevan.StoragePlatform.AccountServerProtocol.Signup;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Interfaces
{
    public interface ISignupHelper
    {
        ISignupTelemetry Telemetry { get; }

        bool TryGetPayloadValues(string token, out SignupPayloadProperties payloadProperties);

        void SendWelcomeEmail(Dictionary<string, string> welcomeParameters);

        bool IsTenantNameValid(string name, out string errorMessage);
    }
}
