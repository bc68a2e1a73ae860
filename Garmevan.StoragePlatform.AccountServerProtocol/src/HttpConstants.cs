/*
 * String constants for a query key that asks for errors in the URL, and for the response keys
 * holding error status, message and operation id.
 */
namespace Garmevan.StoragePlatform.AccountServerProtocol
{
    class HttpConstants
    {
        public const string ASK_ERROR_IN_URL_QUERYKEY = "add-error-in-url";
        public const string RESPONSE_ERROR_STATUS_KEY = "error_status";
        public const string RESPONSE_ERROR_MESSAGE_KEY = "error_message";
        public const string RESPONSE_ERROR_OPERATION_ID_KEY = "error_operation_id";
    }
}
