/*
 * Parses a user-agent string of the form product-edition/version (name=value;...) into product,
 * edition and version, plus a dictionary of pairs taken from the parenthesised part. The
 * constructor does all the splitting. The other properties each read one key from that dictionary
 * on demand, returning null or a fixed default when the dictionary was never built or the value
 * does not parse. Licences is cached after its first read. ClientAddress and CpuInfo are not taken
 * from the string and are left for callers to set.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.BackupClient;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.Web
{
    public class UserAgentInfo
    {
        /// <summary>
        /// Stays null when the string contains no '/' or space, which is how the properties tell a
        /// bare product name from an empty info list.
        /// </summary>
        private readonly Dictionary<string, string> info;
        private List<ClientPlugin> pluginList;
        public string ClientAddress;

        public UserAgentInfo( string userAgentString )
        {
            // At most three sections, so the info part keeps its spaces: "App-Pro/2.1 (gen=2;
            // os=x)" gives "App-Pro", "2.1" and "(gen=2; os=x)", and the split on '-' then gives
            // ProductName "App" and Edition "Pro".
            var sections = userAgentString.Split( new[] { '/', ' ' }, 3 );
            var prodSection = sections[0].Split( new[] { '-' } );
            ProductName = prodSection[0];

            if ( prodSection.Length > 1 )
            {
                Edition = prodSection[1];
            }

            if ( sections.Length > 1 )
            {
                if ( !sections[1].StartsWith( "(" ) )
                {
                    VersionString = sections[1];

                    Version clientVersion;
                    // Version.TryParse needs at least major.minor, so a bare "2" keeps
                    // VersionString but leaves Version null.
                    if ( Version.TryParse( VersionString, out clientVersion ) )
                    {
                        Version = clientVersion;
                    }

                    if ( sections.Length > 2 )
                    {
                        InfoString = sections[2];
                    }
                    else
                    {
                        InfoString = string.Empty;
                    }
                }
                else
                {
                    // With no version, the info is cut from the original string after the product
                    // and one separator, because the three-way split would break it at a space:
                    // "App (a=1; b=2)" gives "(a=1; b=2)".
                    InfoString = userAgentString.Substring( sections[0].Length + 1 );
                }

                // Only a parenthesised info part is parsed; anything else, including an empty one,
                // gives an empty dictionary rather than null.
                if ( InfoString.StartsWith( "(" ) )
                {
                    InfoString = InfoString.TrimStart( '(' ).TrimEnd( ')' );
                    info = InfoString.CSVtoList<string>( ';' ).ToNameValueList();
                }
                else
                {
                    info = new Dictionary<string, string>();
                }
            }
        }

        public string ProductName { get; }
        public string Edition { get; }
        public string VersionString { get; }
        public Version Version { get; }
        public string InfoString { get; }

        public int? Generation
        {
            // Defaults to 1, not null, when there is no info, no gen key or a non-integer value.
            get { int gen; return info != null && int.TryParse( info.GetValueOrDefault( "gen" ), out gen ) ? gen : 1; }
        }

        public int? ProtocolVer
        {
            get { int protocol; return info != null && int.TryParse( info.GetValueOrDefault( "protocol" ), out protocol ) ? protocol : null; }
        }

        public string BrandId
        {
            get
            {
                if ( info == null ) return null;
                // Split always returns at least one part, so a missing brandid yields an empty
                // string here rather than null.
                var brandIdPart = info.GetValueOrDefault( "brandid", "" );
                var brandParts = brandIdPart.Split( '=' );
                return brandParts.Length > 0 ? brandParts[0] : null;
            }
        }

        public int RetentionVersion
        {
            get { string ret; int ver; return info != null && info.TryGetValue( "RetentionVersion", out ret ) && int.TryParse( ret, out ver ) ? ver : 0; }
        }

        /// <summary>
        /// A brandid value of "b=3.1" gives BrandId "b", 3 here and BrandVersion 3.1; "b=3" fails
        /// Version parsing, giving null here and 0.0 from BrandVersion.
        /// </summary>
        public int? BrandCompatibilityVersion
        {
            get
            {
                if ( info == null ) return null;
                var brandIdPart = info.GetValueOrDefault( "brandid", "" );
                var brandParts = brandIdPart.Split( '=' );
                Version ver;
                return brandParts.Length > 1 && Version.TryParse( brandParts[1], out ver ) ? ver.Major : null;
            }
        }

        public Version BrandVersion
        {
            get
            {
                if ( info == null ) return new Version( 0, 0 );
                var brandIdPart = info.GetValueOrDefault( "brandid", "" );
                var brandParts = brandIdPart.Split( '=' );
                Version ver;
                return brandParts.Length > 1 && Version.TryParse( brandParts[1], out ver ) ? ver : new Version( 0, 0 );
            }
        }

        /// <summary>
        /// No info or no licences means ESE; otherwise the first licence's number is taken as the
        /// ClientType value.
        /// </summary>
        public ClientType ClientType => Licences == null || Licences.Count == 0 ? ClientType.ESE : (ClientType)Licences[0].Nr;

        public List<ClientPlugin> Licences
        {
            get
            {
                if ( info == null ) { return null; }
                // Built on first read and reused. Entries are nr=version separated by commas:
                // "5=1.0,7" gives plugin 5 at version 1.0 and plugin 7 with a null version, and an
                // entry whose number is not an integer is skipped.
                if ( pluginList == null )
                {
                    pluginList = new List<ClientPlugin>();
                    var items = info.GetValueOrDefault( "licences", "" ).CSVtoList<string>( ',' );
                    foreach ( var item in items )
                    {
                        var parts = item.Split( '=' );
                        var version = default( Version );
                        if ( parts.Length > 1 )
                        {
                            // A failed parse sets version to null, so a bad version keeps the
                            // entry with a null version.
                            Version.TryParse( parts[1], out version );
                        }

                        int nr;
                        if ( int.TryParse( parts[0], out nr ) )
                        {
                            pluginList.Add( new ClientPlugin { Nr = nr, Version = version } );
                        }
                    }
                }
                return pluginList;
            }
        }

        public string VM
        {
            get { return info == null ? null : info.GetValueOrDefault( "vm" ); }
        }

        public Version VMVersion
        {
            // Underscores are turned into dots first, so "6_7_0" parses as 6.7.0.
            get { string ver; Version verVer; return info != null && info.TryGetValue( "vmversion", out ver ) && Version.TryParse( ver.Replace( '_', '.' ), out verVer ) ? verVer : null; }
        }

        public string OS
        {
            get { return info?.GetValueOrDefault( "os" ); }
        }

        public Version OSVersion
        {
            get { Version verVer; return info != null && Version.TryParse( info.GetValueOrDefault( "osversion" ), out verVer ) ? verVer : null; }
        }

        public string OSArch => info?.GetValueOrDefault( "osarch" );

        public string UpdateArch => info?.GetValueOrDefault( "updatearch" );

        public int? MemMB
        {
            get { int intMem; return info != null && int.TryParse( info.GetValueOrDefault( "mem-mb" ), out intMem ) ? intMem : null; }
        }

        public int? CPU
        {
            get { int intCpu; return info != null && int.TryParse( info.GetValueOrDefault( "cpu" ), out intCpu ) ? intCpu : null; }
        }

        public string CpuInfo { get; set; }

        public bool? BackupOperator
        {
            get { return info == null ? null : info.GetValueOrDefault( "bo" ).SameText( "true" ); }
        }

        public Version JavaPackageVersion
        {
            get { Version ver; return info != null && Version.TryParse( info.GetValueOrDefault( "jrepackageversion" ), out ver ) ? ver : null; }
        }

        public string JavaCompatibility
        {
            get { return info?.GetValueOrDefault( "jrecompatibilityversion" ); }
        }

        /// <summary>
        /// Compared case-insensitively, so "spconsole" also matches.
        /// </summary>
        public bool IsSPConsole => string.Equals( this.ProductName, "SPConsole", StringComparison.OrdinalIgnoreCase );
    }
}
