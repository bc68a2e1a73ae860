/*
 * Stores and reads one-time passcodes with hand-written SQL on the entity model's own connection.
 * Each public method hands a command builder to Execute. Execute opens the connection only if it
 * was closed and closes only a connection it opened, so a connection a caller already opened stays
 * open. Add inserts a passcode, GetLatest reads the newest row of a transaction, and Update writes
 * back the attempt count and flags by row id. Parameters are bound through the static Add.
 */
using System;
using System.Data;
using System.Data.Common;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.OtpServer;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>The one-time passcodes in the OneTimePassword table of the account server's database.</summary>
    public class OneTimePasswordDataAccess : IOneTimePasswordDataAccess
    {
        /// <summary>
        /// This context is owned by the caller; its connection is borrowed for each command and is
        /// never disposed here.
        /// </summary>
        private readonly StoragePlatformEntities db;

        /// <summary>Creates the data access over the database of the entities.</summary>
        public OneTimePasswordDataAccess(StoragePlatformEntities db)
        {
            this.db = db;
        }

        /// <inheritdoc />
        public void Add(OtpInfo otp)
        {
            Execute(command =>
            {
                // Attempts, Verified and Used start at 0 in the SQL itself, whatever the passed
                // object holds. Id is left for the database to assign.
                command.CommandText = "INSERT INTO OneTimePassword (TransactionId, Purpose, DeliveryType, DeliveryContact, DeliveryContactType, CodeHash, CreatedOn, ExpiresOn, Attempts, Verified, Used) " +
                                      "VALUES (@TransactionId, @Purpose, @DeliveryType, @DeliveryContact, @DeliveryContactType, @CodeHash, @CreatedOn, @ExpiresOn, 0, 0, 0)";
                Add(command, "@TransactionId", otp.TransactionId);
                Add(command, "@Purpose", (int)otp.OtpPurpose);
                Add(command, "@DeliveryType", (int)otp.DeliveryType);
                Add(command, "@DeliveryContact", otp.DeliveryContact);
                Add(command, "@DeliveryContactType", (int)otp.DeliveryContactType);
                Add(command, "@CodeHash", otp.CodeHash);
                // CreatedOn is the UTC time of the insert on this server, not a value taken from
                // the passcode.
                Add(command, "@CreatedOn", DateTime.UtcNow);
                Add(command, "@ExpiresOn", otp.ExpiresOn);
                command.ExecuteNonQuery();
            });
        }

        /// <inheritdoc />
        public OtpInfo GetLatest(string transactionId)
        {
            OtpInfo otp = null;
            Execute(command =>
            {
                // Sorting by descending Id puts the newest row first, and only that row is read.
                // For example, rows 3 and 7 of one transaction give 7.
                command.CommandText = "SELECT Id, TransactionId, Purpose, DeliveryType, DeliveryContact, DeliveryContactType, CodeHash, ExpiresOn, Attempts, Verified, Used " +
                                      "FROM OneTimePassword WHERE TransactionId = @TransactionId ORDER BY Id DESC";
                Add(command, "@TransactionId", transactionId);
                using (var reader = command.ExecuteReader())
                {
                    // When there is no row, otp stays null.
                    if (reader.Read())
                    {
                        // Column positions follow the SELECT order. The two flags go through
                        // Convert.ToBoolean, so the database may hold them as bits or as integers.
                        // ExpiresOn is marked as UTC because it is stored in UTC.
                        otp = new OtpInfo
                        {
                            Id = reader.GetInt32(0),
                            TransactionId = reader.GetString(1),
                            OtpPurpose = (OtpPurpose)reader.GetInt32(2),
                            DeliveryType = (NotificationType)reader.GetInt32(3),
                            DeliveryContact = reader.IsDBNull(4) ? null : reader.GetString(4),
                            DeliveryContactType = (DeliveryContactType)reader.GetInt32(5),
                            CodeHash = reader.GetString(6),
                            ExpiresOn = DateTime.SpecifyKind(reader.GetDateTime(7), DateTimeKind.Utc),
                            Attempts = reader.GetInt32(8),
                            Verified = Convert.ToBoolean(reader.GetValue(9)),
                            Used = Convert.ToBoolean(reader.GetValue(10)),
                        };
                    }
                }
            });
            return otp;
        }

        /// <inheritdoc />
        public void Update(OtpInfo otp)
        {
            Execute(command =>
            {
                // Only these three columns change, and the row is found by Id. The otp passed in
                // should therefore carry the Id that GetLatest read.
                command.CommandText = "UPDATE OneTimePassword SET Attempts = @Attempts, Verified = @Verified, Used = @Used WHERE Id = @Id";
                Add(command, "@Attempts", otp.Attempts);
                Add(command, "@Verified", otp.Verified);
                Add(command, "@Used", otp.Used);
                Add(command, "@Id", otp.Id);
                command.ExecuteNonQuery();
            });
        }

        private void Execute(Action<DbCommand> action)
        {
            var connection = db.Database.Connection;
            // Records whether this call opens the connection, so that it closes only what it
            // opened.
            var opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                connection.Open();
            }

            try
            {
                // The command is disposed after the action, so any reader the action opens must be
                // closed inside it, as GetLatest does.
                using (var command = connection.CreateCommand())
                {
                    action(command);
                }
            }
            finally
            {
                // A connection that was already open, for example within a caller's transaction,
                // is left open.
                if (opened)
                {
                    connection.Close();
                }
            }
        }

        private static void Add(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value is sent as DBNull.Value, the ADO.NET form of SQL NULL; DeliveryContact
            // may be null.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
