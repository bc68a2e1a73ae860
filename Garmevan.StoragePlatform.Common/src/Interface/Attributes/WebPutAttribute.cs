/*
 * Presets the inherited Method to "PUT"; UriTemplate and Comment are still set at each use.
 */
namespace Garmevan.StoragePlatform.Common.Interface.Attributes
{
    public class WebPutAttribute : WebInvokeAttribute
    {
        public WebPutAttribute()
        {
            Method = "PUT";
        }
    }
}
