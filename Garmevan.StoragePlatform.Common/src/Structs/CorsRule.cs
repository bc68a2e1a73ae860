namespace Garmevan.StoragePlatform.Common.Structs
{
    /// <summary>
    /// CorsRule
    /// Based off of S3 CorsRule object
    /// https://docs.aws.amazon.com/AmazonS3/latest/dev/cors.html
    /// </summary>
    public class CorsRule
    {
        /// <summary>
        /// An array of origins you want customers to be able to access the bucket from
        /// </summary>
        public string AllowedOrigins { get; set; }
        /// <summary>
        /// An array of the HTTP methods that you allow the origin to execute with.  Can be "GET", "PUT", "HEAD", "POST", "DELETE"
        /// </summary>
        public string AllowedMethods { get; set; }
        /// <summary>
        /// Whether or not the server supports "Access-Control-Allow-Credentials".  Should be "False"
        /// </summary>
        public bool? AllowCredentials { get; set; }
        /// <summary>
        /// The time in seconds that your browser is to cache the preflight response for the specified resource.
        /// </summary>
        public int? MaxAgeInSeconds { get; set; }
        /// <summary>
        /// One or more headers in the response that you want customers to be able to access
        /// </summary>
        public string ExposedHeaders { get; set; }
        /// <summary>
        /// Headers that are specified in the Access-Control-Request-Headers header.
        /// </summary>
        public string AllowedHeaders { get; set; }
    }
}
