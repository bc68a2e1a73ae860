/*
 * Provides the configuration wizard's shared globals: the brand name, a settings root under the
 * common application data folder, the running version, and helpers that write default data and
 * install folders into the InstallationWizard install options. GetPreviousInstallLocation looks
 * for an existing installation with two ServiceLocator searches, then falls back to a default
 * folder under Program Files. KeyTextMask reshapes typed letters and digits into a fixed mask
 * pattern. NumberTextMask keeps only digits.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Renvinex.Utilities.Strings;
using System.Windows;
using System.Windows.Interop;
using System.Xml;
using CookComputing.XmlRpc;
using Garmevan.StoragePlatform.Setup.SharedCode;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard.Properties;
using ServiceLocator = Garmevan.StoragePlatform.Common.ServiceLocator;
using Formatting = Renvinex.Utilities.Strings.Formatting;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard {
    public static partial class Global {
        public const string BrandName = "Garmevan Pro";

        /// <summary>
        /// Computed once when the type loads, for example ...\ProgramData\Garmevan Pro.
        /// </summary>
        public static readonly string SettingsRoot = Formatting.CombinePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), BrandName);

        public static Version CurrentVersion { get; }

        /// <summary>
        /// Each radio branch in ControlAdvancedScenarios.OnNext sets this back to false.
        /// </summary>
        public static bool AsRecovery = false;

        public static Version UpgradingFrom { get; set; }


        static Global() {
            // Copied once in the static constructor, so it cannot change while the process runs.
            CurrentVersion = Garmevan.StoragePlatform.Common.Globals.Version;
        }

        public static void SetDefaultDataFolder() {
            // The path is built from Resources.BrandCompanyName and the SS_SERVICE_NAME install
            // option, not from BrandName. It then overwrites DATAFOLDER.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                            Path.DirectorySeparatorChar + Resources.BrandCompanyName + Path.DirectorySeparatorChar +
                            InstallationWizard.Global.GetInstallOption("SS_SERVICE_NAME") +
                            Path.DirectorySeparatorChar + "Data";
            InstallationWizard.Global.SetInstallOption("DATAFOLDER", folder);
        }

        public static void SetDefaultInstallFolder() {
            const string key = "INSTALLFOLDER";
            string value = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                           Path.DirectorySeparatorChar + Resources.BrandCompanyName + Path.DirectorySeparatorChar + "Storage Platform";
            InstallationWizard.Global.SetInstallOption(key, value);
        }

        //get the Install path
        internal static string GetPreviousInstallLocation() {

            // The AS executable is searched first, so its path wins if both services exist.
            // DoEvents is passed to the locator as its callback.
            var sl = new Garmevan.StoragePlatform.Common.ServiceLocator(InstallationWizard.Global.AsExecutableName, System.Windows.Forms.Application.DoEvents);
            sl.Locate();
            if (sl.Found) {
                return sl.ServicePath;
            }

            sl = new Garmevan.StoragePlatform.Common.ServiceLocator(InstallationWizard.Global.SsExecutableName, System.Windows.Forms.Application.DoEvents);
            sl.Locate();
            if (sl.Found) {
                return sl.ServicePath;
            }

            //check the default location for something
            string lastResort = Formatting.CombinePaths(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), BrandName, "Storage Platform");
            return !Directory.Exists(lastResort) ? null : lastResort;
        }
    }

    class KeyTextMask {
        private string mask;
        private bool toLower;

        public KeyTextMask(string mask, bool toLower) {
            this.mask = mask;
            this.toLower = toLower;
        }

        /// <summary>
        /// Keeps letters and digits. A hyphen survives only when the mask holds a hyphen at the
        /// same index of the raw input: with mask "____-____", the '-' in "abcd-efgh" sits at index
        /// 4 and is kept. Extra characters earlier in the input shift this alignment.
        /// </summary>
        protected string FilterInput(string text) {
            string filtered = "";

            for (int i = 0; i < text.Length; i++) {
                if (Char.IsLetterOrDigit(text[i])) {
                    filtered += text[i];
                } else if ((text[i] == '-') && (i < mask.Length) && (mask[i] == '-')) {
                    filtered += "-";
                }
            }

            return filtered;
        }

        /// <summary>
        /// Each '_' slot takes the next filtered character, lowercased if toLower is set. Any other
        /// mask character is written literally and consumes the input character only if the two
        /// match. The walk stops when the input runs out, and input beyond the mask is dropped.
        /// Example: mask "___-___" with "AB1C2" and toLower gives "ab1-c2", because 'C' does not
        /// match '-'.
        /// </summary>
        public string Parse(string text) {
            int idx = 0;
            string formatted = "";
            text = FilterInput(text);

            foreach (char c in mask.ToCharArray()) {
                if (idx >= text.Length) {
                    break;
                }

                if (c == '_') {
                    if (toLower) {
                        formatted += text[idx++].ToString().ToLowerInvariant();
                    } else {
                        formatted += text[idx++];
                    }
                } else {
                    if (c == text[idx]) {
                        idx++;
                    }

                    formatted += c;
                }
            }

            return formatted;
        }
    }

    class NumberTextMask {
        private static string FilterInput(string text) {
            // Concatenates only the characters Char.IsDigit accepts, e.g. "12-34a" becomes "1234".
            return text.Where(Char.IsDigit).Aggregate("", (current, t) => current + t);
        }

        public string Parse(string text) {
            return FilterInput(text);
        }
    }
}
