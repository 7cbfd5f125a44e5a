/*
 * Exposes a PostgreSQL connection to COM clients through late-bound dispatch. A caller opens a
 * session with Connect or Connect2, runs statements with Execute, and reads query results in one
 * of three forms: semicolon-separated text (GetData), DataSet XML (GetDataXML), or a pgDataTable
 * wrapper whose rows become pgDataRecord objects. All of these calls share the single connection
 * held by one PostgreSQLUtil instance, and each query method does nothing unless that connection
 * is open. Connect, Connect2, Execute, the Get query methods and SetCultureInfo catch their
 * exceptions. Each stores the message in ErrorMessage, appends it to a log file, and returns its
 * empty or failure value.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Globalization;
using Npgsql;

namespace PostgreSQLHelper
{
  /// <summary>
  /// DispId values are the dispatch identifiers COM clients see for each member; renumbering them
  /// changes what a client that has cached them will call.
  /// </summary>
  [Guid("0EDBD441-50E2-45C6-8AAC-E1523C0AF8D8")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  [ComVisible(true)]
  public interface IPostgreSQLUtil
  {
    [DispId(1)]
    string ErrorMessage { get; }

    [DispId(2)]
    bool Connected { get; }

    [DispId(3)]
    string LogFileName { set; }

    [DispId(101)]
    bool Connect(string cHostname, string cDatabase, string cUserName, string cPassword);

    [DispId(102)]
    int Execute(string cSQLCommand);

    [DispId(103)]
    string GetData(string cSelect);

    [DispId(104)]
    bool Close();

    [DispId(105)]
    string GetDataXML(string cSelect);

    [DispId(106)]
    pgDataTable GetDataTable(string cSelect);

    [DispId(107)]
    bool SetCultureInfo(string cCultureInfo);

    [DispId(108)]
    string GetCultureInfo();

    [DispId(109)]
    bool Connect2(string cHostName, string cDatabase, string cUserName, string cPassword, int nPort);
  }


  /// <summary>
  /// ClassInterfaceType.None means COM clients see only the IPostgreSQLUtil members, not an
  /// interface generated from the class.
  /// </summary>
  [ComVisible(true)]
  [ProgId("PostgreSQLHelper.PostgreSQLUtil")]
  [Guid("4946DC88-BF62-4464-8678-22229C31848E")]
  [ClassInterface(ClassInterfaceType.None)]
  public class PostgreSQLUtil : IPostgreSQLUtil
  {
    /// <summary>
    /// The one connection every query method uses; it is null before the first Connect and after
    /// Close.
    /// </summary>
    protected NpgsqlConnection _oConnection;
    /// <summary>
    /// Set by Connect, Connect2 and Close; the Connected property does not read it but checks the
    /// connection itself.
    /// </summary>
    protected bool _lConnected;
    /// <summary>
    /// Holds the last failure message; no successful call clears it, so it may describe an earlier
    /// call.
    /// </summary>
    protected string _cErrorMessage;
    protected string _cLogFileName;

    public PostgreSQLUtil()
    {
      _cErrorMessage = "";
      _lConnected = false;
      _cLogFileName = "";
    }

    public string ErrorMessage
    {
      get { return _cErrorMessage; }
    }

    public bool Connected
    {
      get
      {
        // Goes by the live connection state, so a connection object whose Open failed reports
        // false.
        if (_oConnection == null || _oConnection.State == ConnectionState.Closed)
          return false;
        else
          return true;
      }
    }

    /// <summary>
    /// Write-only; leaving it empty makes _LogError fall back to a file beside the assembly.
    /// </summary>
    public string LogFileName
    {
      set { _cLogFileName = value;  }
    }


    public bool Connect(string cHostName, string cDatabase, string cUserName, string cPassword)
    {
      // Closing first drops any earlier session, so a failed reconnect does not leave the old
      // connection in use.
      Close();

      try
      {
        string cConnString;

        NpgsqlConnectionStringBuilder ob = new NpgsqlConnectionStringBuilder();
        ob.Host = cHostName;
        ob.Database = cDatabase;
        ob.Username = cUserName;
        ob.Password = cPassword;

        cConnString = ob.ToString();
        ob = null;

        _oConnection = new NpgsqlConnection();
        _oConnection.ConnectionString = cConnString;
        _oConnection.Open();
        // Reads the state after Open rather than assuming success.
        _lConnected = this.Connected;
      }
      catch (Exception oError)
      {
        // The new connection object may stay in _oConnection after a failed Open, but Connected
        // still reads false because its state is not open.
        _lConnected = false;
        _cErrorMessage = oError.Message;
        _LogError(_cErrorMessage);
      }

      return _lConnected;
    }

    /// <summary>
    /// Same steps as Connect, except that the port is set here; Connect leaves the port at the
    /// builder's default.
    /// </summary>
    public bool Connect2(string cHostName, string cDatabase, string cUserName, string cPassword, int nPort)
    {
      Close();

      try
      {
        string cConnString;

        NpgsqlConnectionStringBuilder ob = new NpgsqlConnectionStringBuilder();
        ob.Host = cHostName;
        ob.Database = cDatabase;
        ob.Username = cUserName;
        ob.Password = cPassword;
        ob.Port = nPort;

        cConnString = ob.ToString();
        ob = null;

        _oConnection = new NpgsqlConnection();
        _oConnection.ConnectionString = cConnString;
        _oConnection.Open();
        _lConnected = this.Connected;
      }
      catch (Exception oError)
      {
        _lConnected = false;
        _cErrorMessage = oError.Message;
        _LogError(_cErrorMessage);
      }

      return _lConnected;
    }


    /// <summary>
    /// Returns the affected row count from ExecuteNonQuery, which is -1 for a command that reports
    /// none, such as CREATE; -1 also means not connected or that the command threw.
    /// </summary>
    public int Execute(string cSQLCommand)
    {
      int nResult = -1;

      try
      {
        // When not connected, the method returns -1 without touching ErrorMessage.
        if (this.Connected == true)
        {
          NpgsqlCommand oCommand = new NpgsqlCommand(cSQLCommand, _oConnection);
          nResult = oCommand.ExecuteNonQuery();
        }
      }
      catch (Exception oError)
      {
        nResult = -1;
        _cErrorMessage = oError.Message;
        _LogError(_cErrorMessage);
      }

      return nResult;
    }


    /// <summary>
    /// Builds a header line of column names joined by ';', then one line per row with each value
    /// wrapped in double quotes, each line ending in CRLF. Returns an empty string when not
    /// connected or when the query fails.
    /// </summary>
    public string GetData(string cSelect)
    {
      string cResult = "";

      try
      {
        if (this.Connected == true)
        {
          NpgsqlDataAdapter oAdapter = new NpgsqlDataAdapter(cSelect, _oConnection);
          DataSet oDataSet = new DataSet();
          oAdapter.Fill(oDataSet);

          // Only the first result set is used; if Fill produced no table, this index throws and
          // the catch returns an empty string.
          DataTable oDataTable = oDataSet.Tables[0];
          oDataSet = null;

          StringBuilder ob = new StringBuilder();
          string cSep = ";";
          string cDQuote = "\"";
          string cCR = "\r\n";
          int nCols = oDataTable.Columns.Count;
          int nCol = 0;

          // Columns
          foreach (DataColumn oDataColumn in oDataTable.Columns)
          {
            nCol += 1;

            if (nCol == nCols)
              ob.Append(oDataColumn.ColumnName + cCR);
            else
              ob.Append(oDataColumn.ColumnName + cSep);
          }

          // nCols becomes the last zero-based column index so the row loop can spot the final
          // column. For example, 3 columns give 2: values 0 and 1 end with ';' and value 2 ends
          // with CRLF.
          nCols = nCols - 1;

          // Rows
          foreach (DataRow oDataRow in oDataTable.Rows)
          {
            nCol = 0;

            while (nCol <= nCols)
            {
              // A database null gives an empty string here, which is written as two quote
              // characters.
              string cValue = oDataRow[nCol].ToString();

              // Embedded quotes are escaped with a backslash rather than doubled, so a"b becomes
              // "a\"b".
              if (cValue.Contains(cDQuote))
                cValue = cDQuote + cValue.Replace(cDQuote, "\\" + cDQuote) + cDQuote;
              else
                cValue = cDQuote + cValue + cDQuote;

              // at least 2 single empty values do not need this treatment, memos or not nulls do.
              if (cValue.Contains(cCR) && !String.IsNullOrEmpty(cValue) && cValue.Length > 2)
                cValue = cValue.Replace(cCR, "\\n");

              if (nCol == nCols)
                ob.Append(cValue + cCR);
              else
                ob.Append(cValue + cSep);

              nCol += 1;
            }
          }

          cResult = ob.ToString();
          ob = null;
        }
      }
      catch (Exception oError)
      {
        _cErrorMessage = oError.Message;
        _LogError(_cErrorMessage);
      }

      return cResult;
    }


    /// <summary>
    /// Returns DataSet.GetXml over every table Fill produced; the result is an empty string when
    /// not connected or when the query fails.
    /// </summary>
    public string GetDataXML(string cSelect)
    {
      string cResult = "";

      try
      {
        if (this.Connected == true)
        {
          NpgsqlDataAdapter oAdapter = new NpgsqlDataAdapter(cSelect, _oConnection);
          DataSet oDataSet = new DataSet();

          oAdapter.Fill(oDataSet);

          cResult = oDataSet.GetXml();
        }
      }
      catch (Exception oError)
      {
        _cErrorMessage = oError.Message;
        _LogError(_cErrorMessage);
      }

      return cResult;
    }


    /// <summary>
    /// Returns null either when not connected, in which case ErrorMessage is untouched, or when the
    /// query fails.
    /// </summary>
    public pgDataTable GetDataTable(string cSelect)
    {
      NpgsqlDataAdapter oAdapter;
      pgDataTable oResult = null;

      try
      {
        if (this.Connected == true)
        {
          oAdapter = new NpgsqlDataAdapter(cSelect, _oConnection);
          DataSet oDataSet = new DataSet();

          oAdapter.Fill(oDataSet);

          DataTable oDataTable = oDataSet.Tables[0];
          oDataSet = null;

          oResult = new pgDataTable(oDataTable);
        }
      }
      catch (Exception oError)
      {
        _cErrorMessage = oError.Message;
        _LogError(_cErrorMessage);
      }

      return oResult;
    }


    /// <summary>
    /// A second call finds _oConnection null and does nothing; the return value is true whenever
    /// the method returns.
    /// </summary>
    public bool Close()
    {
      if (_oConnection != null)
      {
        if (_oConnection.State != ConnectionState.Closed)
          _oConnection.Close();

        _oConnection = null;
        _lConnected = false;
      }

      return true;
    }


    public bool SetCultureInfo(string cCultureInfo)
    {
      bool lResult = true;

      try
      {
        // Sets the process's default culture, which every thread that has set no culture of its own
        // uses, the calling one included. An unknown culture name throws and returns false.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(cCultureInfo);
      }
      catch (Exception oError)
      {
        _cErrorMessage = oError.Message;
        _LogError(_cErrorMessage);
        lResult = false;
      }

      return lResult;
    }

    public string GetCultureInfo()
    {
      // Reports the process default culture if one was set, otherwise the calling thread's
      // culture.
      return (CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture).Name;
    }


    /// <summary>
    /// Appends one timestamped line to the configured file, or to the assembly's path plus ".log".
    /// A failed write goes only to debug output, so the error handlers that call this do not throw
    /// from it.
    /// </summary>
    protected void _LogError(string cErrorText)
    {
      // DateTime.Now.ToString() formats with the current culture, so SetCultureInfo can change how
      // timestamps look.
      string cMessage = "Error: " + DateTime.Now.ToString() + " " + cErrorText;

      // put exception in log
      string logFileName;
      if (string.IsNullOrEmpty(_cLogFileName))
      {
        logFileName = Assembly.GetExecutingAssembly().Location + ".log";
      }
      else
      {
        logFileName = _cLogFileName;
      }

      try
      {
        File.AppendAllText(logFileName, cMessage + "\r\n");
      }
      catch (Exception logError)
      {
        Debug.WriteLine(logError.Message);
      }

      Debug.WriteLine(cErrorText);
    }

  }
}
