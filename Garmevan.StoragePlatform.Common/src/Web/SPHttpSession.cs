/*
 * Holds one HTTP session's identity, credentials and limits, and persists it with
 * DataContractSerializer to a file named by a SHA-256 hash of the session Id. Secrets live in
 * plain fields marked IgnoreDataMember; only their AES-GCM encrypted forms, keyed by
 * Id.ToString(), are serialized, and the plain and encrypted forms are derived from each other
 * lazily on read. Id itself is not serialized, so it must be set on a loaded session before
 * BearerToken or HiddenProperties can be decrypted. SpeedLimit is split among active connections,
 * and SaveSession can be redirected through the static OnSaveSession hook.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Properties;
using Garmevan.StoragePlatform.Common.Security;
using Newtonsoft.Json;
using NLog;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;
using Formatting = Renvinex.Utilities.Strings.Formatting;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// The KnownType list lets a serializer built for the base type, as in SaveSession, write and
    /// read these derived sessions and the listed collection types.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType( typeof( SPHttpBackupSession ) )]
    [KnownType( typeof( SPHttpTunnelSession ) )]
    [KnownType( typeof( SPHttpSnapshotSession ) )]
    [KnownType( typeof( SPHttpInstantDataSession ) )]
    [KnownType( typeof( Dictionary<string, string> ) )]
    [KnownType( typeof( List<string> ) )]
    public class SPHttpSession
    {
        /// <summary>
        /// When set, SaveSession hands each unexpired session to this callback instead of writing a
        /// file.
        /// </summary>
        public static Action<SPHttpSession> OnSaveSession = null;

        /// <summary>
        /// Not readonly, because a deserialized instance skips field initializers and arrives with
        /// a null lock; SaveSession fills it in through LazyInitializer.
        /// </summary>
        private object _lock = new object();

        [DataMember]
        public DateTime Created = DateTime.UtcNow;

        /// <summary>
        /// Not serialized, yet it is the key for every encrypted field and the source of
        /// SessionName.
        /// </summary>
        [IgnoreDataMember]
        public Guid Id;

        /// <summary>
        /// Human friendly name for the session.
        /// </summary>
        [IgnoreDataMember]
        public string SessionName => GetSessionNameFromId( this.Id );

        /// <summary>
        /// Windows username
        /// </summary>
        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// UserGuid in backup.admin
        /// </summary>
        [DataMember]
        public Guid UserGuid { get; set; }

        [IgnoreDataMember]
        public string Password;

        [IgnoreDataMember]
        public bool Authenticated;

        private string passwordEnc;

        [DataMember]
        public string PasswordEnc
        {
            // While no encrypted value is stored, reading this encrypts Password anew on every
            // read without caching it; a null or empty Password is returned as is. A value
            // assigned through the setter wins and is not decrypted back into Password here.
            get => passwordEnc.IsNullOrEmpty() ? Password.IsNullOrEmpty() ? Password : Password.EncryptWithAesGCM( Id.ToString() ) : passwordEnc;
            set => passwordEnc = value;
        }

        /// <summary>
        /// True if this http session has a jwt token (access token) set.
        /// </summary>
        public bool HasBearerToken => !BearerToken.IsNullOrEmpty();

        private int? _tenantId;
        [DataMember]
        public int? TenantId
        {
            get => _tenantId;
            set => _tenantId = value;
        }

        [IgnoreDataMember] private string _bearerTokenEnc;

        [IgnoreDataMember]
        private string _bearerToken;

        /// <summary>
        /// BearerToken and BearerTokenEnc form a pair: setting one clears the other, and reading
        /// either derives it from the other when it is empty. For example, setting BearerToken
        /// nulls the encrypted copy, which the next serialization re-encrypts; a loaded
        /// BearerTokenEnc is decrypted on the first read of BearerToken.
        /// </summary>
        [IgnoreDataMember]
        public string BearerToken
        {
            get
            {
                if ( _bearerToken.IsNullOrEmpty() && !_bearerTokenEnc.IsNullOrEmpty() )
                {
                    _bearerToken = _bearerTokenEnc.DecryptWithAesGCM( Id.ToString() );
                }
                return _bearerToken;
            }
            set
            {
                if ( _bearerToken != value )
                {
                    _bearerToken = value;
                    _bearerTokenEnc = null;
                }
            }
        }

        [DataMember]
        public string BearerTokenEnc
        {
            get
            {
                if ( _bearerTokenEnc.IsNullOrEmpty() && !_bearerToken.IsNullOrEmpty() )
                {
                    _bearerTokenEnc = _bearerToken.EncryptWithAesGCM( Id.ToString() );
                }
                return _bearerTokenEnc;
            }
            set
            {
                if ( _bearerTokenEnc != value )
                {
                    _bearerTokenEnc = value;
                    _bearerToken = null;
                }
            }
        }


        private ImsTokens imsTokens;
        /// <summary>
        /// Parsed from ImsTokensJson on first read and cached. Assigning ImsTokensJson directly
        /// leaves this cache and the encrypted copy unchanged, which is why SetImsTokens clears
        /// both.
        /// </summary>
        [IgnoreDataMember]
        public ImsTokens ImsTokens => imsTokens ?? ( imsTokens = ImsTokensJson.IsNullOrEmpty() ? null : JsonConvert.DeserializeObject<ImsTokens>( ImsTokensJson ) );

        [IgnoreDataMember]
        public string ImsTokensJson;
        private string imsTokensJsonEnc;

        [DataMember]
        public string ImsTokensJsonEnc
        {
            get
            {
                // A stored encrypted value is returned as is, even if ImsTokensJson has changed
                // since; a null or empty ImsTokensJson is returned unencrypted.
                if ( !imsTokensJsonEnc.IsNullOrEmpty() ) return imsTokensJsonEnc;
                if ( ImsTokensJson.IsNullOrEmpty() ) return ImsTokensJson;

                imsTokensJsonEnc = ImsTokensJson.EncryptWithAesGCM( Id.ToString() );

                return imsTokensJsonEnc;
            }
            set => imsTokensJsonEnc = value;
        }

        public void SetImsTokens ( ImsTokens newImsTokens )
        {
            ImsTokensJson = JsonConvert.SerializeObject( newImsTokens );

            // Ensure the other fields are re-generated next time they are retrieved
            imsTokens = null;
            imsTokensJsonEnc = null;
        }

        [DataMember]
        public string RemoteAddress { get; set; }

        [DataMember]
        public string Resource { get; set; }

        /// <summary>
        /// Location for the http session to run against. I.e. a file or folder location.
        /// </summary>
        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public byte[] SessionKey { get; set; }

        [DataMember]
        public Dictionary<string, string> Properties { get; set; }

        [DataMember]
        public string HiddenPropertiesJsonEnc { get; set; }

        [IgnoreDataMember]
        public ReadOnlyDictionary<string, string> HiddenProperties
        {
            get
            {
                // Decrypted and parsed on every read into a fresh read-only copy, so changes must
                // go through SetHiddenProperties; with nothing stored, the result is an empty
                // dictionary.
                var enc = HiddenPropertiesJsonEnc;
                var json = enc?.DecryptWithAesGCM( Id.ToString() );
                var dict = !json.IsNullOrWhiteSpace() ? JsonConvert.DeserializeObject<Dictionary<string, string>>( json ) : new Dictionary<string, string>();
                return new ReadOnlyDictionary<string, string>( dict );
            }
        }

        public void SetHiddenProperties ( Dictionary<string, string> hiddenProperties )
        {
            string rawJson = JsonConvert.SerializeObject( hiddenProperties );
            // Only the encrypted JSON is kept, so Id must already hold its final value when this
            // is called.
            string encJson = rawJson.EncryptWithAesGCM( Id.ToString() );
            HiddenPropertiesJsonEnc = encJson;
        }

        /// <summary>
        /// An object provided by the http client code to hold additional information.
        /// </summary>
        [IgnoreDataMember]
        public object Context { get; set; }

        [DataMember] public DateTime Expire;
        [DataMember] public DateTime LastAccessed;
        [DataMember] public DateTime? ContextDate;
        [DataMember] public List<string> AuthorisedAccounts;

        /// <summary>
        /// Additional context from the configuration file.
        /// - EmailFromMachineName
        /// - BackupSetName
        /// </summary>
        [DataMember]
        public Dictionary<string, object> LogContext { get; set; }

        [DataMember]
        public HttpSessionType SessionType { get; set; }

        /// <summary>
        /// <para>For transient sessions only:</para>
        /// Time to live for session in Memory
        ///
        /// </summary>
        [DataMember]
        public TimeSpan SessionTtl { get; set; }

        [DataMember]
        public string QueryString { get; set; }

        [DataMember]
        public long? SpeedLimit { get; set; }

        [DataMember]
        public List<string> AlternativeEndpoints { get; set; }

        public void SaveSession ()
        {
            // Expired sessions are neither written nor passed to the hook.
            if ( Expire <= DateTime.UtcNow ) return;

            // Allow the Backup Manager to override Saving the session to disk
            if ( OnSaveSession != null )
            {
                OnSaveSession( this );
                return;
            }

            lock ( LazyInitializer.EnsureInitialized( ref _lock ) )
            {
                // Save session to disk
                var file = Formatting.CombinePath( Globals.BaseSettings.SessionsPath, SessionName );
                var serializer = new DataContractSerializer( typeof( SPHttpSession ) );
                using ( var fs = Storage.CreateFile( file, 0 ) )
                {
                    serializer.WriteObject( fs, this );
                }

                // Stamps the file with the session's expiry rather than with the time it was
                // written.
                File.SetLastWriteTimeUtc( file, Expire );
            }
        }

        /// <summary>
        /// Indicates that additional tunnels using this session are currently active.
        /// </summary>
        private int activeConnectionCount = 0;

        public void AddActiveConnection ()
        {
            Interlocked.Increment( ref activeConnectionCount );
        }

        public void RemoveActiveConnection ()
        {
            Interlocked.Decrement( ref activeConnectionCount );
        }

        /// <summary>
        /// Splits SpeedLimit evenly across active connections, truncating: a limit of 1000 with 3
        /// active connections gives 333. A null or 0 limit, or no active connection, gives 0.
        /// </summary>
        public int GetActiveSpeedLimit ()
        {
            // Get the number of active tunnels
            int activeCount = activeConnectionCount;

            if ( SpeedLimit == null || SpeedLimit == 0 ) return 0;
            if ( activeCount <= 0 ) return 0;
            return (int)(SpeedLimit.Value / activeCount);
        }

        public static string GetSessionNameFromId ( Guid sessionId )
        {
            return GetSessionNameFromId( sessionId.ToString() );
        }

        /// <summary>
        /// Hex of the SHA-256 of the UTF-8 bytes. The Guid overload uses ToString()'s default
        /// hyphenated form, so string callers must pass that same form to get the same name.
        /// </summary>
        public static string GetSessionNameFromId ( string sessionId )
        {
            return sessionId.ToUtf8().ToSHA256Hash().ToHex();
        }

        public virtual HttpSession GetDto ( bool clearSensitiveFields = false )
        {
            var dto = new HttpSession();
            SetCommonDtoProperties( dto, clearSensitiveFields );
            return dto;
        }

        /// <summary>
        /// Fixed and DeleteOnFirstUse sessions never need touching. Otherwise, with the default of
        /// 60, a session last accessed 30 seconds ago returns false and one accessed 61 seconds ago
        /// returns true.
        /// </summary>
        public virtual bool NeedsToBeTouched ( int secondsToSkip = 60 )
        {
            if ( SessionType == HttpSessionType.Fixed ||
                 SessionType == HttpSessionType.DeleteOnFirstUse )
            {
                return false;
            }

            var secondsSinceLastAccessed = ( DateTime.UtcNow - LastAccessed ).TotalSeconds;
            // A negative gap, with LastAccessed ahead of the current clock, also returns true.
            return secondsSinceLastAccessed >= secondsToSkip || secondsSinceLastAccessed < 0;
        }

        protected void SetCommonDtoProperties ( HttpSession httpSession, bool clearSensitiveFields )
        {
            httpSession.Location = Location;
            httpSession.SpeedLimit = SpeedLimit;
            httpSession.QueryString = QueryString;
            httpSession.SessionKey = SessionKey.ToHex();
            httpSession.TTL = SessionTtl;
            httpSession.Expire = Expire;
            httpSession.SessionType = SessionType;
            httpSession.UserId = UserName;
            httpSession.UserGuid = UserGuid;
            httpSession.Session = Id.ToString();
            httpSession.Properties = Properties;
            httpSession.AuthorisedAccounts = this.AuthorisedAccounts;
            // Negative once the session has expired.
            httpSession.SecondsUntilExpire = ( this.Expire - DateTime.UtcNow ).TotalSeconds;

            // Only the session id and key are cleared; the user fields, properties and authorised
            // accounts stay in the DTO.
            if ( clearSensitiveFields )
            {
                httpSession.Session = null;
                httpSession.SessionKey = null;
            }
        }
    }
}
