using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Sends the account server's e-mail through the SMTP server of its settings (SMTPSettings).</summary>
    public interface ISmtpHelper
    {
        /// <summary>Sends a test message to the TestToAddress of the SMTP settings (else NotifyToAddress); throws when it fails.</summary>
        void TestSmtp();

        /// <summary>Sends a message from NotifyFromAddress.</summary>
        Task SendMailAsync(string toAddress, string subject, string body);
    }
}
