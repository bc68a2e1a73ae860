/*
 * Attaches a UserAuthenticator value to a class or interface. The constructor requires the value,
 * and the settable property exposes it to code that reads the attribute.
 */
using System;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.Interface.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class AuthenticatorAttribute : Attribute
    {
        public AuthenticatorAttribute(UserAuthenticator authenticator)
        {
            Authenticator = authenticator;
        }

        public UserAuthenticator Authenticator { get; set; }
    }
}
