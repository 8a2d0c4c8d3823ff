// Stand-in for the maker's AccessLogic library (AccessTrack, Parameters, AccessCore.CommonMethods) over SQLite:
// the maker's SQL Server database can't be had, so the data is kept in the SQLite file of the "AccessTrack"
// connection string, with the schema AccessTrack.sql.
using System;
using System.Configuration;
using System.Data;
using System.IO;
using log4net;
using Mono.Data.Sqlite;
using AccessLogic.AccessDevices;

namespace AccessLogic
{
    public class AccessTrack
    {
        #region Members

        public AccessParameters Param { get; private set; }

        public ILog AccessLogger { get; private set; }

        public Devices Devs { get; private set; }

        #endregion

        #region Constructors

        // Opens the database of the "AccessTrack" connection string, makes its schema and loads parameters and devices
        public AccessTrack()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["AccessTrack"];
            if (settings == null)
            {
                throw new ConfigurationErrorsException("The connection string \"AccessTrack\" is missing");
            }
            AccessDB.ConnectionString = settings.ConnectionString;

            using (Stream stream = typeof(AccessTrack).Assembly.GetManifestResourceStream("AccessTrack.sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                AccessDB.Execute(reader.ReadToEnd());
            }

            Param = new AccessParameters();
            AccessLogger = LogManager.GetLogger("AccessTrack");
            Devs = new Devices();
            Devs.LoadDevices();
        }

        #endregion
    }

    // The row of the Parameters table (defaults when there is none)
    public class AccessParameters
    {
        #region Members

        public bool IsAntiPassbackReset { get; private set; }

        // "HH:mm"
        public string AntiPassbackTime { get; private set; }

        public bool LanvotixConverter { get; private set; }

        public bool InemConverter { get; private set; }

        #endregion

        #region Constructors

        internal AccessParameters()
        {
            AntiPassbackTime = "00:00";
            DataTable dt = AccessDB.Query("SELECT isAntiPassbackReset, antiPassbackTime, lanvotixConverter, inemConverter FROM Parameters LIMIT 1");
            if (dt.Rows.Count > 0)
            {
                DataRow row = dt.Rows[0];
                IsAntiPassbackReset = Convert.ToBoolean(row["isAntiPassbackReset"]);
                AntiPassbackTime = row["antiPassbackTime"].ToString();
                LanvotixConverter = Convert.ToBoolean(row["lanvotixConverter"]);
                InemConverter = Convert.ToBoolean(row["inemConverter"]);
            }
        }

        #endregion
    }

    // Oids of the maker's database that the program uses
    public static class Parameters
    {
        public static readonly string oidMovimentsTypeAccessGranted = "2e3abc83-8d66-43ae-9690-2fc99f4c2664";
        public static readonly string oidMovimentsTypeAccessDenied = "8916ba8a-131b-477b-828e-51b73578af6c";
        public static readonly string oidMovimentsDirectionExit = "10e63f42-5644-4855-86d1-d70637b60579";
        // The value the program's own comment gives for it
        public static readonly string oidUnNecessaryIdentify = "2f890c23-f934-4b95-ad6d-8a7cbda52b22";
    }

    // The connection string and the SQL calls every AccessLogic class uses: parameters @p0, @p1, ... take the values in order
    internal static class AccessDB
    {
        #region Members

        internal static string ConnectionString;

        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        #endregion

        #region Methods

        internal static DataTable Query(string sql, params object[] values)
        {
            DataTable dt = new DataTable();
            using (SqliteConnection conn = new SqliteConnection(ConnectionString))
            using (SqliteCommand cmd = Command(conn, sql, values))
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(cmd))
            {
                adapter.Fill(dt);
            }
            return dt;
        }

        // The first value of the first row, or null
        internal static object Value(string sql, params object[] values)
        {
            DataTable dt = Query(sql, values);
            return dt.Rows.Count > 0 ? dt.Rows[0][0] : null;
        }

        // Runs the statements in one transaction; answers the rows changed
        internal static int Execute(string sql, params object[] values)
        {
            using (SqliteConnection conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (SqliteTransaction tr = conn.BeginTransaction())
                using (SqliteCommand cmd = Command(conn, sql, values))
                {
                    cmd.Transaction = tr;
                    int rows = cmd.ExecuteNonQuery();
                    tr.Commit();
                    return rows;
                }
            }
        }

        // A 0/1 column as bool (false for no value)
        internal static bool IsSet(object value)
        {
            return value != null && value != DBNull.Value && Convert.ToBoolean(value);
        }

        private static SqliteCommand Command(SqliteConnection conn, string sql, object[] values)
        {
            SqliteCommand cmd = new SqliteCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
            {
                object value = values[i];
                if (value is DateTime)
                {
                    value = ((DateTime)value).ToString(DateFormat);
                }
                else if (value is bool)
                {
                    value = (bool)value ? 1 : 0;
                }
                cmd.Parameters.AddWithValue("@p" + i, value ?? DBNull.Value);
            }
            return cmd;
        }

        #endregion
    }
}

namespace AccessLogic.AccessCore
{
    public static class CommonMethods
    {
        // Some clients' devices show the number one lower than the database
        public static int ConvertDeviceToLanvotixNumber(int number)
        {
            return number + 1;
        }

        // INEM numbers are longer than the device takes: nothing tells the maker's rule, so the stand-in keeps
        // the last five digits (number % 100000)
        public static int ConvertInemToDeviceNumber(int number)
        {
            return number % 100000;
        }
    }
}
