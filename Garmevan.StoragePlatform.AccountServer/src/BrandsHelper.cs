using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The brands of the licence. Its brands are kept in <see cref="ASGlobals.Brands"/>; the callers use no member
    /// of this class beyond handing it to <see cref="ActivationHelper"/>.
    /// </summary>
    public class BrandsHelper : IBrandsHelper
    {
    }
}
