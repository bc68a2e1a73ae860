namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A message of a console user to the provider (api/access/user/Messages).</summary>
    public class dtoMessages
    {
        /// <summary>Where in the console the message was written.</summary>
        public string Context { get; set; }

        /// <summary>The text of the message.</summary>
        public string Message { get; set; }
    }
}
