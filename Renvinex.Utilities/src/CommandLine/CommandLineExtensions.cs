/*
 * Parses command-line strings into a new T whose case-insensitive Arguments and UnknownArguments
 * dictionaries record what was seen. Leading slashes and dashes are stripped from each argument
 * before it is split into a name and an optional value. A name listed in a public property's
 * StartupArgumentAttribute sets that property through SetPropertyValue; any other name is stored
 * as unknown. Errors are logged per argument, and rethrown only when throwOnError is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NLog;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.CommandLine
{
    public static class CommandLineExtensions
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static T ParseArguments<T>(this string[] args, bool throwOnError = false)
            where T : ICommandLineArguments, new()
        {
            var argsInstance = new T
            {
                Arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                UnknownArguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            };

            // Null or empty input still returns an instance with empty dictionaries, never null.
            if (args == null || args.Length == 0)
                return argsInstance;

            var attributes = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                      .Select(prop => prop.GetCustomAttribute<StartupArgumentAttribute>(false))
                                      .Where(a => a != null)
                                      .ToList();

            // Any mix of leading '/' and '-' is removed, so "--verbose" and "/verbose" both become
            // "verbose".
            string[] arguments = args.Select(x => x.TrimStart('/', '-')).ToArray();
            foreach (string arg in arguments)
            {
                try
                {
                    bool hasValue = arg.ExtractNameAndValue(out string name, out string value);

                    var attributeInfo = attributes.FirstOrDefault(x => x.Options.Contains(name, StringComparer.OrdinalIgnoreCase));
                    if (attributeInfo == null)
                    {
                        // An unknown flag with no value is stored as "True".
                        if (!hasValue)
                            value = bool.TrueString;

                        // A repeated name makes Add throw; the catch logs it and parsing continues
                        // with the next argument unless throwOnError is true.
                        argsInstance.UnknownArguments.Add(name, value);
                        argsInstance.Arguments.Add(name, value);
                    }
                    else
                    {
                        var propertyInfo = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                                    .First(p => p.GetCustomAttribute<StartupArgumentAttribute>()?.Options.Contains(name, StringComparer.OrdinalIgnoreCase) == true);

                        var argValue = SetPropertyValue(argsInstance, hasValue, value, propertyInfo);
                        // A valueless non-bool option yields null here, so it is recorded with a
                        // null value and its property is left unchanged.
                        argsInstance.Arguments.Add(name, argValue?.ToString());
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unable to parse argument {0}. {1}", arg, ex.Message);
                    if (throwOnError)
                        throw;
                }
            }

            return argsInstance;
        }

        private static object SetPropertyValue<T>(T argsInstance, bool hasDefinedValue, string value, PropertyInfo propertyInfo)
            where T : ICommandLineArguments, new()
        {
            object argValue;
            // Unwraps Nullable so an int? property converts the text as int.
            var propertyType = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;

            if (!hasDefinedValue)
            {
                if (propertyType == typeof(bool))
                    argValue = true;
                else
                    return null;
            }
            else
            {
                // Text that does not fit the type, such as "abc" for an int property, throws, and
                // ParseArguments catches it.
                argValue = value == null ? null : Convert.ChangeType(value, propertyType);
            }

            if (argValue != null)
                propertyInfo.SetValue(argsInstance, argValue);

            return argValue;
        }
    }
}
