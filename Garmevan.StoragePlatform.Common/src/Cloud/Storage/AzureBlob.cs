using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace Garmevan.StoragePlatform.Common.Cloud.Storage
{
    /// <summary>
    /// Files in an Azure Blob Storage container. The base location is the container's URL and the
    /// credentials are a shared access signature (SAS) token for it; a file is stored as the blob
    /// "bucket/bucket/name" (name without its extension), and its location is the blob's URL with the
    /// token, which reads the file without further credentials.
    /// </summary>
    public class AzureBlob : ICloudStorageProvider
    {
        private const string LastTouchKey = "LastTouch";

        private readonly string baseLocation;
        private readonly string sasToken;
        private readonly IProgress<long> progress;
        private readonly CancellationToken cancellationToken;
        private BlobContainerClient container;

        public AzureBlob(string baseLocation, string credentials, IProgress<long> progress, CancellationToken cancellationToken)
        {
            this.baseLocation = (baseLocation ?? throw new ArgumentNullException(nameof(baseLocation))).TrimEnd('/');
            sasToken = (credentials ?? string.Empty).Trim().TrimStart('?');
            this.progress = progress;
            this.cancellationToken = cancellationToken;
        }

        /// <summary>Parallel transfers of one upload.</summary>
        public int MaximumConcurrency { get; set; } = 4;

        /// <summary>Retries of a failed request.</summary>
        public int MaximumRetries { get; set; } = 3;

        /// <summary>Size in bytes up to which a file is uploaded in one request.</summary>
        public long InitialTransferSize { get; set; } = 4 * Globals.OneMibibyte;

        /// <summary>Largest block in bytes of a file uploaded in blocks.</summary>
        public long MaximumTransferSize { get; set; } = 4 * Globals.OneMibibyte;

        private BlobContainerClient Container
        {
            get
            {
                if (container == null)
                {
                    var options = new BlobClientOptions();
                    options.Retry.MaxRetries = MaximumRetries;
                    container = new BlobContainerClient(SignedUri(baseLocation), options);
                }

                return container;
            }
        }

        public void Upload(Stream stream, string[] buckets, string fileName, out CloudFileProperties cloudFileProperties, out bool didUpload)
        {
            BlobClient blob = Container.GetBlobClient(BlobName(buckets, fileName));
            long length = stream.CanSeek ? stream.Length - stream.Position : -1;
            var options = new BlobUploadOptions
            {
                ProgressHandler = progress,
                TransferOptions = new StorageTransferOptions
                {
                    MaximumConcurrency = MaximumConcurrency,
                    InitialTransferSize = InitialTransferSize,
                    MaximumTransferSize = MaximumTransferSize
                }
            };
            blob.Upload(stream, options, cancellationToken);

            cloudFileProperties = new CloudFileProperties
            {
                Locations = new List<string> { SignedUri(blob.Uri.GetLeftPart(UriPartial.Path)).ToString() },
                ContentLength = length >= 0 ? length : blob.GetProperties(cancellationToken: cancellationToken).Value.ContentLength
            };
            didUpload = true;
        }

        /// <summary>Records in the blob's metadata (LastTouch) that the file is still in use.</summary>
        public void Touch(string[] buckets, string fileName)
        {
            SetMetadata(buckets, fileName, new Dictionary<string, string> { { LastTouchKey, DateTime.UtcNow.ToString("o") } });
        }

        /// <summary>Sets the values in the blob's metadata, keeping the others.</summary>
        public void SetMetadata(string[] buckets, string fileName, IDictionary<string, string> properties)
        {
            BlobClient blob = Container.GetBlobClient(BlobName(buckets, fileName));
            var metadata = new Dictionary<string, string>(blob.GetProperties(cancellationToken: cancellationToken).Value.Metadata, StringComparer.OrdinalIgnoreCase);
            foreach (var property in properties)
            {
                metadata[property.Key] = property.Value;
            }

            blob.SetMetadata(metadata, cancellationToken: cancellationToken);
        }

        /// <summary>The metadata of the blob at the (signed) URL.</summary>
        public IDictionary<string, string> GetProperties(Uri uri)
        {
            var options = new BlobClientOptions();
            options.Retry.MaxRetries = MaximumRetries;
            BlobProperties properties = new BlobClient(uri, options).GetProperties(cancellationToken: cancellationToken).Value;
            return new Dictionary<string, string>(properties.Metadata, StringComparer.OrdinalIgnoreCase);
        }

        private static string BlobName(string[] buckets, string fileName)
        {
            return string.Join("/", (buckets ?? new string[0]).Where(bucket => !string.IsNullOrEmpty(bucket))
                .Concat(new[] { Path.GetFileNameWithoutExtension(fileName) }));
        }

        private Uri SignedUri(string url)
        {
            return new Uri(sasToken.Length == 0 ? url : url + "?" + sasToken);
        }
    }
}
