namespace Garmevan.StoragePlatform.AccountServerProtocol.Signup
{
    /// <summary>
    /// "SignupPayload" values are encoded in the token forwarded from the Portal when
    /// this call is executed.  Both the PortalServer and this function execute on the same
    /// machine.
    /// </summary>
    public static class SignupPayloadPropertyNames
    {
        /// <summary>
        /// Short claim keys read from the sign-up token payload; they must match the keys used when
        /// the token is made.
        /// </summary>
        public const  string PARENT_TENANT_ID        = "pti";
        public const  string PARENT_COLLECTION_ID    = "pci";
    }
}
