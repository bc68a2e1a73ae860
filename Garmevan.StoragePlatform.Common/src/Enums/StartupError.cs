/*
 * Server startup results, each carrying a Description whose text is an underscore-joined key. OK
 * is 0 and so the default, so an unset value reports no error. Values run from 0 to 10, then 14 to
 * 22, then a single far-off code.
 */
using System.ComponentModel;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum StartupError
  {
    [System.ComponentModel.Description("OK")]
    OK = 0, // No error

    [System.ComponentModel.Description("No_data_drive_defined")]
    DataDriveError = 1,

    [System.ComponentModel.Description("No_Password_Error")]
    NoPasswordError = 2,

    [System.ComponentModel.Description("SSL_certificate_files_missing")]
    SSLFilesMissing = 3,

    [System.ComponentModel.Description("Wrong_SSL_password")]
    WrongSSLPassword = 4,

    [System.ComponentModel.Description("Port_Error")]
    PortError = 5,

    [System.ComponentModel.Description("Service_Hosting_Error")]
    PortErrorSSL = 6,

    [System.ComponentModel.Description("No_activation")]
    NoActivation = 7,

    [System.ComponentModel.Description("Corrupted_activation")]
    CorruptedActivation = 8,

    [System.ComponentModel.Description("Invalid_activation_data")]
    InvalidActivation = 9,

    [System.ComponentModel.Description("Activation_license_has_expired")]
    ExpiredActivation = 10,

    /// <summary>
    /// Values jump here from 10 to 14, so no member takes 11, 12 or 13. A cast from one of those
    /// ints gives an unnamed value.
    /// </summary>
    [Description("Cannot_write_to_data_drive_check_permissions")]
    DataDriveNoWriteAccess = 14,

    [Description("Cannot_write_to_log_directory_check_permissions")]
    LogFilesNoWriteAccess = 15,

    [Description("Database_server_not_available")]
    DataBaseNotAvailable = 16,

    [Description("ReportServer_Database_server_not_available")]
    RSDataBaseNotAvailable = 17,

    [Description("Version_6_activation_needed")]
    Version5ActivationNeeded = 18,

    [System.ComponentModel.Description("Your_SSL_certificate_is_not_valid")]
    SSLCertificateInvalid = 19,

    [System.ComponentModel.Description("The_Garmevan_Activation_server_is_not_available")]
    LSServerNotAvailable = 20,

    [System.ComponentModel.Description("The_unique_activation_key_is_not_set_in_your_settings_xml_file")]
    NoActivationKey = 21,

    /// <summary>
    /// Unlike the other keys, this Description is written with spaces instead of underscores.
    /// </summary>
    [System.ComponentModel.Description("This edition is not compaible with the current instalation")]
    InvalidEdition = 22,

      /// <summary>
      /// Unknown stands apart at 1066. KeyNotSet, which follows it with no value of its own, is
      /// therefore 1067.
      /// </summary>
      [System.ComponentModel.Description("Unknown_error_has_occurred_please_see_log_file_for_more_information")]
      Unknown = 1066,
    // Members used by the servers' code.
    KeyNotSet

  }
}
