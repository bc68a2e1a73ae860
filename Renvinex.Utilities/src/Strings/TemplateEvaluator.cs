/*
 * Fills text templates by replacing tags with values taken from a shared environment dictionary,
 * from the current row of an IDataReader, or from whole sub-templates. The '?' overload drives the
 * outer pass: it asks a callback for a template and reader for each tag, renders each one with the
 * row-by-row overload, splices the results in, and rescans until no '?' tags remain. The
 * row-by-row overload repeats its template once per row and can also sum numeric columns. Every
 * path writes through ReplaceTags, which enforces the size limit, and resolves each tag through
 * GetValueForTag, which looks up the value and applies EscapeFunc.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;

namespace Renvinex.Utilities.Strings
{
	public class TemplateEvaluator
	{
		/// <summary>
		/// Checked before any data column using the tag name lowered by ToLowerInvariant, so only
		/// lowercase keys can ever match.
		/// </summary>
		private readonly Dictionary<string, string> environment;
		private readonly long maxSize;
		private readonly bool concurrencyEnabled;
		private readonly string separator;

		/// <summary>
		/// Applied to every resolved value unless the tag text ends with "format=bare"; when null,
		/// values are used exactly as GetValue returns them.
		/// </summary>
		public Func<string, string> EscapeFunc;

		public TemplateEvaluator(Dictionary<string, string> environment, string separator, long maxSize, bool concurrencyEnabled)
		{
			this.environment = environment;
			this.separator = separator;
			this.maxSize = maxSize;
			this.concurrencyEnabled = concurrencyEnabled;
		}

		public void Eval(string template, StringBuilder output)
		{
			var tags = TagFinder.GetTags(template, '$').ToArray();
			ReplaceTags(template, tags,
				tag => GetValueForTag(tag, environment, null), output, maxSize);
		}

		public string Eval(string rootTemplate, Func<string, (string template, IDataReader dataReader)> onGetTemplateAndDataReaderForTag,
			CancellationToken cancellationToken)
		{
			var template = rootTemplate;
			var tags = TagFinder.GetTags(template, '?').ToArray();
			if (tags.Length == 0)
				return template;

			// We shouldn't be nested more than 4 or so levels deep. If we are, bail.
			var maxRecursion = 16;

			var output = new StringBuilder();
			// Each pass resolves the '?' tags in the current text and then rescans the result,
			// because a sub-template's output may itself contain '?' tags.
			while (tags.Length != 0)
			{
				cancellationToken.ThrowIfCancellationRequested();

				// The counter starts at 16 and is decremented before the check, so passes 1 to 15
				// run and the 16th throws.
				maxRecursion--;
				if (maxRecursion <= 0)
					throw new AppException("Template is nested too deep");

				output.Clear();

				// Keyed by tag text, so a tag that appears twice is evaluated once per occurrence
				// but stores a single value, which every occurrence then receives.
				var tagValues = new Dictionary<string, string>(tags.Length);
				if (concurrencyEnabled && tags.Length > 1)
				{
					// One task per tag; the shared dictionary is written under a lock because
					// Dictionary does not support concurrent writes, and WaitAll throws on any
					// task failure or cancellation before any replacement happens.
					var waitHandles = new Task[tags.Length];
					for (var i = 0; i < tags.Length; i++)
					{
						// Copied into a local so that each lambda captures its own tag and not the
						// shared loop variable.
						var tag = tags[i].Value;
						waitHandles[i] = Task.Run(() =>
						{
							var (tagTemplate, tagDataReader) = onGetTemplateAndDataReaderForTag(tag);
							var tagOutput = new StringBuilder();
							using (tagDataReader)
								Eval(tagTemplate, tagDataReader, null, tagOutput, cancellationToken);
							var value = tagOutput.ToString();
							lock (tagValues)
								tagValues[tag] = value;
						}, cancellationToken);
					}

					Task.WaitAll(waitHandles, cancellationToken);
				}
				else
				{
					foreach (var tagData in tags)
					{
						var (tagTemplate, tagDataReader) = onGetTemplateAndDataReaderForTag(tagData.Value);
						var tagOutput = new StringBuilder();
						using (tagDataReader)
							Eval(tagTemplate, tagDataReader, null, tagOutput, cancellationToken);
						tagValues[tagData.Value] = tagOutput.ToString();
					}
				}

				// Every tag was filled in above, so this indexer cannot miss.
				ReplaceTags(template, tags, tag => tagValues[tag], output, maxSize);
				template = output.ToString();
				tags = TagFinder.GetTags(template, '?').ToArray();
			}

			return template;
		}

		public int Eval(string template, IDataReader dataReader,
			Dictionary<string, long> columnTotals, StringBuilder output, CancellationToken cancellationToken)
		{
			var tags = TagFinder.GetTags(template, '$').ToArray();

			if (dataReader == null)
			{
				ReplaceTags(template, tags, tag => GetValueForTag(tag, environment, null), output, maxSize);
				return 0;
			}

			columnTotals?.Clear();
			var rowCount = 0;
			// The test looks at the whole template, so a single bare tag anywhere turns off the
			// row separator for every row.
			var bareFormat = template.ToLower().Contains("format=bare");

			long[] columnNumberTotals = null;
			// Text that was already in output before this call is left out of the limit check made
			// after each row.
			var startLength = output.Length;
			using (dataReader)
			{
				while (dataReader.Read())
				{
					cancellationToken.ThrowIfCancellationRequested();

					rowCount++;
					// Sized from the first row's FieldCount; when there are no rows it stays null,
					// so columnTotals is left cleared and empty.
					if (columnNumberTotals == null && columnTotals != null)
						columnNumberTotals = new long[dataReader.FieldCount];

					if (rowCount > 1 && !bareFormat)
					{
						if (separator != null)
							output.Append(separator);
						else
							output.AppendLine();
					}

					ReplaceTags(template, tags, tag => GetValueForTag(tag, environment, dataReader), output, maxSize);
					if (output.Length - startLength > maxSize)
						throw new AppException("The template result is too big; the maximum result size is currently set to " +
							Formatting.ToSizeStringTrimmed(maxSize, true));

					if (columnNumberTotals == null)
						continue;

					// Only int, long, double, decimal and float values count. The cast truncates
					// toward zero, so 2.9 adds 2 and -2.9 adds -2. Any other type, DBNull
					// included, adds nothing.
					for (var i = 0; i < columnNumberTotals.Length; i++)
					{
						switch (dataReader[i])
						{
							case int value:
								columnNumberTotals[i] += value;
								break;
							case long value:
								columnNumberTotals[i] += value;
								break;
							case double value:
								columnNumberTotals[i] += (long)value;
								break;
							case decimal value:
								columnNumberTotals[i] += (long)value;
								break;
							case float value:
								columnNumberTotals[i] += (long)value;
								break;
						}
					}
				}

				if (columnNumberTotals == null)
					return rowCount;

				for (var i = 0; i < columnNumberTotals.Length; i++)
					columnTotals.Add(dataReader.GetName(i).ToLowerInvariant(), columnNumberTotals[i]);
			}

			return rowCount;
		}

		private static void ReplaceTags(string template, (int startIndex, int length, string value)[] tags, Func<string, string> onGetValueForTag,
			StringBuilder output, long maxSize)
		{
			// All values are resolved before anything is written, so an oversized result throws
			// without leaving partial text in output.
			var replacedTags = new (int startIndex, int length, string value)[tags.Length];
			int totalTagLength = 0;
			int totalReplacedTagsLength = 0;
			for (var i = 0; i < tags.Length; i++)
			{
				var (startIndex, length, tag) = tags[i];
				var tagValue = onGetValueForTag(tag);
				totalTagLength += length;
				totalReplacedTagsLength += tagValue.Length;
				replacedTags[i] = (startIndex, length, tagValue);
			}

			// Example: a 100-char template with two 10-char tags whose values are 30 and 5 chars
			// gives 100 - 20 + 35 = 115. The limit applies per call; Eval checks the rows'
			// accumulated output.
			var maxTotalLength = template.Length - totalTagLength + totalReplacedTagsLength;
			if (maxTotalLength > maxSize)
				throw new AppException("The template result is too big; the maximum result size is currently set to " +
					Formatting.ToSizeStringTrimmed(maxSize, true));

			output.EnsureCapacity(output.Length + maxTotalLength);
			var nextStartIndex = 0;
			// Copies the literal text between tags and then each value, which requires the tags to
			// be in ascending start order with no overlaps; tags at 5 (length 4) and 12 (length 3)
			// copy template[0..5), value one, template[9..12), value two, then the tail from 15.
			foreach (var (startIndex, length, value) in replacedTags)
			{
				if (startIndex > nextStartIndex)
					output.Append(template, nextStartIndex, startIndex - nextStartIndex);
				output.Append(value);
				nextStartIndex = startIndex + length;
			}

			if (nextStartIndex < template.Length)
				output.Append(template, nextStartIndex, template.Length - nextStartIndex);
		}

		private string GetValueForTag(string tag, IReadOnlyDictionary<string, string> environment, IDataRecord dataRecord)
		{
			var value = GetValue(tag, environment, dataRecord);
			// EndsWith looks only at the end of the raw tag, so "format=bare" must be the last
			// option for escaping to be skipped; GetValue returns bare text unencoded wherever the
			// option appears.
			if (EscapeFunc != null && !tag.EndsWith("format=bare"))
				return EscapeFunc(value);
			return value;
		}

		private static string GetValue(string tag, IReadOnlyDictionary<string, string> environment, IDataRecord dataRecord)
		{
			string tagName;
			string format = null;

			// Options follow the name, separated by single spaces. Only "format=" is recognised,
			// its key matched case-insensitively, and a later one overrides an earlier one.
			if (tag.IndexOf(' ') >= 0)
			{
				var parts = tag.Split(' ');
				tagName = parts[0];
				for (var i = 1; i < parts.Length; i++)
				{
					var part = parts[i];
					var eqPos = part.IndexOf('=');
					if (eqPos == "format".Length && part.Substring(0, eqPos).Equals("format", StringComparison.OrdinalIgnoreCase))
						format = part.Substring(eqPos + 1);
				}
			}
			else
				tagName = tag;

			if (environment.TryGetValue(tagName.ToLowerInvariant(), out var environmentValue))
				return environmentValue;

			// A name that starts with "${" is passed to Formatting.ExpandTokens and is not looked
			// up in the row.
			if (tagName.Length > 2 && tagName[0] == '$' && tagName[1] == '{')
				return Formatting.ExpandTokens(tagName);

			if (dataRecord == null)
				return string.Empty;

			object fieldValue;
			try
			{
				fieldValue = dataRecord[tagName];
			}
			catch (IndexOutOfRangeException)
			{
				// When the record has no such column, the raw tag text, options included, is left
				// in place of a value.
				return tag;
			}

			// DBNull passes this check and is later rendered through ToString, which gives an
			// empty string.
			if (fieldValue == null)
				return string.Empty;

			switch (fieldValue)
			{
				case string text:
					if (format != null)
						switch (format.ToLowerInvariant())
						{
							case "csv":
								// The text is split first and each item is encoded. Text with no
								// comma falls through to plain encoding, and so does any parse
								// failure.
								var encodedText = text;
								if (Formatting.IsNullOrEmpty(encodedText) || encodedText.IndexOf(',') < 0)
									break;
								try
								{
									var html = new StringBuilder();
									// With "a,<b>" the result is "a<br>&lt;b&gt;<br>": each item
									// is HTML-encoded and followed by "<br>", the last one
									// included.
									var items = encodedText.CSVtoList<string>();
									foreach (var item in items)
									{
										html.Append(WebUtility.HtmlEncode(item));
										html.Append("<br>");
									}
									return html.ToString();
								}
								catch (Exception)
								{
									break;
								}

							case "linebreaks":
								if (!Formatting.IsNullOrEmpty(text) && (text.IndexOf('\r') >= 0 || text.IndexOf('\n') >= 0))
								{
									try
									{
										var html = new StringBuilder();
										var lines = text.GetLines();
										foreach (var line in lines)
										{
											html.Append(WebUtility.HtmlEncode(line));
											html.Append("<br>");
										}

										return html.ToString();
									}
									catch (Exception)
									{
										break;
									}
								}

								break;

							case "bare":
								return text;
						}
					// Any other format, and any csv or linebreaks case that fell through, ends
					// here with the whole text HTML-encoded.
					return WebUtility.HtmlEncode(text);

				case int value:
					return Formatting.FormatValue(value, format);

				case long value:
					return Formatting.FormatValue(value, format);

				case double value:
					// The N2 and N3 defaults use the current culture's separators, so 1234.5
					// renders as "1,234.50" under an English culture.
					return value.ToString(format ?? "N2");

				case decimal value:
					return value.ToString(format ?? "N2");

				case float value:
					return value.ToString(format ?? "N3");

				case DateTime value:
					// ToLocalTime treats an Unspecified kind as UTC and leaves a Local one
					// unchanged; the default pattern gives a two-digit day, abbreviated month,
					// four-digit year and 24-hour time.
					return value.ToLocalTime().ToString(format ?? "dd MMM yyyy HH:mm");

				case bool value:
					return value.ToString();

				case Guid value:
					return value.ToString();
			}

			return fieldValue.ToString();
		}
	}
}
