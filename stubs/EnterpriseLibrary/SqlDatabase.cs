// Stand-in for Enterprise Library's Microsoft.Practices.EnterpriseLibrary.Data.Sql.SqlDatabase: connects to the
// SQL Server stand-in (stubs/SqlServer), whose connection string is SQLite's ("Data Source=file.db").
using SqlServerStandIn;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString)
            : base(connectionString, TSqlClientFactory.Instance)
        {
        }
    }
}
