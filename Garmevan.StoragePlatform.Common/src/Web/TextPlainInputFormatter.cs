/*
 * Lets ASP.NET Core MVC bind a text/plain request body to a string parameter by reading the whole
 * body with the encoding the framework selects from the supported list.
 */
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Garmevan.StoragePlatform.Common.Web
{
    public class TextPlainInputFormatter : TextInputFormatter
    {
        public TextPlainInputFormatter ()
        {
            SupportedMediaTypes.Add( "text/plain" );
            // Order matters: when the request names no charset, the framework falls back to the
            // first entry, UTF-8 without a BOM.
            SupportedEncodings.Add( UTF8EncodingWithoutBOM );
            SupportedEncodings.Add( Encoding.UTF8 );
            SupportedEncodings.Add( UTF16EncodingLittleEndian );
        }

        protected override bool CanReadType ( System.Type type )
        {
            return type == typeof( string );
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync ( InputFormatterContext context, Encoding encoding )
        {
            string model = null;
            using ( var streamReader = context.ReaderFactory( context.HttpContext.Request.Body, encoding ) )
            {
                var text = await streamReader.ReadToEndAsync();
                model = text;
            }

            // An empty body still succeeds, with an empty string as the model.
            return InputFormatterResult.Success( model );
        }
    }
}
