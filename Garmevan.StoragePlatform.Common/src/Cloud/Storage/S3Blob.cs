/*
 * Stores files as objects in one S3 bucket, blocking on the SDK's async calls. The constructor
 * splits the base location into a bucket and a key prefix and builds the client from the
 * credentials and the region name. Upload, Touch and SetMetadata then share Key, which turns the
 * buckets and a file name into the same object key. Upload returns a pre-signed GET URL that lasts
 * seven days. A metadata change reads the current metadata, merges in the new values and copies
 * the object onto itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;

namespace Garmevan.StoragePlatform.Common.Cloud.Storage
{
    /// <summary>
    /// Files in an Amazon S3 bucket. The base location is the bucket's name (optionally followed by
    /// "/" and a key prefix), the credentials are "access key id:secret access key"; a file is stored
    /// under the key "prefix/bucket/bucket/name" (name without its extension), and its location is a
    /// pre-signed URL that reads the file without further credentials.
    /// </summary>
    public class S3Blob : ICloudStorageProvider
    {
        private const string LastTouchKey = "LastTouch";

        /// <summary>The longest life that S3 gives a pre-signed URL.</summary>
        private static readonly TimeSpan SignedUrlLifetime = TimeSpan.FromDays(7);

        private readonly AmazonS3Client client;
        private readonly string bucketName;
        private readonly string keyPrefix;
        private readonly IProgress<long> progress;
        private readonly CancellationToken cancellationToken;

        public S3Blob(string regionEndpoint, string baseLocation, string credentials, IProgress<long> progress, CancellationToken cancellationToken)
        {
            // Leading and trailing slashes are trimmed first, then only the first '/' splits:
            // "/backups/tenant1/eu/" gives the bucket "backups" and the key prefix "tenant1/eu",
            // while "backups" alone gives an empty prefix, which Key then leaves out.
            string[] location = (baseLocation ?? throw new ArgumentNullException(nameof(baseLocation))).Trim('/').Split(new[] { '/' }, 2);
            bucketName = location[0];
            keyPrefix = location.Length > 1 ? location[1].Trim('/') : string.Empty;

            // Splitting into at most two parts keeps any ':' after the first one in the secret, so
            // "id:a:b" gives the key id "id" and the secret "a:b". Null, or text without a ':',
            // yields one part and throws.
            string[] keys = (credentials ?? string.Empty).Split(new[] { ':' }, 2);
            if (keys.Length != 2)
            {
                throw new ArgumentException("S3 credentials must read \"access key id:secret access key\"", nameof(credentials));
            }

            // GetBySystemName takes a region's system name, such as "eu-west-1".
            client = new AmazonS3Client(new BasicAWSCredentials(keys[0].Trim(), keys[1].Trim()), RegionEndpoint.GetBySystemName(regionEndpoint));
            this.progress = progress;
            this.cancellationToken = cancellationToken;
        }

        public void Upload(Stream stream, string[] buckets, string fileName, out CloudFileProperties cloudFileProperties, out bool didUpload)
        {
            string key = Key(buckets, fileName);
            // This is the count of bytes still to read from a seekable stream. -1 marks a stream
            // that cannot seek, whose length is read back from S3 after the upload.
            long length = stream.CanSeek ? stream.Length - stream.Position : -1;
            // AutoCloseStream set to false leaves the stream open, so the caller still owns it and
            // disposes of it.
            var request = new PutObjectRequest { BucketName = bucketName, Key = key, InputStream = stream, AutoCloseStream = false };
            if (progress != null)
            {
                // Each event reports only the bytes moved since the previous event, so the
                // progress sink receives increments, not a running total.
                request.StreamTransferProgress += (sender, args) => progress.Report(args.IncrementTransferred);
            }

            // This blocks until the upload ends; a failure or a cancellation surfaces here as an
            // exception, and no properties are returned.
            client.PutObjectAsync(request, cancellationToken).GetAwaiter().GetResult();

            if (length < 0)
            {
                length = client.GetObjectMetadataAsync(bucketName, key, cancellationToken).GetAwaiter().GetResult().ContentLength;
            }

            cloudFileProperties = new CloudFileProperties
            {
                Locations = new List<string> { SignedUrl(key) },
                ContentLength = length
            };
            didUpload = true;
        }

        /// <summary>Records in the object's metadata (LastTouch) that the file is still in use.</summary>
        public void Touch(string[] buckets, string fileName)
        {
            SetMetadata(buckets, fileName, new Dictionary<string, string> { { LastTouchKey, DateTime.UtcNow.ToString("o") } });
        }

        /// <summary>
        /// Sets the values in the object's metadata, keeping the others (S3 rewrites an object's
        /// metadata by copying the object onto itself).
        /// </summary>
        public void SetMetadata(string[] buckets, string fileName, IDictionary<string, string> properties)
        {
            string key = Key(buckets, fileName);
            IDictionary<string, string> metadata = GetMetadata(bucketName, key);
            foreach (var property in properties)
            {
                metadata[property.Key] = property.Value;
            }

            // REPLACE makes S3 take the metadata from this request; without it, the copy keeps the
            // old metadata and the merged values are lost.
            var request = new CopyObjectRequest
            {
                SourceBucket = bucketName,
                SourceKey = key,
                DestinationBucket = bucketName,
                DestinationKey = key,
                MetadataDirective = S3MetadataDirective.REPLACE
            };
            // REPLACE also drops any name that is not sent, so every merged entry, old and new, is
            // sent.
            foreach (var pair in metadata)
            {
                request.Metadata[pair.Key] = pair.Value;
            }

            client.CopyObjectAsync(request, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>The metadata of the object at the URL.</summary>
        public IDictionary<string, string> GetProperties(Uri uri)
        {
            var s3Uri = new AmazonS3Uri(uri);
            // AmazonS3Uri reads the bucket and the key from the URL, in either virtual-hosted or
            // path style.
            return GetMetadata(s3Uri.Bucket, s3Uri.Key);
        }

        private IDictionary<string, string> GetMetadata(string bucket, string key)
        {
            GetObjectMetadataResponse response = client.GetObjectMetadataAsync(bucket, key, cancellationToken).GetAwaiter().GetResult();
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in response.Metadata.Keys)
            {
                // Names may come back carrying the "x-amz-meta-" prefix of S3 user metadata; it is
                // stripped so the names match those callers pass, turning "x-amz-meta-LastTouch"
                // into "LastTouch". The dictionary ignores case, so names that differ only in case
                // collapse into one entry.
                string plainName = name.StartsWith("x-amz-meta-", StringComparison.OrdinalIgnoreCase) ? name.Substring("x-amz-meta-".Length) : name;
                metadata[plainName] = response.Metadata[name];
            }

            return metadata;
        }

        private string Key(string[] buckets, string fileName)
        {
            // Empty parts are dropped before the file name is added: prefix "tenant1", buckets
            // ["ab", "", "cd"] and the file name "f123.dat" give "tenant1/ab/cd/f123". Two file
            // names that differ only in their extension map to the same key.
            return string.Join("/", new[] { keyPrefix }.Concat(buckets ?? new string[0]).Where(part => !string.IsNullOrEmpty(part))
                .Concat(new[] { Path.GetFileNameWithoutExtension(fileName) }));
        }

        private string SignedUrl(string key)
        {
            // The URL carries a signature that expires seven days after it is made, so the stored
            // location stops reading the object after that.
            return client.GetPreSignedURL(new GetPreSignedUrlRequest
            {
                BucketName = bucketName,
                Key = key,
                Verb = HttpVerb.GET,
                Expires = DateTime.UtcNow.Add(SignedUrlLifetime)
            });
        }
    }
}
