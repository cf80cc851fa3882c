using System;
using System.Data;
using DralaRex.Utility;
using MT.Framework.LogManager;

namespace DralaRex.ScaleManager
{
    public class ScaleInfoManager
    {
        private IDatabase _databaseManager = new DatabaseManager();

        public DataTable Table { get; private set; }

        /// <summary>
        /// Fills Table with every registered scale; false when the database can't be read.
        /// </summary>
        public bool List()
        {
            try
            {
                Table = _databaseManager.Query("SELECT * FROM ScaleInfo");
                return true;
            }
            catch (Exception ex)
            {
                MTLogger.WriteLog("List ScaleInfo Error", ex, LogLevel.Error);
                return false;
            }
        }
    }
}
