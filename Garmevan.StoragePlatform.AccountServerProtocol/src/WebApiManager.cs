/*
 * Runs a stored report query for a web API name and returns its rows as JSON or CSV text. The name
 * is looked up as a Report, and the caller's admin right is checked against it. Its ReportTemplate
 * query then runs on the entity context's connection, with matching request values bound as
 * parameters. All rows are read into memory before they are formatted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.AccountServerProtocol
{
    /// <summary>
    /// The web API under /api/web and /api/web2 (ASCommsManager.GenerateWebApi): the name after the path is a report
    /// whose template query is run, with the request's query values as its parameters, and its rows are answered as
    /// JSON (a name without extension) or as CSV (name.csv). An unknown name gives FileNotFoundException (404), an
    /// administrators' report asked by anyone else InvalidOperationException (403).
    /// </summary>
    public static class WebApiManager
    {
        public static string GenerateWebApi(CallContext callContext, string apiName, Dictionary<string, string> queryParams, CancellationToken cancellationToken)
        {
            // For "sales.csv" the name is "sales" and csv is true; for "sales" or "sales.json" csv
            // is false and JSON is answered. The extension test ignores case.
            var name = Path.GetFileNameWithoutExtension(apiName);
            var csv = string.Equals(Path.GetExtension(apiName), ".csv", StringComparison.OrdinalIgnoreCase);
            using (var db = new StoragePlatformEntities())
            {
                var report = db.Report.AsNoTracking().FirstOrDefault(r => r.Name == name) ?? throw new FileNotFoundException("There is no web API " + name);
                // A null call context is treated as a non-admin, so an admin report is refused.
                if (report.Admin && (callContext == null || !callContext.Admin))
                {
                    throw new InvalidOperationException("The web API " + name + " is for administrators only");
                }

                var template = db.ReportTemplate.AsNoTracking().FirstOrDefault(t => t.Id == report.Generator);
                if (template == null || string.IsNullOrWhiteSpace(template.Query))
                {
                    throw new FileNotFoundException("The web API " + name + " has no query");
                }

                var connection = db.Database.Connection;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = template.Query;
                    foreach (var parameter in queryParams ?? new Dictionary<string, string>())
                    {
                        // Only keys that the query text names as @key (ignoring case) are bound,
                        // so other query values are left out of the command; every value is bound
                        // as a string.
                        if (template.Query.IndexOf("@" + parameter.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var dbParameter = command.CreateParameter();
                            dbParameter.ParameterName = "@" + parameter.Key;
                            dbParameter.Value = parameter.Value;
                            command.Parameters.Add(dbParameter);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            // This is checked once per row, so a long result can be abandoned
                            // between rows.
                            cancellationToken.ThrowIfCancellationRequested();
                            var values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            // DBNull becomes null, so JSON shows null and CSV an empty quoted
                            // field.
                            rows.Add(values.Select(v => v is DBNull ? null : v).ToArray());
                        }

                        if (!csv)
                        {
                            // Each row becomes an object keyed by column name, and no rows give
                            // []; duplicate column names make ToDictionary throw.
                            return JsonConvert.SerializeObject(rows.Select(r => names.Select((n, i) => new KeyValuePair<string, object>(n, r[i])).ToDictionary(p => p.Key, p => p.Value)));
                        }

                        // The header line comes first, and every field is quoted, so commas and
                        // line breaks inside values stay within one field.
                        var text = new StringBuilder().AppendLine(string.Join(",", names.Select(Quote)));
                        foreach (var row in rows)
                        {
                            text.AppendLine(string.Join(",", row.Select(v => Quote(Convert.ToString(v, CultureInfo.InvariantCulture)))));
                        }
                        return text.ToString();
                    }
                }
            }
        }

        private static string Quote(string value)
        {
            // Inner quotes are doubled and null gives an empty field: a"b becomes "a""b".
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }
    }
}
