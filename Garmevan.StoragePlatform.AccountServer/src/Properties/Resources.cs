using System.Globalization;
using System.Resources;

namespace Garmevan.StoragePlatform.AccountServer.Properties
{
    /// <summary>The account server's strings (Resources.resx beside this file).</summary>
    public class Resources
    {
        private static ResourceManager resourceManager;

        /// <summary>The resource manager of these strings.</summary>
        public static ResourceManager ResourceManager => resourceManager ??= new ResourceManager("Garmevan.StoragePlatform.AccountServer.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>The culture the strings are looked up for (null: the current UI culture).</summary>
        public static CultureInfo Culture { get; set; }

        /// <summary>Looks up a localized string similar to An email address must be provided when creating a tenant user.</summary>
        public static string An_email_address_must_be_provided_when_creating_a_tenant_user => ResourceManager.GetString("An_email_address_must_be_provided_when_creating_a_tenant_user", Culture);

        /// <summary>Looks up a localized string similar to Malformed JSON body.</summary>
        public static string Malformed_Json_body => ResourceManager.GetString("Malformed_Json_body", Culture);

        /// <summary>Looks up a localized string similar to ErasureId invalid or missing.</summary>
        public static string ErasureId_invalid_or_missing => ResourceManager.GetString("ErasureId_invalid_or_missing", Culture);

        /// <summary>Looks up a localized string similar to Data erasures not supported.</summary>
        public static string DataErasures_not_supported => ResourceManager.GetString("DataErasures_not_supported", Culture);

        /// <summary>Looks up a localized string similar to ErasureId not on server.</summary>
        public static string ErasureId_not_on_server => ResourceManager.GetString("ErasureId_not_on_server", Culture);

        /// <summary>Looks up a localized string similar to OTP is not valid.</summary>
        public static string OTP_is_not_valid => ResourceManager.GetString("OTP_is_not_valid", Culture);

        /// <summary>Looks up a localized string similar to POST BODY is required.</summary>
        public static string POST_body_is_required => ResourceManager.GetString("POST_body_is_required", Culture);

        /// <summary>Looks up a localized string similar to One-time password transaction ID is required.</summary>
        public static string Transaction_ID_is_required => ResourceManager.GetString("Transaction_ID_is_required", Culture);

        /// <summary>Looks up a localized string similar to Only Backup Groups can be obtained through this API.</summary>
        public static string Only_Backup_Groups_can_be_obtained_through_this_API => ResourceManager.GetString("Only_Backup_Groups_can_be_obtained_through_this_API", Culture);

        /// <summary>Looks up a localized string similar to Password complexity rules are not met.</summary>
        public static string Password_complexity_rules_are_not_met => ResourceManager.GetString("Password_complexity_rules_are_not_met", Culture);

        /// <summary>Looks up a localized string similar to Password is required.</summary>
        public static string Password_is_required => ResourceManager.GetString("Password_is_required", Culture);

        /// <summary>Looks up a localized string similar to TenantId is not valid.</summary>
        public static string TenantId_is_not_valid => ResourceManager.GetString("TenantId_is_not_valid", Culture);

        /// <summary>Looks up a localized string similar to Tenant user password can only be set through the IMS.</summary>
        public static string Tenant_user_password_can_only_be_set_through_the_ims => ResourceManager.GetString("Tenant_user_password_can_only_be_set_through_the_ims", Culture);

        /// <summary>Looks up a localized string similar to Tenant with id {0} not found.</summary>
        public static string Tenant_with_id_x_not_found => ResourceManager.GetString("Tenant_with_id_x_not_found", Culture);

        /// <summary>Looks up a localized string similar to The authenticated {0} does not have a Backup Group assigned.</summary>
        public static string The_authenticated__0__does_not_have_a_Backup_Group_assigned => ResourceManager.GetString("The_authenticated__0__does_not_have_a_Backup_Group_assigned", Culture);

        /// <summary>Looks up a localized string similar to The password field is required.</summary>
        public static string The_password_field_is_required => ResourceManager.GetString("The_password_field_is_required", Culture);

        /// <summary>Looks up a localized string similar to The password field must have a minimum length of 8.</summary>
        public static string The_password_field_must_have_a_minimum_length_of_8 => ResourceManager.GetString("The_password_field_must_have_a_minimum_length_of_8", Culture);

        /// <summary>Looks up a localized string similar to The server {0} does not exist.</summary>
        public static string The_server_x_does_not_exist => ResourceManager.GetString("The_server_x_does_not_exist", Culture);

        /// <summary>Looks up a localized string similar to User is already assigned to a tenant.</summary>
        public static string User_is_already_assigned_to_a_tenant => ResourceManager.GetString("User_is_already_assigned_to_a_tenant", Culture);

        /// <summary>Looks up a localized string similar to User with a custom role may not change another user's role.</summary>
        public static string User_with_a_custom_role_may_not_change_another_user_s_role => ResourceManager.GetString("User_with_a_custom_role_may_not_change_another_user_s_role", Culture);
    }
}
