/*
 * Presets the inherited Method to "GET"; UriTemplate and Comment are still set at each use.
 */
namespace Garmevan.StoragePlatform.Common.Interface.Attributes
{
    public class WebGetAttribute : WebInvokeAttribute
    {
        public WebGetAttribute()
        {
            Method = "GET";
        }
    }
}
