/*
 * Keeps one shared PostgreSQL connection, built from the "Billing" connection string, and builds
 * parameterised commands and row lists on it. Open reopens on demand, and Command binds positional
 * arguments as @p0, @p1 and so on. Query runs a reader through Command and maps each row, and
 * Get<T> reads one column, turning DBNull into the type's default.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using Npgsql;

namespace CMN
{
    /// <summary>
    /// The application's one database connection (App.config "Billing"), opened on first use.
    /// </summary>
    public static class Adapt
    {
        static DbConnection open_;

        public static DbConnection Open
        {
            get
            {
                // A connection that exists but is closed or broken is disposed and replaced, so
                // callers get an open connection or an exception.
                if (open_ == null || open_.State != System.Data.ConnectionState.Open)
                {
                    if (open_ != null) open_.Dispose();
                    open_ = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Billing"].ConnectionString);
                    open_.Open();
                }
                return open_;
            }
        }

        public static DbCommand Command(DbConnection conn, DbTransaction tran, string sql, params object[] args)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tran;
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "p" + i;
                // A null argument is sent as SQL NULL.
                p.Value = args[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>Rows of a query with parameters @p0, @p1, ... mapped by map.</summary>
        public static List<T> Query<T>(DbConnection conn, string sql, Func<DbDataReader, T> map, params object[] args)
        {
            var res = new List<T>();
            using (var cmd = Command(conn, null, sql, args))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) res.Add(map(r));
            return res;
        }

        public static T Get<T>(this DbDataReader r, string column)
        {
            object v = r[column];
            if (v == DBNull.Value) return default(T);
            // ChangeType cannot target Nullable<>, so Get<int?> converts to int first; a NULL
            // column yields null for int? and 0 for int.
            Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(v, t);
        }
    }
}
