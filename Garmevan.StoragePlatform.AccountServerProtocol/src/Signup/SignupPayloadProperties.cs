namespace Garmevan.StoragePlatform.AccountServerProtocol.Signup
{
    /// <summary>
    /// The values read from a sign-up token (claims "pti" and "pci", see SignupPayloadPropertyNames).
    /// </summary>
    public class SignupPayloadProperties
    {
        /// <summary>
        /// The tenant that issued the token and becomes the parent of the new tenant.
        /// </summary>
        public int ParentTenantId { get; set; }

        /// <summary>
        /// The collection the new tenant's collection is copied from.
        /// </summary>
        public int ParentCollectionId { get; set; }
    }
}
