/*
 * Holds one account's settings as a case-insensitive string dictionary loaded from a settings
 * file, with typed properties that parse and format individual entries. The file constructor reads
 * and parses the file and checks that AccountGuid is a GUID. It may copy FixedKey from a
 * LocalSettings.txt beside the file. For Generation 3 and above it decrypts the "Meta" entry with
 * AES-GCM, keyed by the account GUID, and lays its values over the plain ones. SaveToFile packs
 * the [Encrypted] properties back into "Meta", writes every entry and refreshes the cache that
 * GetOrCreate reads. An empty file, a corrupt file or a Meta that fails to decrypt each queue a
 * request for fresh settings with the account manager.
 */
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Settings.Attributes;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.Retention;
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garmevan.StoragePlatform.StorageServer
{
  public class AccountSettings : Dictionary<string, string>
  {
    /// <summary>
    /// Names of the writable properties tagged [Encrypted], built once by reflection on first use
    /// of EncryptedProperties; these are the entries packed into "Meta".
    /// </summary>
    private static List<string> encryptedProperties;
    /// <summary>
    /// Writable properties tagged [Private], plus "Meta", which GetNonPrivateProperties leaves out.
    /// </summary>
    private static HashSet<string> privateProperties;
    /// <summary>
    /// Read once, when the type is initialised, from the app setting (14 days if absent) and passed
    /// through LimitDirectLoginGracePeriod; both HasAccountExceededDirectLoginGracePeriod and
    /// IsOutdated measure against it.
    /// </summary>
    private static TimeSpan directLoginGracePeriod = Extensions.LimitDirectLoginGracePeriod(AppDotConfig.GetAppSetting<TimeSpan>("DirectLoginGracePeriod", TimeSpan.FromDays(14.0)));

    private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Supplies the account manager used to queue settings requests; the constructor taking a
    /// StringComparer never sets it.
    /// </summary>
    private ISSFactory ssFactory;

    /// <summary>
    /// Raw bytes last read by ReadSettings or written by SaveToFile.
    /// </summary>
    public byte[] DataOnDisk { get; private set; }

    /// <summary>
    /// Keys compare case-insensitively, so "accountguid" and "AccountGuid" reach the same entry.
    /// </summary>
    public AccountSettings()
      : base(20, (IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase)
    {
      this.ssFactory = SSFactory.Instance;
    }

    public AccountSettings(string fileName)
      : this(fileName, SSFactory.Instance)
    {
    }

    /// <summary>
    /// A missing file or directory is only traced, which leaves an empty dictionary with FileName
    /// set; an empty or corrupt file queues a settings request and then throws ArgumentException.
    /// </summary>
    public AccountSettings(string fileName, ISSFactory ssFactory)
      : this()
    {
      this.ssFactory = ssFactory;
      this.FileName = fileName;
      try
      {
        // ReadSettings also stores the raw bytes in DataOnDisk.
        string settings = this.ReadSettings(fileName);
        if (string.IsNullOrWhiteSpace(settings))
        {
          // The file gives no GUID here, so the request takes it from the name of the parent
          // directory, or passes null, which queues nothing.
          this.RequestSettingsFromAS(this.GetAccountGuidFromSettingsPath(fileName));
          throw new ArgumentException(Properties.Resources.Account_Settings_txt_file_is_empty_please_update_from_AccountServer, fileName);
        }
        ((IDictionary) this).AddNameValueList(settings);
        string accountGuid;
        if (!this.TryGetValue("AccountGuid", out accountGuid) || !accountGuid.IsGuid())
        {
          // The bad file is renamed with a ".corrupt" suffix, replacing any earlier one, so the
          // next load does not parse it again.
          Storage.FileSystem.MoveFileAndReplaceTarget(fileName, fileName + ".corrupt", true);
          this.RequestSettingsFromAS(this.GetAccountGuidFromSettingsPath(fileName));
          throw new ArgumentException(Properties.Resources.Account_Settings_txt_file_is_corrupt__please_update_from_AccountServer, fileName);
        }
        // A blank FixedKey is filled from LocalSettings.txt in the same directory, and the file is
        // rewritten at once so the value persists.
        if (this.FixedKey.IsNullOrEmpty())
        {
          // GetDirectoryName returns null for a root path; the file name itself is then used as
          // the base.
          string path = Path.GetDirectoryName(fileName) ?? fileName;
          string localSettingsFileName = path.CombinePath("LocalSettings.txt");
          if (File.Exists(localSettingsFileName))
          {
            string fixedKey = LocalSettings.GetOrCreate(localSettingsFileName, accountGuid).FixedKey;
            if (!fixedKey.IsNullOrEmpty())
            {
              this.FixedKey = fixedKey;
              this.SaveToFile(fileName);
            }
          }
        }
        // Generation defaults to 1 when absent; below 3 there is no encrypted Meta to apply, so
        // loading ends here.
        if (this.Generation < 3)
          return;
        try
        {
          // Meta is decrypted with AccountGuid as the key and parsed as name-value pairs, and each
          // pair overwrites the plain entry of the same name. A missing Meta makes the indexer
          // throw, which lands in the catch below.
          foreach (System.Collections.Generic.KeyValuePair<string, string> keyValuePair in this["Meta"].DecryptWithAesGCM(this.AccountGuid).ToNameValueList(StringComparer.OrdinalIgnoreCase))
            this[keyValuePair.Key] = keyValuePair.Value;
        }
        catch (Exception ex)
        {
          // On any failure every encrypted property is blanked, so values that did not validate
          // are not used.
          foreach (string propertyName in AccountSettings.EncryptedProperties)
            this[propertyName] = string.Empty;
          // The request is always attempted; the warning is logged only when it was queued and
          // Meta existed.
          if (this.TryQueueEventToRequestSettingsFromAS() && this.ContainsKey("Meta"))
            AccountSettings.logger.Warn(ex, "Account settings did not validate, requesting new settings from AccountServer");
        }
      }
      catch (FileNotFoundException ex)
      {
        // A missing file is logged at trace level only and queues no settings request.
        AccountSettings.logger.Trace(ex, ex.Message);
      }
      catch (DirectoryNotFoundException ex)
      {
        AccountSettings.logger.Trace(ex, ex.Message);
      }
    }

    /// <summary>
    /// Parses settings text with the caller's comparer; ssFactory, FileName and DataOnDisk stay
    /// unset and Meta is not decrypted.
    /// </summary>
    public AccountSettings(string settings, StringComparer stringComparer)
      : base(20, (IEqualityComparer<string>) stringComparer)
    {
      ((IDictionary) this).AddNameValueList(settings);
    }

    /// <summary>
    /// Reads inside an account's LocalServlet directory to try and find an existing instance of
    /// AccountSettings in the cache or, if not in the cache, reads it from disk and caches it for next time.
    /// </summary>
    public static AccountSettings GetOrCreate(string settingsPath, string accountGuid = null)
    {
      // Null is rejected up front because the path drives both the cache key and the disk read.
      if (settingsPath == null)
        throw new ArgumentNullException(nameof (settingsPath));
      // Without an explicit GUID the containing directory's name becomes the cache key, e.g.
      // "/accounts/X/settings.txt" gives "X".
      if (accountGuid == null)
        accountGuid = Path.GetFileName(Path.GetDirectoryName(settingsPath));
      // The cache may be null; then every call reads from disk and nothing is stored.
      AccountSettings accountSettings = SSManager.Instance.AccountSettingsCache?.Get<AccountSettings>(accountGuid)?.Value;
      if (accountSettings == null)
      {
        // If the constructor throws for an empty or corrupt file, nothing is cached.
        accountSettings = new AccountSettings(settingsPath);
        // Entries live one day; SaveToFile refreshes the same key with the same lifetime.
        SSManager.Instance.AccountSettingsCache?.Set<AccountSettings>(accountGuid, accountSettings, TimeSpan.FromDays(1.0));
      }
      return accountSettings;
    }

    private static IEnumerable<string> EncryptedProperties
    {
      get
      {
        if (AccountSettings.encryptedProperties == null)
        {
          List<string> properties = new List<string>(1);
          // Only writable properties count, sorted by name so the lines packed into Meta come in a
          // stable order.
          IOrderedEnumerable<PropertyDescriptor> descriptors = TypeDescriptor.GetProperties(typeof (AccountSettings)).Cast<PropertyDescriptor>().Where<PropertyDescriptor>(descriptor => !descriptor.IsReadOnly).OrderBy<PropertyDescriptor, string>(descriptor => descriptor.Name);
          foreach (PropertyDescriptor propertyDescriptor in descriptors)
          {
            EncryptedAttribute encryptedAttribute = null;
            // The first EncryptedAttribute found on the property is kept.
            foreach (Attribute attribute in propertyDescriptor.Attributes)
            {
              if (encryptedAttribute == null)
                encryptedAttribute = attribute as EncryptedAttribute;
            }
            if (encryptedAttribute != null)
              properties.Add(propertyDescriptor.Name);
          }
          AccountSettings.encryptedProperties = properties;
        }
        return AccountSettings.encryptedProperties;
      }
    }

    private static HashSet<string> PrivateProperties
    {
      get
      {
        // "Meta" is added by hand because it is a raw entry with no property behind it; the set
        // compares ordinally, unlike the dictionary.
        if (AccountSettings.privateProperties == null)
          AccountSettings.privateProperties = new HashSet<string>(TypeDescriptor.GetProperties(typeof (AccountSettings)).Cast<PropertyDescriptor>().Where<PropertyDescriptor>(descriptor => !descriptor.IsReadOnly && descriptor.Attributes.OfType<PrivateAttribute>().Any<PrivateAttribute>()).Select<PropertyDescriptor, string>(descriptor => descriptor.Name), StringComparer.Ordinal)
          {
            "Meta"
          };
        return AccountSettings.privateProperties;
      }
    }

    /// <summary>
    /// Lazily evaluated: the filter runs each time the result is enumerated.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> GetNonPrivateProperties() => this.Where<KeyValuePair<string, string>>(pair => !AccountSettings.PrivateProperties.Contains(pair.Key));

    /// <summary>
    /// The bytes are decoded as UTF-8 before parsing.
    /// </summary>
    private string ReadSettings(string fileName)
    {
      this.DataOnDisk = Storage.ReadFileContentsWithRetry(fileName);
      return Conversion.FromUtf8(this.DataOnDisk);
    }

    public static string EncryptMetaData(Dictionary<string, string> settings, string key)
    {
      // Maps each encrypted property name to its value in settings (empty string when missing),
      // formats these as name-value lines joined into one string, and AES-GCM encrypts it with
      // key. This works because each [Encrypted] property stores its value under its own name,
      // e.g. Active under "Active".
      return Conversion.ToNameValueLines((IDictionary) AccountSettings.EncryptedProperties.ToDictionary<string, string, string>(encryptedProperty => encryptedProperty, encryptedProperty => settings.GetValueOrDefault<string, string>(encryptedProperty, string.Empty))).ToSingleLine<string>().EncryptWithAesGCM(key);
    }

    /// <summary>
    /// Fire-and-forget form that uses this instance's AccountGuid and ignores the result.
    /// </summary>
    private void RequestSettingsFromAS() => this.TryQueueEventToRequestSettingsFromAS(this.AccountGuid);

    private void RequestSettingsFromAS(string accountGuid) => this.TryQueueEventToRequestSettingsFromAS(accountGuid);

    private bool TryQueueEventToRequestSettingsFromAS() => this.TryQueueEventToRequestSettingsFromAS(this.AccountGuid);

    /// <summary>
    /// A blank GUID returns false without contacting the account manager; otherwise the manager's
    /// result is returned.
    /// </summary>
    private bool TryQueueEventToRequestSettingsFromAS(string accountGuid) => !accountGuid.IsNullOrWhiteSpace() && this.ssFactory.CreateAccountManager().TryQueueEventToRequestSettingsFromAS(accountGuid);

    /// <summary>
    /// Returns the parent directory's name only if it is a GUID, e.g. a file inside a directory
    /// named "temp" gives null.
    /// </summary>
    private string GetAccountGuidFromSettingsPath(string path)
    {
      if (path.IsNullOrWhiteSpace())
        return null;
      string parentDir = Formatting.GetParentDir(path);
      if (parentDir.IsNullOrWhiteSpace())
        return null;
      string fileNameAnyPlatform = Formatting.GetFileNameAnyPlatform(parentDir);
      return fileNameAnyPlatform.IsNullOrWhiteSpace() || !fileNameAnyPlatform.IsGuid() ? null : fileNameAnyPlatform;
    }

    /// <summary>
    /// Returns null for a missing key instead of throwing like the indexer does.
    /// </summary>
    private string GetValue(string key)
    {
      string value;
      this.TryGetValue(key, out value);
      return value;
    }

    /// <summary>
    /// Save the settings instance to disk (and encrypt it if appropriate)
    /// </summary>
    /// <param name="fileName">Path to the settings file to save the data to.</param>
    public void SaveToFile(string fileName)
    {
      // Meta is rebuilt from current values before writing, so the file carries the latest
      // encrypted copy.
      if (this.Generation >= 3)
        this["Meta"] = AccountSettings.EncryptMetaData(this, this.AccountGuid);
      // The warning resource text is written ahead of the entries, all encoded as UTF-8.
      string s = Properties.Resources.AccountSettingsWarning + Conversion.ToNameValueLines((IDictionary) this).ToSingleLine<string>();
      byte[] bytes = Conversion.ToUtf8(s);
      Storage.WriteFileContentsWithRetry(fileName, bytes);
      // The cache and DataOnDisk change only after the write succeeds; a failed write leaves both
      // as they were.
      SSManager.Instance.AccountSettingsCache?.Set<AccountSettings>(this.AccountGuid, this, TimeSpan.FromDays(1.0));
      this.DataOnDisk = bytes;
    }

    /// <summary>
    /// Is this account backing up to the host this process is running on.
    /// </summary>
    public bool IsHomeServer() => SSGlobals.Settings.ServerGuid.SameText(this.HomeServerGuid);

    [Encrypted]
    public DateTime LastSettingsSync
    {
      // Stored in ToFileName form and parsed back with ToDateTime; IsOutdated treats a zero-tick
      // result as never synced.
      get => this.GetValueOrDefault<string, string>("LastSettingsSync").ToDateTime();
      set => this["LastSettingsSync"] = value.ToFileName();
    }

    public string AccountName
    {
      get => this.GetValue(nameof (AccountName));
      set => this[nameof (AccountName)] = value;
    }

    /// <summary>
    /// Read-only: only the file contents or Meta can set it.
    /// </summary>
    public int? AccountId => this.GetNullableIntOrDefault<string>("AccountId");

    public string AccountGroup
    {
      get => this.GetValue(nameof (AccountGroup));
      set => this[nameof (AccountGroup)] = value;
    }

    public int? GroupId => this.GetNullableIntOrDefault<string>("GroupId");

    public int TypeId => this.GetValueOrDefault<string>("TypeId", 0);

    public string AccountGuid
    {
      get => this.GetValue(nameof (AccountGuid));
      set => this[nameof (AccountGuid)] = value;
    }

    /// <summary>
    /// Marked Private so GetNonPrivateProperties leaves it out.
    /// </summary>
    [Private]
    public string FixedKey
    {
      get => this.GetValue(nameof (FixedKey));
      set => this[nameof (FixedKey)] = value;
    }

    public string HomeServerGuid
    {
      get => this.GetValueOrDefault<string, string>("HomeServerGuid");
      set => this["HomeServerGuid"] = value;
    }

    /// <summary>
    /// Version under which the account was first created.
    /// </summary>
    public Version ClientVersion
    {
      // Parsed with ToVersion, with 5.0 passed as the fallback argument.
      get => this.GetValue(nameof (ClientVersion)).ToVersion(new Version(5, 0));
      set => this[nameof (ClientVersion)] = value.ToString();
    }

    /// <summary>
    /// Maximum (i.e. newest) version the account has upgraded to. Will be null if the
    /// account has never been upgraded.
    /// </summary>
    public Version ClientMaxVersion => this.GetValue(nameof (ClientMaxVersion)).ToVersion();

    /// <summary>
    /// Only rises: with a stored 3, setting 2 logs a warning and keeps 3, while 3 or 4 is stored;
    /// an absent entry reads as 1.
    /// </summary>
    public int Generation
    {
      get => this.GetValueOrDefault<string>("Generation", 1);
      set
      {
        if (this.GetValueOrDefault<string>("Generation", 1) > value)
          AccountSettings.logger.Warn<int, int>("Generation cannot be set back from {0} to {1}", this.GetValueOrDefault<string>("Generation", 1), value);
        else
          this["Generation"] = value.ToInvariantString();
      }
    }

    public int ClientProtocolVersion
    {
      // Reads 61 when the entry is absent.
      get => this.GetValueOrDefault<string>("ClientProtocolVersion", 61);
      set => this["ClientProtocolVersion"] = value.ToInvariantString();
    }

    public string PublicAccessURL => this.GetValueOrDefault<string, string>("PublicAccessURL");

    public bool Registered
    {
      get => this.GetValue(nameof (Registered)).ToBool(true);
      set => this[nameof (Registered)] = value.ToString();
    }

    [Encrypted]
    public bool Active
    {
      get => this.GetValue(nameof (Active)).ToBool(true);
      set => this[nameof (Active)] = value.ToString();
    }

    public bool BackupEnabled
    {
      get => this.GetValue(nameof (BackupEnabled)).ToBool(true);
      set => this[nameof (BackupEnabled)] = value.ToString();
    }

    /// <summary>
    /// Configures the Single Instance Store (SIS) behaviour on the Storage Server
    /// </summary>
    public SisBehaviour SisBehaviour
    {
      // Stored as the enum's integer; 0 is passed as the fallback.
      get => (SisBehaviour) this.GetValue("SisBehaviour").ToInt(0);
      set => this["SisBehaviour"] = ((int) value).ToString();
    }

    public bool SisDisabled
    {
      get => this.GetValue(nameof (SisDisabled)).ToBool(true);
      set => this[nameof (SisDisabled)] = value.ToString();
    }

    public long Limit
    {
      // Stored in megabytes, exposed in bytes: "100" reads as 104857600; setting 1572864 (1.5 MB)
      // stores "1", dropping the remainder.
      get => this.GetValue(nameof (Limit)).ToLong() * 1048576L;
      set => this[nameof (Limit)] = (value / 1048576L).ToInvariantString();
    }

    public long HardLimit
    {
      // Without its own entry, HardLimit reuses Limit's megabyte count, e.g. Limit "100" gives
      // 104857600.
      get => this.GetValue(nameof (HardLimit)).ToLong(this.Limit / 1048576L) * 1048576L;
      set => this[nameof (HardLimit)] = (value / 1048576L).ToInvariantString();
    }

    public bool? BackupOperator
    {
      get
      {
        string setting;
        // Null when the key is absent, so an unset value is told apart from false.
        return !this.TryGetValue("BackupOperator", out setting) ? new bool?() : new bool?(setting.ToBool());
      }
    }

    public string[] SlaveAccountServers
    {
      get
      {
        string setting;
        // Split on commas without trimming, so "a, b" gives "a" and " b"; null when absent.
        return !this.TryGetValue("SlaveAccountServers", out setting) ? null : setting.Split(',');
      }
    }

    public DateTime LastASLoginTime
    {
      // The stored key is "LastLoginTime", not the property name.
      get => this.GetValueOrDefault<string, string>("LastLoginTime").ToDateTime();
      set => this["LastLoginTime"] = value.ToFileName();
    }

    [Encrypted]
    public string Features
    {
      get => this.GetValueOrDefault<string, string>("Features");
      set => this["Features"] = value;
    }

    /// <summary>
    /// The FC OnlineBackup quota calculator settings (in XML) for the account.
    /// </summary>
    public string ProfileXML
    {
      get
      {
        string xml = this.GetValue("ProfileXML");
        // A null or empty value is returned as is; otherwise it is base64-decoded and read as
        // UTF-8.
        if (xml.IsNullOrEmpty())
          return xml;
        try
        {
          return Conversion.FromUtf8(Conversion.FromBase64(xml));
        }
        catch (Exception ex)
        {
          AccountSettings.logger.Warn(ex, "Account's ProfileXML setting did not validate, requesting new settings from AccountServer");
          // A value that fails to decode queues a settings request, and the exception still
          // reaches the caller.
          this.RequestSettingsFromAS();
          throw;
        }
      }
    }

    /// <summary>
    /// The FC packages activated and other instrumentation data of the client
    /// </summary>
    public string ClientInstrumentation
    {
      get
      {
        string instrumentation = this.GetValue("ClientInstrumentation");
        if (instrumentation.IsNullOrEmpty())
          return instrumentation;
        try
        {
          return Conversion.FromUtf8(Conversion.FromBase64(instrumentation));
        }
        catch (Exception ex)
        {
          AccountSettings.logger.Warn(ex, "Account's ClientInstrumentation settings did not validate, requesting new settings from AccountServer");
          this.RequestSettingsFromAS();
          throw;
        }
      }
      set
      {
        // Null removes the entry, so the getter then returns null; other values are UTF-8 encoded
        // and then base64, the reverse of the getter.
        if (value == null)
          this.Remove(nameof (ClientInstrumentation));
        else
          this["ClientInstrumentation"] = Conversion.ToUtf8(value).ToBase64();
      }
    }

    /// <summary>
    /// The backup group message stored within the profile.
    /// N.B. It is incorrectly named 'GroupMessage' rather than 'PlanMessage'.
    /// </summary>
    public string GroupMessage
    {
      get => this.GetValue(nameof (GroupMessage));
      set => this[nameof (GroupMessage)] = value;
    }

    public string AdvertURL
    {
      get => this.GetValue(nameof (AdvertURL));
      set => this[nameof (AdvertURL)] = value;
    }

    public bool DisplayAdvert
    {
      get => this.GetValueOrDefault<string, string>("DisplayAdvert").ToBool();
      set => this["DisplayAdvert"] = value.ToString();
    }

    /// <summary>
    /// Used for displaying an update to force upgrade in the AP.
    /// </summary>
    public bool AutoUpdate
    {
      get => this.GetValueOrDefault<string, string>("AutoUpdate").ToBool(true);
      set => this["AutoUpdate"] = value.ToString();
    }

    public long SmallFileThreshold
    {
      // Falls back to the server-wide SmallFileThreshold when the account has none.
      get => this.GetValueOrDefault<string>("SmallFileThreshold", SSGlobals.Settings.SmallFileThreshold);
      set => this["SmallFileThreshold"] = value.ToInvariantString();
    }

    public bool MirroringEnabled
    {
      get => this.GetValue(nameof (MirroringEnabled)).ToBool(true);
      set => this[nameof (MirroringEnabled)] = value.ToString();
    }

    public int MirrorPriority
    {
      get => this.GetValue(nameof (MirrorPriority)).ToInt();
      set => this[nameof (MirrorPriority)] = value.ToInvariantString();
    }

    public bool HsmEnabled
    {
      // Stored under "HSMEnabled"; the dictionary ignores case, so lookups still match.
      get => this.GetValueOrDefault<string>("HSMEnabled", true);
      set => this["HSMEnabled"] = value.ToString();
    }

    public bool RollupMonthly
    {
      get => this.GetValue(nameof (RollupMonthly)).ToBool(true);
      set => this[nameof (RollupMonthly)] = value.ToString();
    }

    public int RollupWindowMin
    {
      get => this.GetValue(nameof (RollupWindowMin)).ToInt(10);
      set => this[nameof (RollupWindowMin)] = value.ToInvariantString();
    }

    public int RollupWindowMax
    {
      get => this.GetValue(nameof (RollupWindowMax)).ToInt(20);
      set => this[nameof (RollupWindowMax)] = value.ToInvariantString();
    }

    public int RollupCount
    {
      get => this.GetValue(nameof (RollupCount)).ToInt(1);
      set => this[nameof (RollupCount)] = value.ToInvariantString();
    }

    public int RollupCountOnMirror
    {
      // Reads -1 when absent.
      get => this.GetValue(nameof (RollupCountOnMirror)).ToInt(-1);
      set => this[nameof (RollupCountOnMirror)] = value.ToInvariantString();
    }

    public bool BakReferEnabled
    {
      get => this.GetValue(nameof (BakReferEnabled)).ToBool();
      set => this[nameof (BakReferEnabled)] = value.ToString();
    }

    public bool RetentionEnabled => this.GetValue(nameof (RetentionEnabled)).ToBool();

    public int? AllBackupsDayCount => this.GetNullableIntOrDefault<string>("AllBackupsDayCount");

    public int? DailyBackupCount => this.GetNullableIntOrDefault<string>("DailyBackupCount");

    public int? MonthlyBackupCount => this.GetNullableIntOrDefault<string>("MonthlyBackupCount");

    public int? MonthlyBackupRank => this.GetNullableIntOrDefault<string>("MonthlyBackupRank");

    public int? MonthlyBackupRankDayOfWeek => this.GetNullableIntOrDefault<string>("MonthlyBackupRankDayOfWeek");

    public int? MonthlyBackupDayOfMonth => this.GetNullableIntOrDefault<string>("MonthlyBackupDayOfMonth");

    public int? MonthlyBackupMode => this.GetNullableIntOrDefault<string>("MonthlyBackupMode");

    public int? YearlyBackupCount => this.GetNullableIntOrDefault<string>("YearlyBackupCount");

    public int? YearlyBackupMonth => this.GetNullableIntOrDefault<string>("YearlyBackupMonth");

    public string RetentionTimeZone => this.GetValueOrDefault<string, string>("RetentionTimeZone");

    /// <summary>
    /// Returns an object containing retention settings suitable for retention policy simulation
    /// </summary>
    public RetentionCriteria RetentionCriteria
    {
      get
      {
        // Each nullable int is cast to its enum only when it has a value, so null still means "not
        // configured"; the casts do no range check.
        return new RetentionCriteria()
        {
          AllBackupsDayCount = this.AllBackupsDayCount,
          DailyBackupCount = this.DailyBackupCount,
          MonthlyBackupCount = this.MonthlyBackupCount,
          MonthlyBackupRank = this.MonthlyBackupRank.HasValue ? new MonthlyBackupRank?((MonthlyBackupRank) this.MonthlyBackupRank.GetValueOrDefault()) : new MonthlyBackupRank?(),
          MonthlyBackupRankDayOfWeek = this.MonthlyBackupRankDayOfWeek.HasValue ? new DayOfWeek?((DayOfWeek) this.MonthlyBackupRankDayOfWeek.GetValueOrDefault()) : new DayOfWeek?(),
          MonthlyBackupDayOfMonth = this.MonthlyBackupDayOfMonth,
          MonthlyBackupMode = this.MonthlyBackupMode.HasValue ? new MonthlyBackupModeEnum?((MonthlyBackupModeEnum) this.MonthlyBackupMode.GetValueOrDefault()) : new MonthlyBackupModeEnum?(),
          YearlyBackupCount = this.YearlyBackupCount,
          YearlyBackupMonth = this.YearlyBackupMonth.HasValue ? new MonthsOfTheYear?((MonthsOfTheYear) this.YearlyBackupMonth.GetValueOrDefault()) : new MonthsOfTheYear?(),
          IanaTimeZoneId = this.RetentionTimeZone
        };
      }
    }

    /// <summary>
    /// The type of integrity check to perform on schedule.
    /// </summary>
    public IntegrityCheckSchedule IntegritySchedule
    {
      // The stored key is "IntegrityCheckType".
      get => (IntegrityCheckSchedule) this.GetValue("IntegrityCheckType").ToInt(0);
      set => this["IntegrityCheckType"] = ((int) value).ToString();
    }

    /// <summary>
    /// Whether the CRCs on the files in the RS directory must be checked during the integrity check.
    /// </summary>
    public bool IntegrityCheckCrcs
    {
      get => this.GetValue("IntegrityCheckBase").ToBool();
      set => this["IntegrityCheckBase"] = value.ToString();
    }

    /// <summary>
    /// Whether the CRCs of the backup sets in the Patch directory must be checked during the integrity check.
    /// </summary>
    public bool IntegrityCheckPatches
    {
      get => this.GetValue("IntegrityCheckPatch").ToBool();
      set => this["IntegrityCheckPatch"] = value.ToString();
    }

    public bool IntegrityFixErrors
    {
      get => this.GetValue("IntegrityCheckFix").ToBool();
      set => this["IntegrityCheckFix"] = value.ToString();
    }

    /// <summary>
    /// An auto-property, not a dictionary entry, so it is never written to the file.
    /// </summary>
    [Private]
    public string FileName { get; set; }

    [Private]
    public bool HasAccountExceededDirectLoginGracePeriod
    {
      get
      {
        DateTime lastAsLoginTime = this.LastASLoginTime;
        // A zero-tick login time never counts as exceeded; otherwise it is true once more than the
        // grace period has passed, e.g. 15 days after the last login against a 14-day grace
        // period.
        return lastAsLoginTime.Ticks != 0L && DateTime.UtcNow - lastAsLoginTime > AccountSettings.directLoginGracePeriod;
      }
    }

    [Private]
    public bool IsOutdated
    {
      get
      {
        DateTime lastSettingsSync = this.LastSettingsSync;
        // Unlike the login check, zero ticks counts as outdated here: settings never synced are
        // treated as stale.
        return lastSettingsSync.Ticks == 0L || DateTime.UtcNow - lastSettingsSync > AccountSettings.directLoginGracePeriod;
      }
    }
  }
}
