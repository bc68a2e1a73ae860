using Renvinex.Utilities.Exceptions;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>A named entry (e.g. a server) does not exist; the request ends with 404.</summary>
    public class EntryNotFoundException : HttpException
    {
        public EntryNotFoundException(string message)
            : base(404, message)
        {
        }
    }
}
