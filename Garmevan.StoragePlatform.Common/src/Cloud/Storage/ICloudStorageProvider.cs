/*
 * Cloud storage contract that addresses each object by an array of buckets plus a file name.
 * Upload returns the stored properties and a didUpload flag through out parameters, and
 * GetProperties reads properties back by Uri.
 */
using Renvinex.Utilities.AppInsights;
using System;
using System.IO;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Cloud.Storage;

namespace Garmevan.StoragePlatform.Common.Cloud.Storage
{
  public interface ICloudStorageProvider
  {
    void Upload(Stream stream, string[] buckets, string fileName, out CloudFileProperties cloudFileProperties, out bool didUpload);
    void Touch(string[] buckets, string fileName);
    void SetMetadata(string[] buckets, string fileName, IDictionary<string, string> properties);
    IDictionary<string, string> GetProperties(Uri uri);


  }
}
