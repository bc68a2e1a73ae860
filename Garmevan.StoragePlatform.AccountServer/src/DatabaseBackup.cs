/*
 * Backs up and restores the rows of a MariaDB/MySQL database as one JSON document inside a zip.
 * Write streams each base table, in the name order that Tables returns, as an object holding
 * column names and row arrays. Read loads the whole document into memory. It then replays the rows
 * into the tables of the same name that exist in the target database, inside one transaction with
 * foreign key checks off. Tables found on only one side are skipped and columns are taken from the
 * backup, so the target's tables must have the backup's columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

using MySql.Data.MySqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The account server's database as a backup file: a zip holding Database.json, the rows of each table (their
    /// columns and values). Restoring empties each table and writes the rows back with parameters; the schema itself
    /// (tables, views) comes from DBManager.EnsureDatabasesExist. MariaDB/MySQL only.
    /// </summary>
    public static class DatabaseBackup
    {
        /// <summary>The name of the rows' entry in the backup zip.</summary>
        public const string EntryName = "Database.json";

        /// <summary>Writes the backup zip of the database of the connection string to the stream.</summary>
        public static void Write(string connectionString, Stream output)
        {
            // The zip is opened with leaveOpen true, so the caller's stream stays usable. Disposal
            // runs in reverse order (JSON writer, then zip, then connection), so the entry is
            // flushed before the zip writes its directory.
            using (var connection = new MySqlConnection(connectionString))
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            using (var writer = new JsonTextWriter(new StreamWriter(zip.CreateEntry(EntryName).Open())))
            {
                connection.Open();
                writer.WriteStartObject();
                // Each table becomes a property named after it, holding columns and rows. For
                // example, a table with columns Id and Name and two rows writes columns
                // ["Id","Name"] and rows [[1,"a"],[2,null]].
                foreach (var table in Tables(connection))
                {
                    writer.WritePropertyName(table);
                    writer.WriteStartObject();
                    // The table name comes from information_schema and is only quoted with
                    // backticks. The data reader streams the rows, so a large table is not held in
                    // memory here.
                    using (var command = new MySqlCommand("SELECT * FROM `" + table + "`", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        writer.WritePropertyName("columns");
                        writer.WriteStartArray();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            writer.WriteValue(reader.GetName(i));
                        }

                        writer.WriteEndArray();
                        writer.WritePropertyName("rows");
                        writer.WriteStartArray();
                        while (reader.Read())
                        {
                            writer.WriteStartArray();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // A database NULL is written as JSON null. Other values are
                                // written by JsonTextWriter according to their CLR type, so
                                // DateTime values become ISO date strings.
                                writer.WriteValue(reader.IsDBNull(i) ? null : reader.GetValue(i));
                            }

                            writer.WriteEndArray();
                        }

                        writer.WriteEndArray();
                    }

                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
            }
        }

        /// <summary>Writes the rows of the backup zip into the database of the connection string (its tables must exist).</summary>
        public static int Read(string connectionString, Stream input)
        {
            // The whole backup is parsed before the database is opened, so a missing entry or
            // broken JSON fails before any row is deleted.
            JObject backup;
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read, true))
            {
                var entry = zip.GetEntry(EntryName) ?? throw new InvalidDataException("The backup holds no " + EntryName);
                // DateParseHandling.DateTime turns the ISO date strings that Write produced back
                // into DateTime values, so they bind as dates rather than text.
                using (var reader = new JsonTextReader(new StreamReader(entry.Open())) { DateParseHandling = DateParseHandling.DateTime })
                {
                    backup = JObject.Load(reader);
                }
            }

            var rows = 0;
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // A case-insensitive set of the target's base tables. A backup table not in it is
                // skipped, and a target table absent from the backup keeps its rows.
                var tables = new HashSet<string>(Tables(connection), StringComparer.OrdinalIgnoreCase);
                using (var transaction = connection.BeginTransaction())
                {
                    // Foreign key checks are switched off for this session so tables can be
                    // emptied and refilled in the backup's alphabetical order rather than in the
                    // order of their references.
                    new MySqlCommand("SET FOREIGN_KEY_CHECKS = 0", connection, transaction).ExecuteNonQuery();
                    foreach (var table in backup.Properties().Where(t => tables.Contains(t.Name)))
                    {
                        // The table is emptied first, so its rows are replaced rather than merged.
                        // DELETE stays inside the transaction and can be rolled back, which
                        // TRUNCATE could not be, since it commits implicitly.
                        new MySqlCommand("DELETE FROM `" + table.Name + "`", connection, transaction).ExecuteNonQuery();
                        var columns = table.Value["columns"].Values<string>().ToList();
                        // One INSERT text per table, with the backup's columns and positional
                        // parameters. For columns Id and Name it reads INSERT INTO `t` (`Id`,
                        // `Name`) VALUES (@p0, @p1).
                        var insert = "INSERT INTO `" + table.Name + "` (" + string.Join(", ", columns.Select(c => "`" + c + "`")) + ") VALUES ("
                                     + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
                        foreach (JArray row in table.Value["rows"])
                        {
                            // A new command is built for each row, so the parameters of the
                            // previous row do not carry over.
                            using (var command = new MySqlCommand(insert, connection, transaction))
                            {
                                for (int i = 0; i < columns.Count; i++)
                                {
                                    // Values are taken by position, so each row must have one
                                    // entry per column. JSON null is bound as DBNull.
                                    command.Parameters.AddWithValue("@p" + i, ((JValue)row[i]).Value ?? DBNull.Value);
                                }

                                // ExecuteNonQuery returns the rows affected (1 per insert), so the
                                // result counts the rows inserted across all tables.
                                rows += command.ExecuteNonQuery();
                            }
                        }
                    }

                    // If anything throws before Commit, the transaction is disposed without
                    // committing, and the deletes and inserts are rolled back.
                    new MySqlCommand("SET FOREIGN_KEY_CHECKS = 1", connection, transaction).ExecuteNonQuery();
                    transaction.Commit();
                }
            }

            return rows;
        }

        /// <summary>The tables of the database (the names converted: the driver reads no utf8mb3, information_schema's set).</summary>
        private static List<string> Tables(MySqlConnection connection)
        {
            var tables = new List<string>();
            // Only base tables of the connection's current database are listed, sorted by name, so
            // views are never dumped or emptied, and Write emits tables in this order.
            using (var command = new MySqlCommand("SELECT CONVERT(TABLE_NAME USING utf8mb4) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    tables.Add(reader.GetString(0));
                }
            }

            return tables;
        }
    }
}
