/*
 * Reads and queries a JSON backup layout description in one of two shapes: versions below 2 hold a
 * plain list of feature names, and version 2 and up hold feature names keyed by licence number,
 * plus string parameters and per-feature selection stats. FromString picks the shape from the
 * "version" field and calls the matching public constructor, which checks that the version fits
 * the shape. Later calls branch on Version to read whichever collection was filled. Empty input
 * gives a version 0 instance with no collections, and FeatureCount, HasFeature(string) and
 * GetFeatures treat that as having no features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Streams.Advanced;
using Renvinex.Utilities.Strings;
using Resources = Garmevan.StoragePlatform.Indexing.Properties.Resources;

namespace Garmevan.StoragePlatform.Indexing
{
    public class BackupLayoutDetail
    {
        /// <summary>
        /// One row returned by GetFeatures; version 1 rows set only ClientCode, and SelectedCount
        /// and SelectedSize are set only when a stats entry supplied the row.
        /// </summary>
        public class Feature
        {
            public int? LicenceNr;
            public string ClientCode;
            public long? SelectedCount;
            public long? SelectedSize;
        }

        /// <summary>
        /// Per-licence selection totals deserialized from the "featureStats" JSON object, keyed by
        /// licence number.
        /// </summary>
        public class FeatureStats
        {
            public string featureName;
            public long totalSelectedCount;
            public long totalSelectedSize;
        }

        public readonly int Version;
        private readonly List<string> featuresList;
        private readonly Dictionary<int, string> featuresDictionary;
        public readonly Dictionary<string, string> ParamsDictionary;
        public readonly Dictionary<int, FeatureStats> FeatureStatsDictionary;

        /// <summary>
        /// Leaves every collection null; FromString uses it directly for empty input, and both
        /// public constructors chain to it.
        /// </summary>
        private BackupLayoutDetail(int version)
        {
            Version = version;
        }

        public BackupLayoutDetail(int version, List<string> featuresList) : this(version)
        {
            // The list shape is kept for versions 0 and 1, so any higher version must come through
            // the dictionary constructor.
            if (version > 1)
                throw new ArgumentException(Resources.Version_2_or_higher_backup_layout_detail_require_features_in_dictionary_format, nameof (version));

            if (featuresList == null) 
                featuresList = new List<string>();

            this.featuresList = featuresList;
        }

        public BackupLayoutDetail(int version, Dictionary<int, string> featuresDictionary, Dictionary<string, string> paramsDictionary = null, Dictionary<int, FeatureStats> featureStats = null) : this(version)
        { 
            if (version < 2) 
                throw new ArgumentException(Resources.Features_in_dictionary_format_require_a_minimum_backup_layout_detail_version_of_2, nameof (version));

            // Null arguments are replaced with empty collections so the version 2 members can be
            // read without null checks.
            if (featuresDictionary == null) 
                featuresDictionary = new Dictionary<int,string>();

            this.featuresDictionary = featuresDictionary;
            
            if (paramsDictionary == null)
                paramsDictionary = new Dictionary<string, string>();
            
            ParamsDictionary = paramsDictionary;

            if (featureStats == null)
                featureStats = new Dictionary<int, FeatureStats>();
            
            FeatureStatsDictionary = featureStats;
        }

        public int FeatureCount()
        {
            // For example, features {3:"A", 9:"B"} give 2 in version 2, and a version 0 instance
            // with no list gives 0.
            return Version < 2 ? featuresList?.Count ?? 0 : featuresDictionary.Count;
        }

        public bool HasFeature(string feature)
        {
            // In version 2 this scans the feature dictionary's values one by one and does not look
            // at feature names in FeatureStatsDictionary.
            return Version < 2 ? featuresList?.Contains(feature) == true : featuresDictionary.ContainsValue(feature);
        }

        public bool HasFeature(int licenceNr)
        {
            if (Version < 2)
                throw new InvalidOperationException("Unable to find features by licence number in a version 1 backup layout detail");

            return featuresDictionary.ContainsKey(licenceNr);
        }

        public IEnumerable<Feature> GetFeatures()
        {
            if (Version < 2)
            {
                var features = featuresList?.Select (f => new Feature { ClientCode = f })
                    ?? Enumerable.Empty<Feature>();

                return features;
            }

            // Stats entries overwrite feature entries with the same licence number and add any
            // numbers the features lack: features {5:"A", 7:"B"} with stats {7: "B2", 3, 100} give
            // A with null counts and B2 with 3 and 100.
            var mergedStats = new Dictionary<int, Feature>();
            foreach (KeyValuePair<int, string> pair in featuresDictionary)
            {
                mergedStats[pair.Key] = new Feature
                {
                    LicenceNr = pair.Key,
                    ClientCode = pair.Value,
                };
            }

            if (FeatureStatsDictionary != null)
            {
                foreach (KeyValuePair<int, FeatureStats> pair in FeatureStatsDictionary)
                    mergedStats[pair.Key] =
                        new Feature
                        {
                            LicenceNr = pair.Key, 
                            ClientCode = pair.Value.featureName,
                            SelectedCount = pair.Value.totalSelectedCount,
                            SelectedSize = pair.Value.totalSelectedSize,
                        };
            }

            return mergedStats.Values;
        }

        public static BackupLayoutDetail FromString(string detail)
        {
            if (detail.IsNullOrEmpty()) 
                return new BackupLayoutDetail(0);
            
            try
            {
                var parsed = JObject.Parse(detail);
                // A missing "version" field counts as version 1, so old documents that hold only a
                // list still load.
                int version = parsed["version"]?.Value<int>() ?? 1;

                if (version < 2)
                {
                    var features = parsed["features"]?.ToObject<List<string>>();
                    return new BackupLayoutDetail(version, features);
                }
                else
                {
                    var features = parsed["features"]?.ToObject<Dictionary<int, string>>();
                    var parameters = parsed["params"]?.ToObject<Dictionary<string, string>>();
                    var featureStats = parsed["featureStats"]?.ToObject<Dictionary<int, FeatureStats>>();

                    return new BackupLayoutDetail(version, features, parameters, featureStats);
                }
            }
            catch (Exception e)
            {
                // Any failure, whether in parsing, type conversion or a constructor's version
                // check, surfaces as one ArgumentException naming detail, with the cause kept as
                // the inner exception.
                throw new ArgumentException(Resources.Invalid_JSON, nameof (detail), e);
            }
        }
    }
}
