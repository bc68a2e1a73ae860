/*
 * Runs the storage server host and its command-line tools, and stores installer-supplied settings.
 * Main builds a dependency-injection provider and opens one scope. It stores the scope's provider
 * in the static field, then passes control to the base class's Execute. The scope and provider are
 * disposed as soon as Execute returns, so the field is only usable while Execute is running. The
 * overrides supply the base class with its settings object, communication setup, server manager
 * and save step; tool switches go through HandleCustomParameters, and installer values go through
 * Configure, which always ends by saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServerProtocol;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServerService
{
    /// <summary>
    /// Windows service host of the storage server and its command-line tools. Main builds the
    /// dependency container first, so the Init overrides resolve services from the scope held in
    /// _serviceProvider; HandleCustomParameters ties each tool switch to its method.
    /// </summary>
    public partial class StorageServerService : SPService
    {
        /// <summary>
        /// Set once in Main to the scope's provider rather than the root provider, so both Init
        /// overrides resolve from that one scope; it still refers to the disposed scope after
        /// Main's using blocks end.
        /// </summary>
        private static IServiceProvider _serviceProvider;
        private System.ComponentModel.IContainer components;

        public StorageServerService()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The value Execute returns becomes the process exit code; the using blocks dispose the
        /// scope first and then the provider, after Execute has returned.
        /// </summary>
        public static int Main(string[] args)
        {
            using (var serviceProvider = CreateServiceProvider())
            using (var scope = serviceProvider.CreateScope())
            {
                // This must be assigned before Execute is called, because the overrides below read
                // it. While it is still null, InitIncomingComms and InitServerManager would throw
                // NullReferenceException.
                _serviceProvider = scope.ServiceProvider;

                return Execute(typeof(StorageServerService), args);
            }
        }

        /// <summary>
        /// Returns the concrete ServiceProvider rather than IServiceProvider so that Main can
        /// dispose it. BuildServiceProvider is called without options, so the library's default of
        /// no scope validation applies.
        /// </summary>
        static ServiceProvider CreateServiceProvider()
        {
            var collection = new ServiceCollection();
            collection.AddStorageServerServices();
            return collection.BuildServiceProvider();
        }

        /// <summary>
        /// Reads SSGlobals.Settings on every get without caching it here. HandleCustomParameters
        /// reads this property once to force the settings to load before any tool runs.
        /// </summary>
        protected override CommonSettings Settings
        {
            get { return SSGlobals.Settings; }
        }

        /// <summary>
        /// Unlike the two overrides below, this does not use the service provider, so it does not
        /// depend on Main having set _serviceProvider.
        /// </summary>
        protected override void InitOutgoingComms()
        {
            SSProxyFactory.RegisterProxyFactory();
        }

        /// <summary>
        /// GetRequiredService throws InvalidOperationException when SSCommsManager is not
        /// registered, so a missing registration fails at startup rather than returning null.
        /// </summary>
        protected override SPCommsManager InitIncomingComms()
        {
            return _serviceProvider.GetRequiredService<SSCommsManager>();
        }

        /// <summary>
        /// The server manager is resolved from the same scope as the comms manager, so any scoped
        /// registrations they share are single instances.
        /// </summary>
        protected override ISPServerManager InitServerManager()
        {
            return _serviceProvider.GetRequiredService<SSManager>();
        }

        /// <summary>
        /// Configure calls this as its final step, so it runs after every installer value has been
        /// applied, including values that failed.
        /// </summary>
        protected override void SaveSettings()
        {
            SSGlobals.CreateSettings();
        }

        /// <summary>
        /// The base usage is printed first, followed by the server's switches. Short entries put
        /// their description on the same line after tabs, while long switch specifications use
        /// "\r\n\t\t" to move the description onto its own indented line. Some descriptions come
        /// from the resource file and others are literal strings.
        /// </summary>
        protected override void WriteCommandLineUsage()
        {
            base.WriteCommandLineUsage();
            Console.WriteLine("-AccountDir=<F>\t\t" + Properties.Resources.Specifies_the_account_guid_folder_F_used_by_other_parameters);
            Console.WriteLine("-Key=<K>\t\t" + Properties.Resources.Specifies_the_encryption_key_used_by_other_parameters);
            Console.WriteLine("-File=<R>\t\t" + Properties.Resources.Specifies_the_full_or_relative_file_name_used_by_other_parameters);
            Console.WriteLine("-GetFileInfo [-ClientFile=<C>] [-ExportChain=<D>] [-ExportDate=<yyyyMMddHHmmss|all>] [-Filtered]" + "\r\n\t\t" + Properties.Resources.Gets_information_about_all_files_partially_matching_file_R_within_backup_indexes);
            Console.WriteLine("-DumpChain [-Hash=<H> -Size=<S>] [-ExportChain=<D>] [-CheckCrc=1]" + "\r\n\t\t" + Properties.Resources.Gets_information_about_a_patch_chain_ending_in_the_file_completely_matching_file_R);
            Console.WriteLine("-RestoreTo -Output=<O> [-Hash=<H> -Size=<S>] [-WholeChain=false]" + "\r\n\t\t" + Properties.Resources.Extracts_the_file_R);
            Console.WriteLine("-DumpDataIndex[=<DataIndexFile>] [-Stats]" + "\r\n\t\t" + Properties.Resources.Displays_the_contents_of_the_data_index_Requires_AccountDir_and_Key);
            Console.WriteLine("-DumpBackupIndex -File=<Index> [-V[erbose]] [-M[eta]] [-P[aged]] [-CreateFolders] [-CreateFiles] [-Target=<D>] [-Filter=<W>]" + "\r\n\t\t" + Properties.Resources.Displays_the_contents_of_a_client_backup_index);
            Console.WriteLine("-DumpLayout -File=<Layout>" + "\r\n\t\t" + "Displays the contents of a backup layout");
            Console.WriteLine("-IndexDiff -OldFile=<Index> -NewFile=<Index> [-CaseSensitive=true|false] [-P[aged]]" + "\r\n\t\t" + "Lists new and patch files in the new backup index");
            Console.WriteLine("-BriefCase" + "\r\n\t\t" + "Lists the files in the account's briefcase index");
            Console.WriteLine("-DumpSmallFiles [-V[erbose]] [-File=<Prefix>]" + "\r\n\t\t" + "Displays the contents of the small file container");
            Console.WriteLine("-ConvertData" + "\r\n\t\t" + "Converts the account's data in this process");
            Console.WriteLine("-VerifySnapshot" + "\r\n\t\t" + Properties.Resources.Verify_the_integrity_of_a_snapshot_Requires_AccountDir_and_Key);
            Console.WriteLine("-SendBackupSnapshot -Account=<Guid> -Server=<ip:port>" + "\r\n\t\t" + "Send the Backup Snapshot to the specified server");
            Console.WriteLine("-LinkDataFilesToGlobal [-ReportOnly]" + "\r\n\t\t" + "Links the account's data files with the .Global folder");
            Console.WriteLine("-FixPadding" + "\r\n\t\t" + "Fixes padding errors on legacy data files (emergency use only)");
            Console.WriteLine("-PatchIndex -IndexFile=<Index> -PatchFile=<Patch> -Output=<O>" + "\r\n\t\t" + "Patches an index file with a patch file");
            Console.WriteLine("-UpdateSettings -DataDir=<D> <Settings|LocalSettings>.<Setting>=<Value> [-FILTER:<Settings|LocalSettings>.<Setting>=<Filter>]" + "\r\n\t\t" + Properties.Resources.Update_multiple_account_settings_files);
            Console.WriteLine("-DelEmptyDir" + "\r\n\t\t" + Properties.Resources.Deletes_all_empty_folders_within_folder_F);
            Console.WriteLine("-MakeLinks -Input=<I> -Output=<O> [-Verbose]" + "\r\n\t\t" + Properties.Resources.Creates_a_mirror_copy_of_folder_Input_in_folder_Output__using_hard_links);
            Console.WriteLine("-ApplyPatch -Base=<B> -Patch=<P> -Output=<O> [-BaseIsCompressed] [-PatchIsCompressed]" + "\r\n\t\t" + Properties.Resources.Applies_the_file_Patch_to_the_file_Base_and_saves_it_to_file_specified_by_Output);
            Console.WriteLine("-Compress -Input=<I> -Output=<O> -Format=<F> [-Cached] [-AsyncRead] [-AsyncWrite] [-Threads=<N>] [-ChunkSize=<N>]" + "\r\n\t\t" + "Compresses a file");
            Console.WriteLine("-Decompress -Input=<I> -Output=<O>" + "\r\n\t\t" + "Decompresses a file");
            Console.WriteLine("-HashFile=<F> [-BlockSize=<N>] [-SHA256|-SHA1|-CRC]" + "\r\n\t\t" + "Hashes a file, and each block when BlockSize is given");
            Console.WriteLine("-DiffFile -File1=<F> -File2=<F> [-BlockSize=<N>] [-Hash]" + "\r\n\t\t" + "Compares two files block by block");
            Console.WriteLine("-PatchFile -File1=<F> -File2=<F> -Target=<T> [-BlockSize=<N>] [-Window=<N>]" + "\r\n\t\t" + "Writes a patch of File2 against File1");
            Console.WriteLine("-BenchBackup -Server=<host[:port]|Null> [-Account=<Guid>|-Password=<P>] [-Time=<S>] [-BufferSize=<N>] [-UseSSL]" + "\r\n\t\t" + "Benchmarks a backup upload");
            Console.WriteLine("-BenchCompression -Format=<F> [-Input=Random|<File>] [-Threads=<N>] [-ChunkSize=<N>] [-Time=<S>]" + "\r\n\t\t" + "Benchmarks compression");
            Console.WriteLine("-BenchDisk=<Folder> [-Time=<S>] [-Size=<GB>]" + "\r\n\t\t" + "Benchmarks disk writes and reads");
            Console.WriteLine("-BenchCrc, -BenchMd5, -BenchSha1, -BenchSha256" + "\r\n\t\t" + "Benchmarks a hash algorithm");
            Console.WriteLine("-BenchAESEncryption, -BenchAESDecryption [-GCM|-ECB]" + "\r\n\t\t" + "Benchmarks AES");
            Console.WriteLine("-BenchBlowfishEncryption, -BenchBlowfishDecryption" + "\r\n\t\t" + "Benchmarks Blowfish");
        }

        /// <summary>
        /// Returns true when the base class or at least one block below handled a switch. A tool
        /// that only prints an error message still counts as handled.
        /// </summary>
        protected override bool HandleCustomParameters(CommandLineContext context)
        {
            // Several switches can be given in one run; each block below runs independently.
            var paramHandled = base.HandleCustomParameters(context);

            // The tools read the server's settings (Globals.BaseSettings), which SSGlobals loads on its first use.
            _ = Settings;

            // The indexer yields null for a missing value, as the null checks below rely on. Both
            // values are read once and shared by every tool in this run.
            string accountDir = context.Parameters["AccountDir"];
            string userKey = context.Parameters["Key"];
            // The key is computed even for tools that never use it. GetFileInfo treats a null
            // dataKey as "no valid key" and prints a message instead of running.
            byte[] dataKey = VerifyUserKey(userKey, accountDir);

            if (context.Parameters.ContainsKey("GetFileInfo"))
            {
                // When accountDir is null, settingsFile is null too, and File.Exists(null) returns
                // false rather than throwing, so the error message is printed.
                string settingsFile = accountDir == null ? null : Formatting.CombinePath(accountDir, "Settings.txt");
                // The generation read from the account's Settings.txt selects the reader. For
                // example, Generation 2 goes to GetFileInfoGen1, and Generation 3 or higher goes
                // to GetFileInfoGen3.
                if (dataKey == null || !File.Exists(settingsFile))
                    Console.WriteLine(Properties.Resources.A_valid_account_folder_and_encryption_key_are_required);
                else if (new AccountSettings(settingsFile).Generation < 3)
                    GetFileInfoGen1(context, accountDir, dataKey);
                else
                    GetFileInfoGen3(context, accountDir, dataKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("DumpChain"))
            {
                DumpChain(context, dataKey, accountDir);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("RestoreTo"))
            {
                RestoreTo(context, accountDir, dataKey, context.Parameters["Output"]);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("DumpDataIndex"))
            {
                DumpDataIndex(context, accountDir, dataKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("DumpBackupIndex"))
            {
                DumpBackupIndex(context, dataKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("DumpLayout"))
            {
                // DumpLayout is the only tool here that receives both the raw user key and the
                // derived data key.
                DumpLayout(context, userKey, dataKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("IndexDiff"))
            {
                IndexDifference(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BriefCase"))
            {
                BriefCase(accountDir, dataKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("DumpSmallFiles"))
            {
                DumpSmallFiles(context, accountDir);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("ConvertData"))
            {
                ConvertData(context, accountDir, dataKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("VerifySnapshot"))
            {
                // VerifySnapshot and SendBackupSnapshot are passed the raw userKey rather than
                // dataKey.
                VerifySnapshotImport(accountDir, userKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("SendBackupSnapshot"))
            {
                SendBackupSnapshot(context, accountDir, userKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("LinkDataFilesToGlobal"))
            {
                // The ReportOnly switch is passed as a flag based only on whether it is present;
                // any value it carries is ignored.
                LinkDataFilesToGlobal(accountDir, context.Parameters.ContainsKey("ReportOnly"));
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("FixPadding"))
            {
                FixPadding(dataKey, accountDir);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("PatchIndex"))
            {
                PatchIndex(context, dataKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("UpdateSettings"))
            {
                UpdateSettings(context, userKey);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("DelEmptyDir"))
            {
                DelEmptyDir(accountDir);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("MakeLinks"))
            {
                MakeLinks(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("ApplyPatch"))
            {
                ApplyPatch(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("Compress"))
            {
                Compress(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("Decompress"))
            {
                Decompress(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("HashFile"))
            {
                HashFile(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("DiffFile"))
            {
                DiffFile(context);
                paramHandled = true;
            }
            // PatchIndex takes -PatchFile=<Patch> as one of its arguments. Without this check, a
            // PatchIndex run would also start the PatchFile tool with that argument.
            if (context.Parameters.ContainsKey("PatchFile") && !context.Parameters.ContainsKey("PatchIndex"))
            {
                PatchFile(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchBackup"))
            {
                BenchBackup(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchCompression"))
            {
                BenchCompression(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchDisk"))
            {
                // A value given as -BenchDisk=<Folder> takes precedence. A bare -BenchDisk falls
                // back to the -AccountDir folder, and it gets null when neither is given.
                BenchDisk(context, context.Parameters["BenchDisk"] ?? accountDir);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchCrc"))
            {
                BenchCrc();
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchMd5"))
            {
                BenchMd5();
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchSha1"))
            {
                BenchSha1();
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchSha256"))
            {
                BenchSha256();
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchAESEncryption"))
            {
                BenchAESEncryption(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchAESDecryption"))
            {
                BenchAESDecryption(context);
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchBlowfishEncryption"))
            {
                BenchBlowfishEncryption();
                paramHandled = true;
            }
            if (context.Parameters.ContainsKey("BenchBlowfishDecryption"))
            {
                BenchBlowfishDecryption();
                paramHandled = true;
            }

            // This is false only when neither the base class nor any block above recognised a
            // switch.
            return paramHandled;
        }

        /// <summary>
        /// Applies the installer's parameters to the settings, then always saves. Each setting has
        /// its own try, so one bad value is reported and the rest are still applied.
        /// </summary>
        protected override void Configure(CommandLineContext context)
        {
            // Each setting writes its label with Console.Write and its result with WriteLine, so
            // the label and "<<OK>>" or "<<Failed>>" share one console line. On failure, the
            // exception text appears before the failure line.
            try
            {
                if (context.Parameters.ContainsKey("ADMINPASSWORD"))
                {
                    Console.Write("Setting admin password");
                    // AdminPass is assigned with AllowProtectedSet raised, and the flag is then
                    // lowered so that later assignments run with it false.
                    SSGlobals.Settings.AllowProtectedSet = true;
                    SSGlobals.Settings.AdminPass = context.Parameters["ADMINPASSWORD"];
                    SSGlobals.Settings.AllowProtectedSet = false;
                    Console.WriteLine("...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine("Setting admin password...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("DATAFOLDER"))
                {
                    string dataFolder = context.Parameters["DATAFOLDER"];
                    Console.Write("Setting data folder to " + dataFolder);
                    // DATAFOLDER is the first storage volume; the others stay.
                    var volumes = new List<string>(SSGlobals.Settings.StorageVolumes ?? new string[0]);
                    if (volumes.Count > 0)
                        volumes[0] = dataFolder;
                    else
                        volumes.Add(dataFolder);
                    // The whole array is assigned back rather than edited in place, so the
                    // settings object receives the new array through its setter.
                    SSGlobals.Settings.StorageVolumes = volumes.ToArray();
                    Console.WriteLine("...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine("Setting data folder...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("SSPUBLICIP"))
                {
                    // The raw value is passed to CSV.CSVtoList and the result replaces PublicIp.
                    // Unlike the other settings, the label is written only after this assignment
                    // succeeds, so a failure prints just the exception and the failure line.
                    SSGlobals.Settings.PublicIp = CSV.CSVtoList<string>(context.Parameters["SSPUBLICIP"]);
                    Console.WriteLine("Setting public IP addresses to " + context.Parameters["SSPUBLICIP"] + "...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine("Setting public IP addresses...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("SSPUBLICPORT"))
                {
                    Console.Write("Setting public port to " + context.Parameters["SSPUBLICPORT"]);
                    // ushort.TryParse accepts 0 to 65535. Values such as "70000" or "abc" print
                    // "<<Failed>>" without an exception and leave PublicPort unchanged, while "0"
                    // is accepted.
                    if (ushort.TryParse(context.Parameters["SSPUBLICPORT"], out ushort newPort))
                    {
                        SSGlobals.Settings.PublicPort = newPort;
                        Console.WriteLine("...<<OK>>");
                    }
                    else
                    {
                        Console.WriteLine("...<<Failed>>");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine("Setting public port...<<Failed>>");
            }

            // Saving happens even when no installer parameter was given or some of them failed. An
            // exception from SaveSettings is not caught here and propagates to the caller after
            // "Saving settings to" has been written.
            Console.Write("Saving settings to " + SettingsManager.SettingsFilePath);
            this.SaveSettings();
            Console.WriteLine("...<<OK>>");
        }
    }
}
