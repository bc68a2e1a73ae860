namespace Garmevan.StoragePlatform.Indexing.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The texts of this assembly, read from Properties/Resources.resx (no designer came with the
    /// part; this class has the shape a designer writes).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("Garmevan.StoragePlatform.Indexing.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Looks up a localized string similar to Backup directory does not exist: .
        /// </summary>
        internal static string Backup_directory_does_not_exist__ => ResourceManager.GetString("Backup_directory_does_not_exist__", Culture);

        /// <summary>
        /// Looks up a localized string similar to Backup is not in the appropriate format.
        /// </summary>
        internal static string Backup_is_not_in_the_appropriate_format => ResourceManager.GetString("Backup_is_not_in_the_appropriate_format", Culture);

        /// <summary>
        /// Looks up a localized string similar to Backup layouts can only be loaded from seekable streams.
        /// </summary>
        internal static string Backup_layouts_can_only_be_loaded_from_seekable_streams => ResourceManager.GetString("Backup_layouts_can_only_be_loaded_from_seekable_streams", Culture);

        /// <summary>
        /// Looks up a localized string similar to Backups directory does not exist: .
        /// </summary>
        internal static string Backups_directory_does_not_exist__ => ResourceManager.GetString("Backups_directory_does_not_exist__", Culture);

        /// <summary>
        /// Looks up a localized string similar to Corrupt layout file.
        /// </summary>
        internal static string Corrupt_Layout_file => ResourceManager.GetString("Corrupt_Layout_file", Culture);

        /// <summary>
        /// Looks up a localized string similar to Features in dictionary format require a minimum backup layout detail version of 2.
        /// </summary>
        internal static string Features_in_dictionary_format_require_a_minimum_backup_layout_detail_version_of_2 => ResourceManager.GetString("Features_in_dictionary_format_require_a_minimum_backup_layout_detail_version_of_2", Culture);

        /// <summary>
        /// Looks up a localized string similar to Hash list version 1 or 2 expected, not {0}.
        /// </summary>
        internal static string Hash_list_version_1_or_2_expected__not_x => ResourceManager.GetString("Hash_list_version_1_or_2_expected__not_x", Culture);

        /// <summary>
        /// Looks up a localized string similar to Invalid DataHash length.
        /// </summary>
        internal static string Invalid_DataHash_length => ResourceManager.GetString("Invalid_DataHash_length", Culture);

        /// <summary>
        /// Looks up a localized string similar to Invalid HashList signature.
        /// </summary>
        internal static string Invalid_HashList_signature => ResourceManager.GetString("Invalid_HashList_signature", Culture);

        /// <summary>
        /// Looks up a localized string similar to Invalid JSON.
        /// </summary>
        internal static string Invalid_JSON => ResourceManager.GetString("Invalid_JSON", Culture);

        /// <summary>
        /// Looks up a localized string similar to Invalid Path Hash length.
        /// </summary>
        internal static string Invalid_Path_Hash_length => ResourceManager.GetString("Invalid_Path_Hash_length", Culture);

        /// <summary>
        /// Looks up a localized string similar to Invalid backup date format: {0}.
        /// </summary>
        internal static string Invalid_backup_date_format___0_ => ResourceManager.GetString("Invalid_backup_date_format___0_", Culture);

        /// <summary>
        /// Looks up a localized string similar to Invalid index entry type: {0}.
        /// </summary>
        internal static string Invalid_index_entry_type_x => ResourceManager.GetString("Invalid_index_entry_type_x", Culture);

        /// <summary>
        /// Looks up a localized string similar to Invalid index file signature.
        /// </summary>
        internal static string Invalid_index_file_signature => ResourceManager.GetString("Invalid_index_file_signature", Culture);

        /// <summary>
        /// Looks up a localized string similar to Invalid index file version: {0}.
        /// </summary>
        internal static string Invalid_index_file_version_x => ResourceManager.GetString("Invalid_index_file_version_x", Culture);

        /// <summary>
        /// Looks up a localized string similar to Unknown client index entry type.
        /// </summary>
        internal static string Unknown_client_index_entry_type => ResourceManager.GetString("Unknown_client_index_entry_type", Culture);

        /// <summary>
        /// Looks up a localized string similar to Version 2 or higher backup layout detail require features in dictionary format.
        /// </summary>
        internal static string Version_2_or_higher_backup_layout_detail_require_features_in_dictionary_format => ResourceManager.GetString("Version_2_or_higher_backup_layout_detail_require_features_in_dictionary_format", Culture);

        /// <summary>
        /// Looks up a localized string similar to archived on .
        /// </summary>
        internal static string archived_on_ => ResourceManager.GetString("archived_on_", Culture);

        /// <summary>
        /// Looks up a localized string similar to backed up on .
        /// </summary>
        internal static string backed_up_on_ => ResourceManager.GetString("backed_up_on_", Culture);

        /// <summary>
        /// Looks up a localized string similar to rolled up to .
        /// </summary>
        internal static string rolled_up_to_ => ResourceManager.GetString("rolled_up_to_", Culture);
    }
}
