/*
 * Database plumbing over PostgreSQL through Npgsql: every call opens its own connection from
 * configuration, runs one parameterised statement and disposes the connection, so nothing stays
 * open between calls. ServiceHelper only tests that a connection can be opened, and GlobalSettings
 * hands out a time-cached instance under a lock.
 */
using System;
using System.Configuration;
using System.Data;
using Npgsql;
using Telrino.Common.ExceptionManagement;

namespace Telrino.OnTime.DataLayer
{
    public enum ServiceTypes
    {
        Alert
    }

    public static class ServiceHelper
    {
        /// <summary>
        /// Opens the configured database once; on failure publishes the error and returns false.
        /// </summary>
        public static bool InitService(ServiceTypes serviceType)
        {
            try
            {
                // The connection is disposed right after opening; a missing "OnTime" entry and an
                // unreachable server both land in the catch.
                using (Db.Open())
                    return true;
            }
            catch (Exception ex)
            {
                ExceptionManager.Publish(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// The connection (App.config's "OnTime" string) and parameterised commands: values are
    /// passed in order and named @p0, @p1, ... in the SQL.
    /// </summary>
    internal static class Db
    {
        internal static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["OnTime"].ConnectionString);
            connection.Open();
            return connection;
        }

        internal static DataSet Fill(string sql, params object[] values)
        {
            using (var connection = Open())
            using (var adapter = new NpgsqlDataAdapter(Command(connection, sql, values)))
            {
                var ds = new DataSet();
                // Rows from a SELECT, or from UPDATE ... RETURNING, land in Tables[0]; the DataSet
                // stays readable after the connection is disposed.
                adapter.Fill(ds);
                return ds;
            }
        }

        internal static DataRow FirstRow(string sql, params object[] values)
        {
            // The statement must return a result set, or Tables[0] does not exist and this throws.
            var table = Fill(sql, values).Tables[0];
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        internal static int Execute(string sql, params object[] values)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, values))
                return command.ExecuteNonQuery();
        }

        static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] values)
        {
            var command = new NpgsqlCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return command;
        }
    }

    public class GlobalSettings
    {
        static readonly object Sync = new object();
        static GlobalSettings _cached;
        static DateTime _loaded;

        /// <summary>
        /// How long, in milliseconds, Get keeps handing out the same instance.
        /// </summary>
        public static int CacheTimeout { get; set; }

        public static GlobalSettings Get()
        {
            lock (Sync)
            {
                // UtcNow keeps the age independent of local clock changes. Example: with
                // CacheTimeout 60000, a call 61 seconds after loading builds a new instance; with
                // the default 0, almost every call does.
                if (_cached == null || (DateTime.UtcNow - _loaded).TotalMilliseconds > CacheTimeout)
                {
                    _cached = new GlobalSettings();
                    _loaded = DateTime.UtcNow;
                }
                return _cached;
            }
        }
    }

    public class NotificationSettings
    {
    }

    public class NotificationSettingsHandler
    {
        public NotificationSettings GetNotificationSettings()
        {
            return new NotificationSettings();
        }
    }
}
