/*
 * Marker attribute that carries no data and can be placed only on interfaces.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface.Attributes
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class AllowCertBySameIssuerAttribute : Attribute
    {
    }
}
