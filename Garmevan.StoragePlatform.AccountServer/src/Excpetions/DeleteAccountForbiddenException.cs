using System;

namespace Garmevan.StoragePlatform.AccountServer.Excpetions
{
    /// <summary>The backup account may not be deleted now (for example while its sign-in is being set up).</summary>
    public class DeleteAccountForbiddenException : Exception
    {
        /// <summary>Creates the exception with the reason.</summary>
        public DeleteAccountForbiddenException(string message) : base(message)
        {
        }
    }
}
