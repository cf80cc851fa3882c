using System.Data;
using Microsoft.Data.Sqlite;

namespace DralaRex.Utility
{
    /// <summary>
    /// The SQLite database named by ConnectionString in the settings.
    /// </summary>
    public class DatabaseManager : IDatabase
    {
        public DataTable Query(string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection(ApplicationSettings.Instance.AppSettings.ConnectionString))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);

                connection.Open();
                DataTable table = new DataTable();
                using (SqliteDataReader reader = command.ExecuteReader())
                    table.Load(reader);
                return table;
            }
        }
    }
}
