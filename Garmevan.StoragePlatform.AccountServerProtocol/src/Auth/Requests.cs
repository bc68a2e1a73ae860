/*
 * Groups the request bodies and a header helper used by the auth controllers. Each nested class
 * maps wire names to properties through BindProperty, JsonProperty or a form collection. Each one
 * is checked either by data-annotation rules during model binding or by an explicit Validate
 * method that returns a message. OtpRequestUtils reads the transaction ID, which ties a password
 * change to a verified OTP, from the Bearer token of the request.
 */
using System;
using System.Collections.Specialized;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Renvinex.Utilities.Strings;
using Formatting = Renvinex.Utilities.Strings.Formatting;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth
{
   public class Requests
   {
      public class TenantBasicAuthLoginRequest
      {
         public string Username { get; set; }

         public string Password { get; set; }

         [BindProperty(Name = "app_id")]
         public string ApplicationId { get; set; }

         [BindProperty(Name = "ims_client_id")]
         public string ImsClientId { get; set; }

         [BindProperty(Name = "ims_client_secret")]
         public string ImsClientSecret { get; set; }

         [BindProperty(Name = "ims_url")]
         public string ImsUrl { get; set; }

         [BindProperty(Name = "ims_extra_options")]
         public string ImsExtraOptions { get; set; }

         /// <summary>
         /// Checks run in order, and the first failure sets message and returns false; on success
         /// message is null. Username uses IsNullOrEmpty, so a whitespace-only name passes.
         /// </summary>
         public bool Validate(bool requirePassword, out string message)
         {
            if (Formatting.IsNullOrEmpty(Username))
            {
               message = "Username is required";
               return false;
            }

            if (requirePassword && Formatting.IsNullOrEmpty(Password))
            {
               message = Garmevan.StoragePlatform.AccountServer.Properties.Resources.Password_is_required;
               return false;
            }

            // Supplying any IMS value makes ims_client_id and ims_url both mandatory. For example,
            // a request with only ims_extra_options set fails, while one with ims_client_id and
            // ims_url but no secret passes.
            if (!Formatting.IsNullOrWhiteSpace(ImsClientId) ||
                !Formatting.IsNullOrWhiteSpace(ImsClientSecret) ||
                !Formatting.IsNullOrWhiteSpace(ImsUrl) ||
                !Formatting.IsNullOrWhiteSpace(ImsExtraOptions))
            {
               if (Formatting.IsNullOrWhiteSpace(ImsClientId) || Formatting.IsNullOrWhiteSpace(ImsUrl))
               {
                  message = "If specifying IMS values, ims_client_id and ims_url are required";
                  return false;
               }
            }

            message = null;
            return true;
         }
      }

      public class LegacyV1TenantBasicAuthLoginRequest
      {
         [Required]
         public string Grant_Type { get; set; }

         [Required]
         [MinLength(1)]
         public string Username { get; set; }

         [Required]
         [MinLength(1)]
         public string Password { get; set; }

         public string User_Type { get; set; }

         [JsonProperty(PropertyName = "app_id")]
         public string ApplicationId { get; set; }

         /// <summary>
         /// NameValueCollection.Get returns null for an absent key and joins repeated keys with
         /// commas, so missing fields reach Validate as null.
         /// </summary>
         public LegacyV1TenantBasicAuthLoginRequest(NameValueCollection formContent)
         {
            // This constructor is used to deserialize a "x-www-form-urlencoded" request body

            this.Grant_Type  = formContent.Get("grant_type");
            this.Username    = formContent.Get("username");
            this.Password    = formContent.Get("password");
            this.User_Type   = formContent.Get("user_type");
            this.ApplicationId = formContent.Get("app_id");
         }

         public bool Validate(out string message)
         {
            if(Formatting.IsNullOrEmpty(Grant_Type))
            {
               message = "Grant_Type is required";
               return false;
            }

            // The match is exact and case-sensitive: "password" is accepted and "Password" is not.
            if (Grant_Type != "password")
            {
               message = "Grant_Type " + Grant_Type + " is not supported";
               return false;
            }

            if (Formatting.IsNullOrEmpty(Username))
            {
               message = "Username is required";
               return false;
            }

            if (Formatting.IsNullOrEmpty(Password))
            {
               message = "Password is required";
               return false;
            }

            message = null;
            return true;
         }
      }

      // PWD Controller Requests
      public class CreateChallengeRequest
      {
         #region - Protocol parameters for the Challenge Post Request -

         /// <summary>
         /// Optional field: the Url attribute accepts null, so only a supplied value must be an
         /// absolute http, https or ftp URL.
         /// </summary>
         [Url]
         [JsonProperty(PropertyName = "tenant")]
         public string Tenant { get; set; }

         [Required]
         [EmailAddress]
         [MinLength(3)]
         [JsonProperty(PropertyName = "email_address")]
         public string EmailAddress { get; set; }

         /// <summary>
         /// Required alone cannot reject a non-nullable enum, because an omitted value binds as 0;
         /// a Range starting at 1 rejects that 0.
         /// </summary>
         [Required]
         [Range(1, int.MaxValue)]
         [JsonProperty(PropertyName = "delivery_type")]
         public NotificationType DeliveryType { get; set; }

         /// <summary>
         /// Same Range rule as DeliveryType, so an OTP purpose of 0 is rejected.
         /// </summary>
         [Required]
         [Range(1, int.MaxValue)]
         [JsonProperty(PropertyName = "tx_purpose")]
         public OtpPurpose OtpPurpose { get; set; }

         #endregion
      }

      public class VerifyChallengeRequest
      {
         #region - Protocol parameters for the Challenge Check Request -

         [Required]
         [MinLength(1)]
         [JsonProperty(PropertyName = "token")]
         public string Otp { get; set; }

         /// <summary>
         /// There is no Range rule here, so an omitted or zero tx_purpose passes model validation.
         /// </summary>
         [Required]
         [JsonProperty(PropertyName = "tx_purpose")]
         public OtpPurpose OtpPurpose { get; set; }

         #endregion
      }

      public class ChangePasswordRequest
      {
         #region - Protocol parameters for the Password Change Request -

         [Required]
         [MinLength(1)]
         [JsonProperty(PropertyName = "password")]
         public string Password { get; set; }

         #endregion
      }

      public static class OtpRequestUtils
      {
         /// <summary>
         /// Reuses the Bearer parameter when present and otherwise returns a new GUID string. Each
         /// call without the header yields a different ID, so callers must keep the returned value.
         /// </summary>
         public static string GetOrCreateRequestTransactionId(HttpRequestMessage request)
         {
            var transactionId = ExtractRequestTransactionIdFromHeaders(request);
            if (transactionId == null)
               transactionId = Guid.NewGuid().ToString();
            return transactionId;
         }

         public static string ExtractRequestTransactionIdFromHeaders(HttpRequestMessage request)
         {
            // Null-conditional access returns null for a null request or a missing header. The
            // scheme comparison is ordinal, so a scheme written as "bearer" also yields null.
            if ((request?.Headers?.Authorization?.Scheme != "Bearer") ||
                Formatting.IsNullOrWhiteSpace(request.Headers.Authorization.Parameter)) return null;
            return request.Headers.Authorization.Parameter;
         }
      }
   }
}
