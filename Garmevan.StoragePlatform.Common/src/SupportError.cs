namespace Garmevan.StoragePlatform.Common
{
    /// <summary>Support errors that a refused request carries as its code (HttpException's hr).</summary>
    public enum SupportError
    {
        /// <summary>The account (or its backup group) does not exist.</summary>
        AccountNotFound,

        /// <summary>The caller may not do this.</summary>
        PermissionDenied
    }
}
