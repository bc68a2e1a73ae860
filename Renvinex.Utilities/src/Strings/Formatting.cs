using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Renvinex.Utilities.Strings
{
    /// <summary>
    /// Text formatting and path helpers. Paths may come from either platform, so both '/' and '\'
    /// are taken as separators where a name says "AnyPlatform".
    /// </summary>
    public static partial class Formatting
    {
        private static readonly char[] AnySeparators = { '/', '\\' };
        private static readonly string[] SizeUnits = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        public static bool IsNullOrWhiteSpace(this string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        /// <summary>A number in the given .NET format, by default with group separators ("N0").</summary>
        public static string FormatValue(long value, string format)
        {
            return value.ToString(format ?? "N0");
        }

        /// <summary>Joins a path and a name with one separator; a rooted name replaces the path.</summary>
        public static string CombinePath(string path, string name)
        {
            return Path.Combine(path ?? string.Empty, name ?? string.Empty);
        }

        public static string CombinePaths(this string path, params string[] names)
        {
            foreach (var name in names)
            {
                path = CombinePath(path, name);
            }
            return path;
        }

        /// <summary>Joins a path and a name with one separator without checking either.</summary>
        public static string CombinePathUnchecked(this string path, string name)
        {
            if (string.IsNullOrEmpty(path))
            {
                return name;
            }
            if (string.IsNullOrEmpty(name))
            {
                return path;
            }
            char last = path[path.Length - 1];
            return last == Path.DirectorySeparatorChar || last == Path.AltDirectorySeparatorChar
                ? path + name
                : path + Path.DirectorySeparatorChar + name;
        }

        public static string GetParentDir(this string path)
        {
            return Path.GetDirectoryName(path.TrimEnd(AnySeparators));
        }

        public static string GetFileNameAnyPlatform(this string path)
        {
            if (path == null)
            {
                return null;
            }
            string trimmed = path.TrimEnd(AnySeparators);
            int index = trimmed.LastIndexOfAny(AnySeparators);
            return index < 0 ? trimmed : trimmed.Substring(index + 1);
        }

        public static string GetDirectoryNameAnyPlatform(this string path)
        {
            if (path == null)
            {
                return null;
            }
            string trimmed = path.TrimEnd(AnySeparators);
            int index = trimmed.LastIndexOfAny(AnySeparators);
            return index < 0 ? string.Empty : trimmed.Substring(0, index);
        }

        /// <summary>The pieces of a path split at either separator, empty pieces left out.</summary>
        public static string[] SplitPath(this string path)
        {
            return path.Split(AnySeparators, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Turns the separators of a path into this platform's.</summary>
        public static string LocalizeSeparators(this string path)
        {
            if (path == null)
            {
                return null;
            }
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path.Replace('/', '\\');
        }

        /// <summary>
        /// Expands environment variables written as ${NAME} or %NAME%; an unknown name stays as written.
        /// </summary>
        public static string ExpandTokens(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            string expanded = Regex.Replace(text, @"\$\{([^}]+)\}", match =>
            {
                string value = GetSpecialFolderOrVariable(match.Groups[1].Value);
                return value ?? match.Value;
            });
            return Environment.ExpandEnvironmentVariables(expanded);
        }

        private static string GetSpecialFolderOrVariable(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (value != null)
            {
                return value;
            }
            if (Enum.TryParse(name, true, out Environment.SpecialFolder folder))
            {
                return Environment.GetFolderPath(folder);
            }
            return null;
        }

        public static string ToHex(this byte[] bytes)
        {
            return bytes == null ? null : ToHex(bytes, 0, bytes.Length);
        }

        public static string ToHex(this byte[] bytes, int offset, int count)
        {
            return Convert.ToHexString(bytes, offset, Math.Min(count, bytes.Length - offset)).ToLowerInvariant();
        }

        public static string ToInvariantString(this long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToInvariantString(this int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToInvariantString(this double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A size with its unit, e.g. 1536 gives "1.50 KB"; with a sign when asked.</summary>
        public static string ToSizeString(this long size, bool withSign = false)
        {
            return FormatSize(size, withSign, "0.00");
        }

        private static string FormatSize(long size, bool withSign, string format, bool atLeastKiloBytes = false)
        {
            double value = Math.Abs((double)size);
            int unit = 0;
            while ((value >= 1024 || (atLeastKiloBytes && unit == 0)) && unit < SizeUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            string sign = size < 0 ? "-" : withSign && size > 0 ? "+" : string.Empty;
            string number = unit == 0 ? value.ToString("0", CultureInfo.InvariantCulture) : value.ToString(format, CultureInfo.InvariantCulture);
            return sign + number + " " + SizeUnits[unit];
        }

        /// <summary>The text of an enum value's [Description], else its name.</summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field == null ? null : (System.ComponentModel.DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute));
            return description?.Description ?? value.ToString();
        }

        /// <summary>The name with each character that a file name may not hold replaced.</summary>
        public static string ReplaceInvalidFileNameChars(this string name, char replacement)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(name);
            for (int i = 0; i < builder.Length; i++)
            {
                if (Array.IndexOf(invalid, builder[i]) >= 0 || builder[i] == '\\' || builder[i] == '/')
                {
                    builder[i] = replacement;
                }
            }
            return builder.ToString();
        }

        /// <summary>Reads the GUID that names an index file ("{guid}.index...").</summary>
        public static bool TryGetIndexGuidFromFilePath(this string path, out Guid indexGuid)
        {
            string name = path.GetFileNameAnyPlatform() ?? string.Empty;
            int dot = name.IndexOf('.');
            return Guid.TryParse(dot < 0 ? name : name.Substring(0, dot), out indexGuid);
        }
    }

    /// <summary>
    /// <see cref="Formatting.CombinePath"/> as an extension of a path; apart, as callers also call it
    /// by its simple name under "using static Formatting", which does not reach extension methods.
    /// </summary>
    public static class PathExtensions
    {
        public static string CombinePath(this string path, string name) => Formatting.CombinePath(path, name);
    }
}
