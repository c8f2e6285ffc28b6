using System.Data.Odbc;
using System.Linq;

namespace DrameTia.Database
{
    public static class FilterDatabaseErrors
    {
        /// <summary>
        /// "TryAgain" for an ODBC error that passes (a lost link, a timeout, a deadlock), else "Error".
        /// </summary>
        public static string FilterODBC(OdbcException ex)
        {
            string[] transient = { "08S01", "08001", "HYT00", "HYT01", "40001" };
            return ex.Errors.Cast<OdbcError>().Any(e => transient.Contains(e.SQLState)) ? "TryAgain" : "Error";
        }
    }
}
