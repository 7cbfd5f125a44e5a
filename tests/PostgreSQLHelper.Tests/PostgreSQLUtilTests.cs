/*
 * Integration tests that drive PostgreSQLUtil, pgDataTable and pgDataRecord against a live
 * PostgreSQL server whose address and login come from PG* environment variables. Most tests
 * connect through _Connected, then check return values, ErrorMessage or LastError instead of
 * catching exceptions. Dispose closes the connection after every test, including ones that never
 * connected or failed midway.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

// SetCultureInfo changes the process-wide default culture, which GetData's text and the getters'
// parsing depend on, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PostgreSQLHelper.Tests
{
  public class PostgreSQLUtilTests : IDisposable
  {
    static string _Env(string cName, string cDefault)
    {
      string cValue = Environment.GetEnvironmentVariable(cName);
      // An empty variable counts as unset, so the default is used.
      return string.IsNullOrEmpty(cValue) ? cDefault : cValue;
    }

    static readonly string cHost = _Env("PGHOST", "127.0.0.1");
    static readonly int nPort = int.Parse(_Env("PGPORT", "5432"));
    static readonly string cUser = _Env("PGUSER", "postgres");
    static readonly string cPassword = _Env("PGPASSWORD", "");
    static readonly string cDatabase = _Env("PGDATABASE", "postgres");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own unconnected
    /// util.
    /// </summary>
    readonly PostgreSQLUtil _oUtil = new PostgreSQLUtil();

    PostgreSQLUtil _Connected()
    {
      // Passing ErrorMessage as the assert message puts the server's reason into the failure
      // report.
      Assert.True(_oUtil.Connect2(cHost, cDatabase, cUser, cPassword, nPort), _oUtil.ErrorMessage);
      return _oUtil;
    }

    public void Dispose()
    {
      _oUtil.Close();
    }

    [Fact]
    public void Connect_UsesTheDefaultPort()
    {
      Assert.True(_oUtil.Connect(cHost, cDatabase, cUser, cPassword), _oUtil.ErrorMessage);
      Assert.True(_oUtil.Connected);
    }

    [Fact]
    public void Connect2_UsesTheGivenPort()
    {
      Assert.True(_oUtil.Connect2(cHost, cDatabase, cUser, cPassword, nPort), _oUtil.ErrorMessage);
      Assert.True(_oUtil.Connected);
    }

    [Fact]
    public void Execute_ReturnsTheAffectedRowCount()
    {
      PostgreSQLUtil oUtil = _Connected();
      Assert.Equal(-1, oUtil.Execute("CREATE TEMP TABLE t (id int)"));
      Assert.Equal(2, oUtil.Execute("INSERT INTO t VALUES (1), (2)"));
    }

    [Fact]
    public void GetData_QuotesEveryValueAndEscapesQuotesAndLineBreaks()
    {
      // In SQL the first name is ab"c, and the E-string turns \r\n into a real CR LF.
      string cText = _Connected().GetData("SELECT 1 AS id, 'ab\"c' AS name UNION ALL SELECT 2, E'x\\r\\ny'");
      // Only the header row is unquoted and fields are split by ';'. The embedded quote comes out
      // as \", and the CR LF inside the second value collapses to the two characters backslash and
      // n, so that row stays on one line.
      Assert.Equal("id;name\r\n\"1\";\"ab\\\"c\"\r\n\"2\";\"x\\ny\"\r\n", cText);
    }

    [Fact]
    public void GetDataXML_HoldsEveryResultTable()
    {
      // Two statements in one call give two result tables, named Table and Table1 in the XML.
      string cXml = _Connected().GetDataXML("SELECT 'one' AS a; SELECT 'two' AS b");
      Assert.Contains("<Table>", cXml);
      Assert.Contains("<a>one</a>", cXml);
      Assert.Contains("<Table1>", cXml);
      Assert.Contains("<b>two</b>", cXml);
    }

    [Fact]
    public void GetDataTable_GivesRowsAndColumns1Based()
    {
      pgDataTable oTable = _Connected().GetDataTable("SELECT 7 AS id, 'x' AS name UNION ALL SELECT 8, 'y'");
      Assert.Equal(2, oTable.NumRows);
      Assert.Equal(2, oTable.NumCols);
      Assert.Equal("name", oTable.GetColumnName(2));
      // The type is reported by its .NET name, not the PostgreSQL one.
      Assert.Equal("Int32", oTable.GetColumnType(1));
      Assert.Equal(8, oTable.GetRow(2).GetInt("id"));
    }

    [Fact]
    public void DataRecord_ReadsTypedFields()
    {
      pgDataRecord oRow = _Connected().GetDataTable(
        "SELECT 's' AS s, 42 AS i, 1.5::float8 AS r, 12.34::numeric AS d, true AS l, DATE '2024-02-29' AS t").GetRow(1);
      Assert.Equal("s", oRow.GetString("s"));
      Assert.Equal(42, oRow.GetInt("i"));
      Assert.Equal(1.5, oRow.GetReal8("r"));
      Assert.Equal(12.34m, oRow.GetDecimal("d"));
      Assert.True(oRow.GetLogic("l"));
      Assert.Equal(new DateTime(2024, 2, 29), oRow.GetDate("t"));
      Assert.Equal("", oRow.LastError);
    }

    [Fact]
    public void DataRecord_ReadsBinaryFields()
    {
      // '\x010203' is bytea hex input for bytes 1, 2 and 3.
      pgDataRecord oRow = _Connected().GetDataTable("SELECT '\\x010203'::bytea AS b, NULL::bytea AS n").GetRow(1);
      Assert.Equal(new byte[] { 1, 2, 3 }, oRow.GetBinary("b"));
      Assert.Null(oRow.GetBinary("n"));
      // A NULL field gives null without setting LastError.
      Assert.Equal("", oRow.LastError);
    }

    [Fact]
    public void Close_Disconnects()
    {
      PostgreSQLUtil oUtil = _Connected();
      Assert.True(oUtil.Close());
      Assert.False(oUtil.Connected);
      // Closing an already closed util still reports success.
      Assert.True(oUtil.Close());
    }

    [Fact]
    public void CultureInfo_SetsAndReturnsTheName()
    {
      CultureInfo oSaved = CultureInfo.DefaultThreadCurrentCulture;
      try
      {
        // With no process default set, the expected name is the current thread culture.
        CultureInfo.DefaultThreadCurrentCulture = null;
        Assert.Equal(CultureInfo.CurrentCulture.Name, _oUtil.GetCultureInfo());

        Assert.True(_oUtil.SetCultureInfo("de-DE"));
        Assert.Equal("de-DE", _oUtil.GetCultureInfo());

        Assert.False(_oUtil.SetCultureInfo("no such culture"));
        Assert.NotEqual("", _oUtil.ErrorMessage);
      }
      finally
      {
        // Restored so later tests parse and format with the culture they started with.
        CultureInfo.DefaultThreadCurrentCulture = oSaved;
      }
    }

    [Fact]
    public void FailingCall_IsLogged()
    {
      string cLog = Path.GetTempFileName();
      try
      {
        _oUtil.LogFileName = cLog;
        Assert.False(_oUtil.Connect2(cHost, "no_such_db", cUser, cPassword, nPort));
        string cLine = File.ReadAllText(cLog);
        string cEnd = " " + _oUtil.ErrorMessage + "\r\n";
        Assert.StartsWith("Error: ", cLine);
        Assert.EndsWith(cEnd, cLine);
        // The line is "Error: ", a timestamp, a space, the message and CR LF, so cutting off the
        // 7-character prefix and cEnd leaves just the timestamp to parse.
        Assert.True(DateTime.TryParse(cLine.Substring(7, cLine.Length - 7 - cEnd.Length), out _), cLine);
      }
      finally
      {
        File.Delete(cLog);
      }
    }

    [Fact]
    public void Util_ErrorPaths()
    {
      Assert.False(_oUtil.Connect2(cHost, "no_such_db", cUser, cPassword, nPort));
      Assert.Contains("no_such_db", _oUtil.ErrorMessage);

      // After a failed connect, each call fails with its empty value: -1, "" or null.
      Assert.Equal(-1, _oUtil.Execute("SELECT 1"));
      Assert.Equal("", _oUtil.GetData("SELECT 1"));
      Assert.Null(_oUtil.GetDataTable("SELECT 1"));

      PostgreSQLUtil oUtil = _Connected();
      // A server-side error gives -1 and puts the server's text into ErrorMessage.
      Assert.Equal(-1, oUtil.Execute("NOT A COMMAND"));
      Assert.Contains("syntax error", oUtil.ErrorMessage);
    }

    [Fact]
    public void TableAndRecord_ErrorPaths()
    {
      pgDataTable oTable = _Connected().GetDataTable("SELECT 1 AS id");
      // Rows are 1-based: 0 and NumRows + 1 both give null.
      Assert.Null(oTable.GetRow(0));
      Assert.Null(oTable.GetRow(2));
      // An out-of-range column gives "" rather than null.
      Assert.Equal("", oTable.GetColumnName(2));

      pgDataRecord oRow = oTable.GetRow(1);
      Assert.Equal("", oRow.GetString("nofield"));
      Assert.StartsWith("nofield:", oRow.LastError);
      // A failed lookup leaves the record usable for later reads.
      Assert.Equal(1, oRow.GetInt("id"));
      Assert.Null(oRow.GetBinary("nofield"));
      Assert.StartsWith("nofield:", oRow.LastError);
    }
  }
}
