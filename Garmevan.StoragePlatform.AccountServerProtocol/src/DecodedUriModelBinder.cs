using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Garmevan.StoragePlatform.AccountServerProtocol
{
    /// <summary>
    /// A <see cref="IModelBinder"/> for decoding <see cref="Uri"/>s from HTML as they are being bound to.
    /// Used when a <see cref="Uri"/> is used as a URL parameter where other characters are not correctly encoded.
    /// </summary>
    public class DecodedUriModelBinder : IModelBinder
    {
        /// <inheritdoc/>
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            string modelName = bindingContext.ModelName;
            ValueProviderResult valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);

            // With no value bound, the result stays unset and binding reports no model; an empty
            // or non-absolute decoded string makes the Uri constructor throw.
            if (valueProviderResult.Length > 0)
            {
                // Only the first value is used; decoding turns "+" into a space as well as undoing
                // percent escapes.
                string queryString = WebUtility.UrlDecode(valueProviderResult.FirstValue);
                var uriFromString = new Uri(queryString);
                bindingContext.Result = ModelBindingResult.Success(uriFromString);
            }

            return Task.CompletedTask;
        }
    }
}
