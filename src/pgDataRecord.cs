/*
 * Gives COM clients typed access to one row of a query result, looking up columns by name. Each
 * getter clears LastError, reads the value and converts it to the requested type. On any exception
 * it returns that type's default and sets LastError to the field name, a colon and the message. A
 * string parse that fails without throwing leaves LastError empty, so a zero or empty result alone
 * does not show whether the value was missing or malformed.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;

namespace PostgreSQLHelper
{
  [Guid("D7C7591F-F515-40A3-ADFA-DC19371EF97F")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  [ComVisible (true)]
  public interface IPgDataRecord
  {
    [DispId(401)]
    string LastError { get; }

    [DispId(501)]
    string GetString(string cFieldName);

    [DispId(502)]
    int GetInt(string cFieldName);

    [DispId(503)]
    double GetReal8(string cFieldName);

    [DispId(504)]
    decimal GetDecimal(string cFieldName);

    [DispId(505)]
    bool GetLogic(string cFieldName);

    [DispId(506)]
    DateTime? GetDate(string cFieldName);

    [DispId(507)]
    byte[] GetBinary(string cFieldName);
  }

  [ProgId("PostgreSQLHelper.pgDataRecord")]
  [Guid("FA63ACBE-E04C-4BC5-B6B5-71556D19599D")]
  [ClassInterface(ClassInterfaceType.None)]
  [ComVisible(true)]
  public class pgDataRecord : IPgDataRecord
  {
    protected DataRow _oDataRow;
    /// <summary>
    /// Describes only the most recent getter call, since each getter resets it to empty first.
    /// </summary>
    protected string _cLastError;

    public pgDataRecord(DataRow oDataRow)
    {
      _oDataRow = oDataRow;
    }

    public string LastError
    {
      get { return _cLastError; }
    }

    public string GetString(string cFieldName)
    {
      string cResult = "";
      _cLastError = "";

      try
      {
        // An unknown column name makes the indexer throw, and the catch records it in LastError.
        Object oValue = _oDataRow[cFieldName];

        // A database null arrives as DBNull, whose text is empty, so the method returns an empty
        // string with no error.
        if (oValue is string)
          cResult = (string)oValue;
        else
          cResult = oValue.ToString();
      }
      catch (Exception oError)
      {
        _cLastError = cFieldName + ":" + oError.Message;
      }

      return cResult;
    }

    public DateTime? GetDate(string cFieldName)
    {
      DateTime? tResult = null;
      _cLastError = "";

      try
      {
        Object oValue = _oDataRow[cFieldName];

        // DBNull falls through to the last branch and gives null with no error. A string is parsed
        // with the current culture, and an unparsable string also gives null.
        if (oValue is DateTime)
          tResult = (DateTime)oValue;
        else if (oValue is DateTime?)
          tResult = (DateTime?)oValue;
        else if (oValue == null)
          tResult = null;
        else if (oValue is string)
        {
          string cValue = (string)oValue;
          DateTime tValue;
          if (DateTime.TryParse(cValue, out tValue) == true)
            tResult = tValue;
        }
        else
          tResult = null;
      }
      catch (Exception oError)
      {
        _cLastError = cFieldName + ":" + oError.Message;
      }

      return tResult;
    }

    public int GetInt(string cFieldName)
    {
      int nResult = 0;
      _cLastError = "";

      try
      {
        Object oValue = _oDataRow[cFieldName];

        // Strings parse leniently: "12" gives 12, while "abc" gives 0 with LastError empty. Other
        // types go through Convert.ToInt32, which rounds doubles to even (2.5 gives 2, 3.5 gives
        // 4) and throws on DBNull or on values out of int range, setting LastError.
        if (oValue is string)
          int.TryParse((string)oValue, out nResult);
        else if (oValue is int)
          nResult = (int)oValue;
        else
          nResult = Convert.ToInt32(oValue);
      }
      catch (Exception oError)
      {
        _cLastError = cFieldName + ":" + oError.Message;
      }

      return nResult;
    }

    public bool GetLogic(string cFieldName)
    {
      bool lResult = false;
      _cLastError = "";

      try
      {
        Object oValue = _oDataRow[cFieldName];

        // Convert.ToBoolean treats any nonzero number as true (5 gives true) and accepts only
        // "True" or "False" text, case-insensitively. Text such as "1" throws and sets LastError.
        if (oValue is bool)
          lResult = (bool)oValue;
        else
          lResult = Convert.ToBoolean(oValue);
      }
      catch (Exception oError)
      {
        _cLastError = cFieldName + ":" + oError.Message;
      }

      return lResult;
    }


    public double GetReal8(string cFieldName)
    {
      double nResult = 0;
      _cLastError = "";

      try
      {
        Object oValue = _oDataRow[cFieldName];

        // String parsing follows the current culture, so "1,5" gives 1.5 under a comma-decimal
        // culture but 15 under en-US.
        if (oValue is string)
          double.TryParse((string)oValue, out nResult);
        else if (oValue is double)
          nResult = (double)oValue;
        else
          nResult = Convert.ToDouble(oValue);
      }
      catch (Exception oError)
      {
        _cLastError = cFieldName + ":" + oError.Message;
      }

      return nResult;
    }

    public decimal GetDecimal(string cFieldName)
    {
      decimal nResult = 0;
      _cLastError = "";

      try
      {
        Object oValue = _oDataRow[cFieldName];

        // Uses the same culture-dependent string parsing as GetReal8; other numeric types convert
        // through Convert.ToDecimal, and DBNull throws and sets LastError.
        if (oValue is string)
          decimal.TryParse((string)oValue, out nResult);
        else if (oValue is decimal)
          nResult = (decimal)oValue;
        else
          nResult = Convert.ToDecimal(oValue);
      }
      catch (Exception oError)
      {
        _cLastError = cFieldName + ":" + oError.Message;
      }

      return nResult;
    }


    public Byte[] GetBinary(string cFieldName)
    {
      Byte[] oResult = null;
      _cLastError = "";

      try
      {
        Object oValue = _oDataRow[cFieldName];

        // A database null is DBNull, not a byte array, so it gives null.
        if (oValue is Byte[])
          oResult = (Byte[])oValue;
      }
      catch (Exception oError)
      {
        _cLastError = cFieldName + ":" + oError.Message;
      }

      return oResult;
    }

  }
}
