namespace Garmevan.StoragePlatform.AccountServer.Enums
{
    /// <summary>Kind of a Salesforce environment.</summary>
    public enum SalesforceEnvironmentType
    {
        /// <summary>A production organization.</summary>
        Production = 0,

        /// <summary>A sandbox organization.</summary>
        Sandbox = 1
    }
}
