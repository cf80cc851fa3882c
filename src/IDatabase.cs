using System.Data;

namespace DralaRex.Utility
{
    public interface IDatabase
    {
        /// <summary>
        /// Runs sql, whose parameters are named @p0, @p1, ... after their place in values.
        /// </summary>
        DataTable Query(string sql, params object[] values);
    }
}
