/*
 * Wraps a filled DataTable for COM clients, using 1-based row and column numbers that it maps to
 * the table's 0-based indexes. GetRow returns a pgDataRecord for the chosen row. An out-of-range
 * number yields null or an empty string and leaves LastError empty. An exception instead records
 * the number, a colon and the message.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;

namespace PostgreSQLHelper
{
  [Guid("E75154BF-6ADD-4C4F-B2FD-2194F9C384FD")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  [ComVisible(true)]
  public interface IPgDataTable
  {
    [DispId(201)]
    int NumRows { get; }

    [DispId(202)]
    string LastError { get; }

    [DispId(203)]
    int NumCols { get; }

    [DispId(301)]
    pgDataRecord GetRow(int nRow);

    [DispId(302)]
    string GetColumnName(int nCol);

    [DispId(303)]
    string GetColumnType(int nCol);
  }


  [ProgId("PostgreSQLHelper.pgDataTable")]
  [Guid("DB6B6F34-B045-4719-89C8-4D593E6CA92E")]
  [ClassInterface(ClassInterfaceType.None)]
  [ComVisible(true)]
  public class pgDataTable : IPgDataTable
  {
    protected DataTable _oDataTable;
    protected string _cLastError;

    public pgDataTable(DataTable oDataTable)
    {
      _oDataTable = oDataTable;
    }

    public pgDataRecord GetRow(int nRow)
    {
      pgDataRecord oResult = null;
      _cLastError = "";

      try
      { 
        // nRow 1 maps to Rows[0]; 0, negative numbers and anything past Rows.Count give null.
        if (nRow > 0 && nRow <= _oDataTable.Rows.Count)
          oResult = new pgDataRecord(_oDataTable.Rows[nRow - 1]);
      }
      catch (Exception oError)
      {
        _cLastError = nRow.ToString() + ":" + oError.Message;
      }

      return oResult;
    }


    public string GetColumnName(int nCol)
    {
      string cResult = "";
      _cLastError = "";

      try
      {
        if (nCol > 0 && nCol <= _oDataTable.Columns.Count)
          cResult = _oDataTable.Columns[nCol - 1].ColumnName;
      }
      catch (Exception oError)
      {
        _cLastError = nCol.ToString() + ":" + oError.Message;
      }
 
      return cResult;
    }


    public string GetColumnType(int nCol)
    {
      string cResult = "";
      _cLastError = "";

      try
      {
        if (nCol > 0 && nCol <= _oDataTable.Columns.Count)
        {
          cResult = _oDataTable.Columns[nCol - 1].DataType.ToString();

          // Strips only the "System." prefix: System.Int32 gives "Int32", while a type from
          // another namespace keeps its full name.
          if (cResult.StartsWith("System."))
            cResult = cResult.Substring("System.".Length);
        }
      }
      catch (Exception oError)
      {
        _cLastError = nCol.ToString() + ":" + oError.Message;
      }

      return cResult;
    }
 

    public int NumRows
    {
      get
      {
        int nResult = 0;

        try
        {
          nResult = _oDataTable.Rows.Count;
        }
        catch(Exception oError)
        {
          // Unlike the methods, the properties do not clear LastError first, so an earlier message
          // remains after a successful read.
          _cLastError = oError.Message;
        }

        return nResult;
      }

    }

    public int NumCols
    {
      get
      {
        int nResult = 0;

        try
        {
          nResult = _oDataTable.Columns.Count;
        }
        catch (Exception oError)
        {
          _cLastError = oError.Message;
        }

        return nResult;
      }
    }

    public string LastError
    {
      get { return _cLastError; }
    }

  }
}
