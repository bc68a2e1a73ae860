namespace Garmevan.StoragePlatform.AccountServer.ReportServer
{
    /// <summary>Names of the reports that the account server itself mails (rows of the table Report).</summary>
    public static class ReportConstants
    {
        /// <summary>The notification that a platform update is available (its MailTo is the console's PlatformUpdateEmailAddress).</summary>
        public const string SmtpUpdateAvailableReport = "SmtpUpdateAvailableReport";

        /// <summary>The prefix of the names of the notifications (reports mailed on events).</summary>
        public const string NotificationPrefix = "Smtp";
    }
}
