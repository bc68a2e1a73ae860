/*
 * Runs a small SMTP server on a loopback port picked by the operating system and queues the text
 * of every message it receives for a test to take. The constructor starts the listener and a
 * background accept loop. Each connection is served on its own task, which greets, answers
 * commands with fixed replies, gathers DATA lines up to the lone dot and adds them to a blocking
 * queue that Next reads with a timeout. Dispose stops the listener, which ends the accept loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>
    /// A mailbox for the tests: an SMTP listener on loopback that takes every message the account server sends
    /// (ASSettings.SMTPSettings points at it) and keeps its text, so that a test reads a passcode as a user reads it.
    /// </summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 asks the operating system for a free port; Port reads the chosen one back after
        /// Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly BlockingCollection<string> messages = new BlockingCollection<string>();

        public SmtpSink()
        {
            listener.Start();
            Task.Run(Accept);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>The text of the next message (headers and body), or null when none comes in time.</summary>
        public string Next(TimeSpan timeout) => messages.TryTake(out var message, timeout) ? message : null;

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // Stopping the listener in Dispose makes the pending accept throw, so this is
                    // where the loop ends.
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only the first four letters count, so EHLO, MAIL FROM and RCPT TO lines all
                    // get the plain 250 reply; a line shorter than four characters is compared
                    // whole.
                    var command = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();
                    if (command == "DATA")
                    {
                        writer.WriteLine("354 end with .");
                        var text = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            // A leading doubled dot loses one dot, undoing SMTP dot-stuffing, so a
                            // body line that began with a dot is kept as it was written.
                            text.AppendLine(line.StartsWith("..") ? line.Substring(1) : line);
                        }
                        messages.Add(text.ToString());
                        writer.WriteLine("250 queued");
                    }
                    else if (command == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        return;
                    }
                    else
                    {
                        writer.WriteLine("250 ok");
                    }
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
            messages.Dispose();
        }
    }
}
