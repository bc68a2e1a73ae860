namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Enums
{
    /// <summary>What a one-time passcode was issued for.</summary>
    public enum OtpPurpose
    {
        /// <summary>Signing up a tenant.</summary>
        Signup = 1,

        /// <summary>Resetting a password.</summary>
        ResetPassword = 2,

        /// <summary>Finding the tenants of an e-mail address.</summary>
        FindTenants = 3,

        /// <summary>Sending a reset password token.</summary>
        SendResetPasswordToken = 4
    }
}
