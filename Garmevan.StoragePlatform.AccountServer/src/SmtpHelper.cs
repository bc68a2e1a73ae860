/*
 * Sends mail with settings parsed from SMTPSettings on every call, so a changed setting applies to
 * the next message. SendMailAsync requires a host and a sender address, chooses the port with a
 * default of 25, and applies credentials and SSL according to LoginType. TestSmtp sends a fixed
 * message synchronously to TestToAddress, falling back to NotifyToAddress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.Interfaces;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Sends e-mail through the SMTP server that ASGlobals.Settings.SMTPSettings names, as
    /// "Host=,Port=,LoginType=NONE,User=,Password=,TestToAddress=" (LoginType NONE: no login; otherwise User and Password
    /// log in). The sender is NotifyFromAddress.
    /// </summary>
    public class SmtpHelper : ISmtpHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <inheritdoc />
        public void TestSmtp()
        {
            var settings = ParseSettings(ASGlobals.Settings.SMTPSettings);
            // When the key is missing, to stays null and the fallback below applies.
            settings.TryGetValue("TestToAddress", out var to);
            if (string.IsNullOrEmpty(to))
            {
                to = ASGlobals.Settings.NotifyToAddress;
            }

            if (string.IsNullOrEmpty(to))
            {
                throw new InvalidOperationException("No address to send the test message to: set TestToAddress in the SMTP settings or NotifyToAddress");
            }

            // Blocks until the send completes, so an SMTP failure surfaces as an exception from
            // this method.
            SendMailAsync(to, "SMTP test", "This message tests the SMTP settings of the AccountServer.").GetAwaiter().GetResult();
            logger.Info("SMTP test message sent to {0}", to);
        }

        /// <inheritdoc />
        public async Task SendMailAsync(string toAddress, string subject, string body)
        {
            var settings = ParseSettings(ASGlobals.Settings.SMTPSettings);
            if (!settings.TryGetValue("Host", out var host) || string.IsNullOrEmpty(host))
            {
                throw new InvalidOperationException("The SMTP server is not set (SMTPSettings)");
            }

            var from = ASGlobals.Settings.NotifyFromAddress;
            if (string.IsNullOrEmpty(from))
            {
                throw new InvalidOperationException("The sender address is not set (NotifyFromAddress)");
            }

            settings.TryGetValue("Port", out var portText);
            // A missing or non-numeric port falls back to 25; for example, "Port=587" gives 587
            // and "Port=abc" gives 25.
            var port = int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 25;
            using (var client = new SmtpClient(host, port))
            using (var message = new MailMessage(from, toAddress, subject, body))
            {
                // A missing, empty or NONE login type sends with no credentials and no SSL.
                if (settings.TryGetValue("LoginType", out var loginType) && !string.IsNullOrEmpty(loginType) && !loginType.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                {
                    settings.TryGetValue("User", out var user);
                    settings.TryGetValue("Password", out var password);
                    // A missing User or Password is passed as null in the credential.
                    client.Credentials = new NetworkCredential(user, password);
                    // PLAIN logs in without SSL; any other login type, such as LOGIN, turns SSL
                    // on.
                    client.EnableSsl = !loginType.Equals("PLAIN", StringComparison.OrdinalIgnoreCase);
                }

                // The await sits inside both using blocks, so the client and the message are
                // disposed only after sending finishes.
                await client.SendMailAsync(message).ConfigureAwait(false);
            }
        }

        /// <summary>The name=value pairs of the SMTP settings, separated by commas.</summary>
        public static Dictionary<string, string> ParseSettings(string smtpSettings)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null settings give an empty dictionary, and SendMailAsync then reports the host as
            // unset.
            foreach (var pair in (smtpSettings ?? string.Empty).Split(','))
            {
                var separator = pair.IndexOf('=');
                // A pair with no '=' or with '=' first is skipped. Only the first '=' splits the
                // pair, so a value may contain '=' but not a comma. A repeated key keeps its last
                // value. For example, "Host=mail, Port=587" gives Host and Port, with names and
                // values trimmed.
                if (separator > 0)
                {
                    result[pair.Substring(0, separator).Trim()] = pair.Substring(separator + 1).Trim();
                }
            }

            return result;
        }
    }
}
