/*
 * Response body naming a redirect target and an email to prompt for, serialized under the
 * snake_case keys redirect_location and prompt_email.
 */
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth
{
   public class RedirectLocationResponse
   {
      [JsonProperty(PropertyName = "redirect_location")]
      public string RedirectLocation { get; set; }

      [JsonProperty(PropertyName = "prompt_email")]
      public string PromptEmail { get; set; }
   }
}
