/*
 * Describes one client plugin whose number is normalised when it is set. The Nr setter looks the
 * value up in remappedPlugins and stores the mapped number, while OldNr keeps the value exactly as
 * assigned. For example, assigning 26 or 27 gives Nr 22 with OldNr 26 or 27, while 5 gives 5 for
 * both.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    [Serializable]
    public class ClientPlugin
    {
        /// <summary>
        /// Keys are incoming plugin numbers and values their replacements; numbers not listed pass
        /// through unchanged.
        /// </summary>
        public static readonly Dictionary<int, int> remappedPlugins = new Dictionary<int, int>
        {
            { 14, 7 },
            { 17, 8 },
            { 26, 22 },
            { 27, 22 }
        };

        public int Nr
        {
            get => _nr;
            set
            {
                _oldnr = value;
                if (!remappedPlugins.TryGetValue(value, out _nr))
                    _nr = value;
            }
        }

        private int _nr;

        public int OldNr => _oldnr;

        private int _oldnr;

        public string Name
        {
            get => name;
            set => name = value;
        }

        private string name;

        public string Description { get; set; }

        public Version Version { get; set; }

        public bool Available { get; set; }

        public bool Deprecated { get; set; }
    }
}
