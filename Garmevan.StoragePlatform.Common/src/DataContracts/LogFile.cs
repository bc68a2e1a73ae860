using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Extensions;
using Newtonsoft.Json;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.DataContracts
{
	/// <summary>
	/// Information about a log file and its current content if requested.
	/// </summary>
 	[DataContract]
	public class LogFile
	{
		[DataMember()]
		public string Date
		{
			get
			{
				return LogDate.ToString("yyyy-MM-dd");
			}
			private set
			{
				DateTime dt;
				if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
				{
					LogDate = dt;
				}
			}
		}

		[DataMember()]
		public string Name
		{
 			get
			{
				return Path.GetFileName(FullPath);
			}
			private set
			{
 			}
		}

		internal string FullPath
		{ get; set; }
		internal DateTime LogDate
		{ get; set; }

		public LogFile() { }

	}
	/// <summary>
	/// A single line of log file content.
	/// </summary>
 	[DataContract]
	public class LogLine
	{
		[DataMember()]
		public string Message
		{ get; set; }
		[DataMember()]
		public string Colour
		{ get; set; }

        public LogLine() { }
    }
}
