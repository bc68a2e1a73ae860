/*
 * Pulls the fields out of update file names that are already split on '_', with one extractor per
 * field and per update kind, each reading a fixed index of the split array. Prefixed fields go
 * through ExtractPrefixedPart and plain text fields through ValidateMinimumFieldLength. Numbers
 * are parsed with int.Parse and versions with Version.Parse, which throw on text that is not a
 * number or a version. Every version extractor delegates to ClientUpdates.ExtractVersion, which
 * reads the last field, so it works whatever the count of fields before it.
 */
using System;
using System.Linq;
using static Garmevan.StoragePlatform.Common.BackupClient.Update.ExtractUpdaterFileUtils;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    // The fields of the update file names, split on '_' (the loaders skip a file whose name does not
    // parse):
    //   client/clientupdate_<os>_<edition>_p<protocol>_j<jre>_b<brand compatibility>_v<version>.zip
    //   brand/brandupdate_<edition>_<brand id>_v<brand version>.zip
    //   java/<compatibility>/jre_<os>_<architecture>_<bitness>_v<package version>.zip
    //   client/converter_..._v<version>.jar|.json
    //   client/<protocol>/<version>/updater_v<version>.jar
    // A version is always the last field, after its prefix 'v'.

    public partial class ClientUpdates
    {
        private partial class LoaderHelper
        {
            private static int ExtractProtocolVersion(in string[] splitFileNameArray)
            {
                // Counting from the leading "clientupdate" field, index 3 is the protocol field:
                // in clientupdate_win_pro_p7_..., it holds "p7", whose number after the 'p' must
                // parse as an int.
                return int.Parse(ExtractPrefixedPart("ProtocolVersion", 'p', 2, splitFileNameArray[3]));
            }

            private static string ExtractJreCompatibilityImpl(in string[] splitFileNameArray)
            {
                // Index 4 holds "j<jre>", and the result stays text rather than being parsed as a
                // number.
                return ExtractPrefixedPart("JreCompatibility", 'j', 2, splitFileNameArray[4]);
            }

            private static int ExtractBrandCompatibility(in string[] splitFileNameArray)
            {
                // Index 5 holds "b<brand compatibility>", read with prefix 'b' and parsed as an
                // int.
                return int.Parse(ExtractPrefixedPart("BrandCompatibility", 'b', 2, splitFileNameArray[5]));
            }

            private static Version ExtractClientVersion(in string[] splitFileNameArray)
            {
                return ExtractVersion(splitFileNameArray);
            }
        }

        internal static Version ExtractVersion(in string[] splitFileNameArray)
        {
            // Last() is used rather than a fixed index because updater_v<version> has two fields,
            // a client update name seven, and a converter name any number. Version.Parse accepts
            // two to four numeric parts and throws on other text.
            return Version.Parse(ExtractPrefixedPart("Version", 'v', 4, splitFileNameArray.Last()));
        }
    }

    public partial class BrandUpdates
    {
        private static string ExtractBrandId(in string[] splitFileNameArray)
        {
            // Index 2 comes after "brandupdate" and the edition.
            return ValidateMinimumFieldLength("BrandId", 1, splitFileNameArray[2]);
        }

        private static Version ExtractBrandVersion(in string[] splitFileNameArray)
        {
            return ClientUpdates.ExtractVersion(splitFileNameArray);
        }
    }

    public partial class JreUpdates
    {
        private partial class LoaderHelper
        {
            private static string ExtractOperatingSystem(in string[] splitFileNameArray)
            {
                return ValidateMinimumFieldLength("OperatingSystem", 1, splitFileNameArray[1]);
            }

            private static string ExtractArchitecture(in string[] splitFileNameArray)
            {
                return ValidateMinimumFieldLength("Architecture", 1, splitFileNameArray[2]);
            }

            private static int ExtractBitness(in string[] splitFileNameArray)
            {
                // Bitness has no prefix and is parsed directly: in jre_win_x64_64_v..., index 3 is
                // "64".
                return int.Parse(splitFileNameArray[3]);
            }

            private static Version ExtractJavaPackageVersion(in string[] splitFileNameArray)
            {
                return ClientUpdates.ExtractVersion(splitFileNameArray);
            }
        }
    }

    public partial class ConverterUpdates
    {
        private partial class LoaderHelper
        {
            private static Version ExtractClientVersion(in string[] splitFileNameArray)
            {
                return ClientUpdates.ExtractVersion(splitFileNameArray);
            }
        }
    }

    public partial class UpdaterUpdates
    {
        private static Version ExtractClientVersion(in string[] splitFileNameArray)
        {
            return ClientUpdates.ExtractVersion(splitFileNameArray);
        }
    }
}
