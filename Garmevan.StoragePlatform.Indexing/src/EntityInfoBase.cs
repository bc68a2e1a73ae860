/*
 * Base for dated entities stored in a folder at FullPath, whose flags and per-mount-point
 * missing-entry counts live as name=value lines in a Meta.txt file there. Getters return the
 * default when the folder or file is absent, and setters create the folder and rewrite the whole
 * file under a write lock. With caching on, the first loaded dictionary is kept and changed in
 * place by later writes. Mount points are found from the names of ".index" files in the folder.
 * Instances also act as comparers that order by Date, with a hook for a tie-break.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing
{
    public abstract class EntityInfoBase<T> : System.Collections.Generic.Comparer<T>, IComparable<T>, IEqualityComparer<T>, IEntityInfo, IEntityBaseInfo
        where T : EntityInfoBase<T>
    {
        /// <summary>
        /// Fixed at construction; when true, GetMeta loads the file at most once per instance.
        /// </summary>
        private readonly bool                      cachingEnabled;
        private Dictionary<string, string>         metaCache;
        private List<Guid>                         mountPoints;

        [XmlIgnore] 
        public abstract string DisplayName { get; }

        public DateTime Date { get; set; }
        
        [XmlIgnore]
        public string FullPath { get; internal set; }

        [XmlIgnore]
        public string MetaPath
        {
            get { return FullPath.CombinePath ("Meta.txt"); }
        }

        public IEnumerable<Guid> MountPoints
        {
            get
            {
                if (mountPoints != null)
                    return mountPoints;

                // Each ".index" file name without its extension must parse as a Guid, or the Guid
                // constructor throws; the list is built once and kept until the setter replaces
                // it.
                mountPoints = Storage.FileSystem.GetEntries (FullPath)
                    .Where (file => file.ExtensionIs (".index"))
                    .Select (file => Path.GetFileNameWithoutExtension (file.Name))
                    .Where (name => !name.IsNullOrEmpty())
                    .Select (name => new Guid (name))
                    .ToList();

                return mountPoints;
            }
            set { mountPoints = value.ToList(); }
        }

        public bool IsOnline
        {
            get { return GetMetaFlag ("IsOnline", true); }
            // Passing the default as well lets SetMetaValue drop the key instead of storing it, so
            // the file lists only non-default values.
            set { SetMetaValue ("IsOnline", true, value); }
        }

        public bool IsFinalizePending
        {
            get { return GetMetaFlag ("IsFinalizePending", false); }
            set { SetMetaValue ("IsFinalizePending", false, value); }
        }

        public bool IsArchive
        {
            get { return GetMetaFlag ("IsArchive", false); }
            set { SetMetaValue ("IsArchive", false, value); }
        }

        private readonly ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim (LockRecursionPolicy.SupportsRecursion);

        protected EntityInfoBase (bool caching = false)
        {
            cachingEnabled = caching;
        }

        public int GetMissingEntryCount (Guid mountPoint)
        {
            string key = "Missing." + mountPoint;
            var dictionary = GetMeta (MetaPath);
            // LoadMeta returns an empty dictionary when Meta.txt is missing, so an absent file or
            // key reads as 0.
            return dictionary.GetValueOrDefault (key, 0);
        }

        public void SetMissingEntryCount (Guid mountPoint, int value)
        {
            string key = "Missing." + mountPoint;
            // Writing 0 removes the key, matching the 0 that GetMissingEntryCount falls back to.
            SetMetaValue (key, "0", value.ToInvariantString());
        }

        protected bool GetMetaFlag (string key, bool defaultValue)
        {
            if (FullPath != null && Directory.Exists (FullPath))
            {
                string metaPath = MetaPath;

                if (File.Exists (metaPath))
                    return GetMeta (metaPath).GetValueOrDefault (key, defaultValue);
            }

            return defaultValue;
        }

        protected string GetMetaValue (string key, string defaultValue)
        {
            if (FullPath != null && Directory.Exists (FullPath))
            {
                string metaPath = MetaPath;

                if (File.Exists (metaPath))
                    return ((IDictionary<string, string>)GetMeta (metaPath)).GetValueOrDefault (key, defaultValue);
            }

            return defaultValue;
        }

        protected void SetMetaValue<TMeta> (string key, TMeta defaultValue, TMeta value)
            where TMeta : IEquatable<TMeta>
        {
            if (FullPath != null)
            {
                Directory.CreateDirectory (FullPath);

                string metaPath = MetaPath;

                try
                {
                    // GetMeta below may reach LoadMeta, which takes the read lock while this write
                    // lock is held; the lock's recursion policy allows that.
                    rwLock.EnterWriteLock();
                    var dictionary = GetMeta (metaPath);

                    // A value equal to the default removes the key, and then the full dictionary
                    // is written back as name=value lines.
                    if (value.Equals (defaultValue))
                        dictionary.Remove (key);
                    else
                        dictionary[key] = value.ToString();

                    dictionary.ToNameValueLines().ToSingleLine().SaveToFile (metaPath);
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
        }

        protected Dictionary<string, string> GetMeta (string metaPath)
        {
            if (!cachingEnabled)
                return LoadMeta (metaPath);

            // Once cached, the same dictionary object is returned and edited by SetMetaValue, so
            // this instance sees its own writes without reading the file again.
            return metaCache ?? (metaCache = LoadMeta (metaPath));
        }

        private Dictionary<string, string> LoadMeta (string metaPath)
        {
            // dictionary contents: Missing.{guid}, IsOnline
            if (!File.Exists (metaPath))
                return new Dictionary<string, string> (4, StringComparer.OrdinalIgnoreCase);

            // After an IOException the read is retried with sleeps of 100, 150 and up to 350 ms;
            // the seventh failure, about 1.35 s of sleeping in total, is rethrown.
            int attempts = 0;

            while (true)
            {
                try
                {
                    rwLock.EnterReadLock();

                    return File.ReadLines (metaPath).ToNameValueList (StringComparer.OrdinalIgnoreCase);
                }
                catch (IOException)
                {
                    if (attempts >= 6)
                        throw;

                    ++attempts;
                    Thread.Sleep (50 + attempts * 50);
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Null sorts after any non-null value, then earlier dates come first, and CustomComparison
        /// decides only between equal dates.
        /// </summary>
        public override int Compare(T x, T y)
        {
            if (ReferenceEquals(x, y))
                return 0;
                    
            if (x == null)
                return +1;

            if (y == null)
                return -1;

            int result = x.Date.CompareTo(y.Date);
            if (result != 0)
                return result;

            return CustomComparison(x, y);
        }

        /// <summary>
        /// Returns 0 here, so equal dates compare equal unless a subclass overrides it.
        /// </summary>
        protected virtual int CustomComparison(T x, T y)
        {
            return 0;
        }

        public int CompareTo(T other)
        {
            return Compare((T) this, other);
        }

        /// <summary>
        /// Equality by Date only, and GetHashCode uses the Date hash, so date-equal distinct
        /// objects hash alike.
        /// </summary>
        public bool Equals(T x, T y)
        {
            return ReferenceEquals(x, y) || x.Date == y.Date;
        }

        public int GetHashCode(T obj)
        {
            return obj.Date.GetHashCode();
        }
    }
}
