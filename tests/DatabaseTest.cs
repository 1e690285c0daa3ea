using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Xunit;

// DatabaseService.ConnectionString is one setting for the whole program: test classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>Each test class has its own SQLite file, made anew from the shipped schema script for each test.</summary>
    public abstract class DatabaseTest
    {
        protected DatabaseTest()
        {
            string file = Path.Combine(AppContext.BaseDirectory, GetType().Name + ".db");
            // File.Delete does not throw when the file is missing, so the first run needs no file.
            File.Delete(file);
            DatabaseService.ConnectionString = "Data Source=" + file;
            // xUnit makes a new class instance per test, so the whole schema script runs before
            // every test.
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Kingshop.sql")));
        }

        /// <summary>Runs T-SQL; values are bound as @P0, @P1, ...</summary>
        protected static void Execute(string sql, params object[] values)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // DbType.Object leaves the type to the value, so dates and numbers bind as
                    // themselves.
                    db.AddInParameter(cmd, "P" + i, DbType.Object, values[i]);
                }
                db.ExecuteNonQuery(cmd);
            }
        }
    }
}
