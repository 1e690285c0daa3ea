/*
 * Top-level statements in a fixed order: the connection string goes on DatabaseService before
 * NewDatabase is called, then the schema and seed rows run as one command, and only then do
 * KS2_Area and KS2_Commons read from that database.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.NewDal;

// Makes a new database from the schema script, puts in a few areas, and calls the area and option lookups.
string file = Path.Combine(Path.GetTempPath(), "kingshop-example.db");
// Removing any earlier file means each run inserts IDs 1 to 4 into a fresh database rather than on
// top of the last run's rows.
File.Delete(file);
DatabaseService.ConnectionString = "Data Source=" + file;

Database db = DatabaseService.NewDatabase();
string script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Kingshop.sql"));
using (DbCommand cmd = db.GetSqlStringCommand(script + "\nGO\nINSERT INTO KS2_Area (ID,Name,ParentID,Type) VALUES (1,'广东',0,1),(2,'广州',1,2),(3,'深圳',1,2),(4,'天河',2,3)"))
{
    db.ExecuteNonQuery(cmd);
}

KS2_Area area = new KS2_Area();
// In the seed rows, 广州 and 深圳 have ParentID 1 (广东), and 天河 has ParentID 2 (广州).
foreach (DataRow row in area.SelectByName("广东").Tables[0].Rows)
{
    Console.WriteLine("city of 广东: " + row["Name"]);
}
Console.WriteLine("province of 深圳: " + area.GetUpperLevelByName("深圳"));

KS2_Commons commons = new KS2_Commons();
commons.SavaOptions("KS2_SystemVersion", "2");
Console.WriteLine("KS2_SystemVersion = " + commons.GetOptionsData("KS2_SystemVersion"));
