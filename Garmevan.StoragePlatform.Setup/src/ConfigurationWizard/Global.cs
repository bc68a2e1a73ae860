/*
 * Gives the configuration wizard's pages the installer's shared state and helpers under the
 * wizard's own Global name. Every member forwards to InstallationWizard.Global with the same
 * arguments and returns its result unchanged. The properties are expression-bodied, so each read
 * asks the installer again, and this class keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using Garmevan.StoragePlatform.Setup.InstallationWizard;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard {
    /// <summary>
    /// The members the configuration wizard's pages call on Global. The install options, command
    /// line and paths are the installer's own, held by InstallationWizard.Global, so both wizards
    /// read and change the same values.
    /// </summary>
    public static partial class Global {
        /// <summary>
        /// This is evaluated on each access, so each read gets whatever the installer's property
        /// returns at that moment.
        /// </summary>
        public static Dictionary<string, string> InstallOptions => InstallationWizard.Global.InstallOptions;

        public static Dictionary<string, string> CommandLineParams => InstallationWizard.Global.CommandLineParams;

        public static string AsExecutableName => InstallationWizard.Global.AsExecutableName;

        public static string SsExecutableName => InstallationWizard.Global.SsExecutableName;

        public static string SfxLocation => InstallationWizard.Global.SfxLocation;

        /// <summary>
        /// The installer's method decides which keys exist and what an unknown key gives back.
        /// </summary>
        public static string GetInstallOption(string key) {
            return InstallationWizard.Global.GetInstallOption(key);
        }

        public static void SetInstallOption(string key, string value) {
            InstallationWizard.Global.SetInstallOption(key, value);
        }

        public static void ClearInstallOption(string key) {
            InstallationWizard.Global.ClearInstallOption(key);
        }

        public static void TransferCommandLineParamToInstallOptions(string param) {
            InstallationWizard.Global.TransferCommandLineParamToInstallOptions(param);
        }

        public static IPathManager GetPaths() {
            return InstallationWizard.Global.GetPaths();
        }

        public static void VerifyDatabaseVersion() {
            InstallationWizard.Global.VerifyDatabaseVersion();
        }

        public static void CopySfxtoAs() {
            InstallationWizard.Global.CopySfxtoAs();
        }

        public static int PairCount(NameValueCollection bindings, string name, string value) {
            return InstallationWizard.Global.PairCount(bindings, name, value);
        }

        /// <summary>
        /// The defaults describe an error box with one OK button. The installer's method decides
        /// whether the message is logged or shown, and it receives res unchanged.
        /// </summary>
        public static void LogOrShowMessage(string msg, string caption = null, MessageBoxButton btn = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Error, MessageBoxResult res = MessageBoxResult.OK, Exception exception = null) {
            InstallationWizard.Global.LogOrShowMessage(msg, caption, btn, icon, res, exception);
        }
    }
}
