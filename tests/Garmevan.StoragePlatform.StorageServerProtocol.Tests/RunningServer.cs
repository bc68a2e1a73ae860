/*
 * Starts a StorageServer executable in its own process for a test and hands the test HTTPS clients
 * of it. The constructor makes a temporary root, picks a free loopback port, runs -Configure,
 * edits Settings.xml, places the shared certificate and calls Start, which polls the port until
 * the server answers; Dispose stops the process and deletes the root. Run and RunIn launch the
 * same executable for one-off commands, all through StartInfo, which points the child at the
 * root's settings and logs folders. The certificate and its bytes are static: they are made once
 * per test process under a lock and copied to each later server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Renvinex.Utilities.Settings;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>
    /// A StorageServer executable run as the README runs it: configured by its -Configure switch in a
    /// temporary settings folder, given the certificate of scripts/storageserver-cert.sh, listening on
    /// a free loopback port until the test ends.
    /// </summary>
    internal sealed class RunningServer : IDisposable
    {
        /// <summary>
        /// Password the constructor gives -Configure for the admin account, and the one Client
        /// sends by default.
        /// </summary>
        public const string AdminPassword = "admin-secret";
        /// <summary>
        /// Guards trusted and pfx, so two servers starting at once cannot both run the certificate
        /// script.
        /// </summary>
        private static readonly object trustLock = new object();
        private static X509Certificate2 trusted;
        private static byte[] pfx;
        /// <summary>
        /// Child process of the running server; null before Start and after Stop.
        /// </summary>
        private Process process;

        public string Root { get; }
        public string SettingsFolder => Path.Combine(Root, "settings");
        public string DataFolder => Path.Combine(Root, "data");
        public string LogsFolder => Path.Combine(Root, "logs");
        /// <summary>
        /// Settable so a test that changes the port with -Configure can point Start's probe and
        /// Client at the new one.
        /// </summary>
        public int Port { get; set; }

        /// <param name="settings">settings of Settings.xml to set before the start: name, value</param>
        public RunningServer(params (string Name, string Value)[] settings)
        {
            // A fresh GUID per instance keeps each server's settings, data and logs apart; "N"
            // formats it as 32 hex digits with no dashes.
            Root = Path.Combine(Path.GetTempPath(), "ss-running-" + Guid.NewGuid().ToString("N"));
            // Creating the logs folder also creates Root.
            Directory.CreateDirectory(LogsFolder);
            Port = FreePort();
            // Writes the admin password, data folder and public address before any edit of
            // Settings.xml, which the loop below reads from the settings folder; a nonzero exit
            // code fails the test here.
            var configure = Run("-Configure", "ADMINPASSWORD=" + AdminPassword, "DATAFOLDER=" + DataFolder, "SSPUBLICIP=127.0.0.1", "SSPUBLICPORT=" + Port);
            Assert.Equal(0, configure.ExitCode);
            string settingsFile = Path.Combine(SettingsFolder, "Settings.xml");
            foreach (var (name, value) in settings)
            {
                string xml = File.ReadAllText(settingsFile);
                // Matches the first element of that name, with or without attributes, either
                // self-closing or holding only text. For the pair ("X", "a<b") it turns <X/> or <X
                // k="1">old</X> into <X>a&lt;b</X>, dropping the attributes; with no match the
                // element is added just before </Configuration>.
                var element = new System.Text.RegularExpressions.Regex("<" + name + "(\\s[^>]*)?(/>|>[^<]*</" + name + ">)");
                string replacement = "<" + name + ">" + System.Security.SecurityElement.Escape(value) + "</" + name + ">";
                xml = element.IsMatch(xml) ? element.Replace(xml, replacement, 1) : xml.Replace("</Configuration>", replacement + "</Configuration>");
                File.WriteAllText(settingsFile, xml);
            }
            TrustCertificate(SettingsFolder);
            Start();
        }

        /// <summary>The repository's root, found from the test's output folder.</summary>
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "StoragePlatform.sln")))
                    dir = dir.Parent;
                return dir?.FullName ?? throw new InvalidOperationException("StoragePlatform.sln not found");
            }
        }

        /// <summary>Settings of this test process (the client side) in a folder of their own.</summary>
        public static void UseClientSettings()
        {
            // Sets the folder once per test process: a later call finds the "ss-client-" folder
            // already in place and keeps it, so all client-side tests share one.
            if (SettingsManager.SettingsFolder == null || !SettingsManager.SettingsFolder.Contains("ss-client-"))
            {
                SettingsManager.SettingsFolder = Path.Combine(Path.GetTempPath(), "ss-client-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(SettingsManager.SettingsFolder);
            }
            // Fails the test at once if the server library's settings are null after the folder is
            // set.
            Assert.NotNull(Garmevan.StoragePlatform.StorageServer.SSGlobals.Settings);
        }

        /// <summary>Runs the executable with these arguments and this server's folders; returns its exit code and output.</summary>
        public (int ExitCode, string Output) Run(params string[] args) => RunIn(Root, args);

        /// <summary>Runs the executable in its own process with the settings and logs folders under root; returns its exit code and output.</summary>
        public static (int ExitCode, string Output) RunIn(string root, params string[] args)
        {
            using (var tool = Process.Start(StartInfo(root, args)))
            {
                // Stdout is read to its end, then stderr, both before the wait, so the output is
                // complete when the exit code is taken.
                string output = tool.StandardOutput.ReadToEnd() + tool.StandardError.ReadToEnd();
                // Waits up to 120000 ms, two minutes, before failing the test.
                Assert.True(tool.WaitForExit(120000), "StorageServer " + string.Join(" ", args) + " did not end");
                return (tool.ExitCode, output);
            }
        }

        public void Start()
        {
            process = Process.Start(StartInfo(Root, new string[0]));
            // The empty handlers and the asynchronous reads keep draining the redirected output,
            // so a full pipe cannot block the server while it runs.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                // A process that has already exited fails the test at once instead of waiting out
                // the 60-second deadline.
                Assert.False(process.HasExited, "StorageServer ended at its start");
                try
                {
                    using (var client = Client(null))
                    {
                        // Any HTTP answer shows the listener is up, even a 401 to this client,
                        // which sends no credentials. A refused or failed connection throws, and
                        // the loop retries every 250 ms.
                        if (client.GetAsync("/sys/server/version").Result.StatusCode != 0)
                            return;
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(250);
                }
            }
            throw new TimeoutException("StorageServer did not listen on port " + Port);
        }

        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                // Kill(true) ends the whole process tree: the dotnet host and anything it started.
                process.Kill(true);
                process.WaitForExit(30000);
            }
            // Disposes even a process that had already exited; the null lets Start run again.
            process?.Dispose();
            process = null;
        }

        /// <summary>An HTTPS client of this server, with the admin's or the given basic credentials.</summary>
        public HttpClient Client(string user = "admin", string password = AdminPassword)
        {
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
            // With a null user no Authorization header is sent, as in Start's probe; otherwise the
            // header is Basic with the base64 of "user:password" in UTF-8.
            var client = new HttpClient(handler) { BaseAddress = new Uri("https://127.0.0.1:" + Port), Timeout = TimeSpan.FromMinutes(2) };
            if (user != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        public void Dispose()
        {
            Stop();
            try
            {
                // Setting SS_TEST_KEEP to any value keeps the root; an IOException while deleting
                // is ignored, so disposal does not fail the test.
                if (Environment.GetEnvironmentVariable("SS_TEST_KEEP") == null)
                    Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        private static ProcessStartInfo StartInfo(string root, string[] args)
        {
            // Runs StorageServer.dll from the test's output folder through the dotnet host, with
            // the root as the working directory.
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = root,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "StorageServer.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // The child takes its settings and logs folders from these environment variables, so
            // each server, and each Run of it, uses only the folders under its root.
            info.Environment["SettingsFolder"] = Path.Combine(root, "settings");
            info.Environment["LogsFolder"] = Path.Combine(root, "logs");
            return info;
        }

        /// <summary>
        /// Makes the server's certificate with the README's script. The servers' own proxies check a
        /// certificate's chain, so the first one made is trusted for this user (the servers of one
        /// test run share it) and each later server gets a copy of it.
        /// </summary>
        private static void TrustCertificate(string settingsFolder)
        {
            lock (trustLock)
            {
                string target = Path.Combine(settingsFolder, "Server.pfx");
                // The first server runs the script into its own settings folder, keeps the .pfx
                // bytes and adds only the public certificate, without its private key, to the
                // user's root store.
                if (trusted == null)
                {
                    var script = new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                    script.ArgumentList.Add(Path.Combine(RepoRoot, "scripts", "storageserver-cert.sh"));
                    script.ArgumentList.Add(settingsFolder);
                    using (var run = Process.Start(script))
                    {
                        string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
                        run.WaitForExit();
                        // The script's combined output becomes the failure message.
                        Assert.True(run.ExitCode == 0, output);
                    }
                    pfx = File.ReadAllBytes(target);
                    trusted = X509CertificateLoader.LoadPkcs12(pfx, string.Empty);
                    using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(new X509Certificate2(trusted.Export(X509ContentType.Cert)));
                    }
                    // Removes the certificate from the store when the test process ends.
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Untrust();
                }
                else
                {
                    // Later servers get a byte copy of the same .pfx, so the one trusted
                    // certificate covers them all.
                    File.WriteAllBytes(target, pfx);
                }
            }
        }

        private static void Untrust()
        {
            // Any exception is swallowed, so the process exit handler never throws.
            try
            {
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(new X509Certificate2(trusted.Export(X509ContentType.Cert)));
                }
            }
            catch (Exception)
            {
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port; the listener is stopped
            // so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
