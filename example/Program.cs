using System;
using PostgreSQLHelper;

// Does what a COM client script does: connect, fill a temporary table, read it back as text and
// field by field, close. Arguments: host database user password port.
class Program
{
  static int Main(string[] aArgs)
  {
    if (aArgs.Length < 5)
    {
      Console.WriteLine("usage: dotnet run --project example -- host database user password port");
      return 2;
    }

    PostgreSQLUtil oUtil = new PostgreSQLUtil();

    if (!oUtil.Connect2(aArgs[0], aArgs[1], aArgs[2], aArgs[3], int.Parse(aArgs[4])))
    {
      Console.WriteLine("Connect2 failed: " + oUtil.ErrorMessage);
      return 1;
    }

    // A CREATE gives -1 even when it works, so only the INSERT's row count tells of a failure.
    oUtil.Execute("CREATE TEMP TABLE fruit (id int, name text, price numeric, fresh boolean)");
    if (oUtil.Execute("INSERT INTO fruit VALUES (1, 'apple', 0.50, true), (2, 'pear', 0.75, false)") != 2)
      Console.WriteLine("Execute failed: " + oUtil.ErrorMessage);

    Console.Write(oUtil.GetData("SELECT * FROM fruit ORDER BY id"));

    pgDataTable oTable = oUtil.GetDataTable("SELECT * FROM fruit ORDER BY id");
    if (oTable == null)
      Console.WriteLine("GetDataTable failed: " + oUtil.ErrorMessage);
    else
    {
      for (int nRow = 1; nRow <= oTable.NumRows; nRow++)
      {
        pgDataRecord oRow = oTable.GetRow(nRow);
        Console.WriteLine("row " + nRow + ": id=" + oRow.GetInt("id") + " name=" + oRow.GetString("name")
          + " price=" + oRow.GetDecimal("price") + " fresh=" + oRow.GetLogic("fresh"));
      }
    }

    oUtil.Close();
    return 0;
  }
}
