/*
 * Turns a buffer of fixed-width binary records into rows of a DataTable. Each row is a
 * FullLineLength slice of the buffer. Each entry in the dynamic TableData.data list gives a start,
 * a width and a data type, and the type picks how those bytes become a string in the TempTable
 * column at the same index. Rows with no meaningful data, or dated before an optional limit, are
 * dropped, and each kept row gets its byte offset in the column after the mapped ones. After a
 * full pass, the offset just past the last row read is stored in a one-row table named LoadTable
 * in the shared DataSetTableInfo set.
 */
using DrameTia.Database.ParseFile.DataAlterations;
using static DrameTia.Database.EzDental.DataQuickStore;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DrameTia.Database.ParseFile
{
    class GetRecords
    {
        /// <summary>
        /// Optional Row limiting
        /// </summary>
        public static DataTable SELECT(byte[] IncomingBytes, DataTable TempTable, int FullLineLength, int BufferRows, int BufferWidth, int LineStartingPosition, dynamic TableData, string LoadTable, string LimitCol = null, string LimitArg = null)
        {
            // Version check for records 
            try
            {
                if (Config.program_name.ToLower() == "pelnero")
                {
                    if(Config.PMSVersionLong > new Version("14.0.0") && Config.PMSVersionLong < new Version("15.0.0"))
                    {
                        var versionComparison = new Version("14.2.111").CompareTo(Config.PMSVersionLong);
                    } else {
                        var versionComparison = new Version("14.2.111").CompareTo(new Version(FileVersionInfo.GetVersionInfo(Config.ProgramPath + "Pelnero\\Office.exe").FileVersion));
                    }
                }
            }
            catch { }
            // Offsetter holds the absolute position of the current row: it starts at
            // LineStartingPosition and grows by FullLineLength per row, so with a start of 512 and
            // a length of 100, rows 0 and 1 get 512 and 612.
            int Offsetter = LineStartingPosition;
            for (int i = 0; i < BufferRows; i++)
            {
                // Row i covers bytes FullLineLength*i up to FullLineLength*(i+1)-1 of the buffer.
                byte[] ArrayLine = IncomingBytes.Skip(FullLineLength * i).Take(FullLineLength).ToArray();

                // A short or empty slice means the buffer ran out; returning here keeps the rows
                // found so far but leaves DataSetTableInfo untouched, so the stored offset changes
                // only when all BufferRows rows are read.
                if (ArrayLine.Length < FullLineLength)
                {
                    return TempTable;
                }

                // j is both the position in the mapping list and the column index in TempTable, so
                // TempTable's columns must follow TableData.data order, plus one more column for
                // the offset.
                int j = 0;
                DataRow tmpCommandRow = TempTable.NewRow();
                // Limitrow turns on at the LimitCol column and stays on for every later column of
                // the row. RowHasData is set only by columns after the first (j > 0) that hold a
                // non-blank value, so a row whose only data is in column 0 is dropped.
                bool Limitrow = false;
                bool RowHasData = false;
                bool RowBeforeLimit = false;
                foreach (var mappedColumn in TableData.data)
                {
                    if (LimitCol == (string)mappedColumn.Column)
                    {
                        Limitrow = true;
                    }
                    int lengthStarts = 0;
                    // A per-version start overrides StartingPosition: version 14.2.111 is looked
                    // up as the key 14_2_111 under VersionDifferences.
                    if (ConfigData.IsPropertyExist(mappedColumn, "VersionDifferences") && ConfigData.IsPropertyExist(mappedColumn.VersionDifferences, Config.PMSVersionLong.ToString().Replace(".", "_")))
                    {
                        lengthStarts = mappedColumn.VersionDifferences[Config.PMSVersionLong.ToString().Replace(".", "_")];
                    }
                    else
                    {
                        lengthStarts = mappedColumn.StartingPosition;
                    }
                    string dataType = mappedColumn.DataType;
                    int lineLength = Convert.ToInt32(mappedColumn.ColumnWidth);
                    // If the column runs past the end of the line, Take returns fewer bytes than
                    // ColumnWidth, which the length checks below then see.
                    byte[] savedTable = ArrayLine.Skip(lengthStarts).Take(lineLength).ToArray();
                    

                    switch(dataType) {
                        case "Date":
                        {
                            try
                            {
                                // Null becomes an empty cell; a single space, or any date in
                                // column 0, becomes Not A Date. A 3-byte field is read as a date
                                // only and written as M/d/yyyy; other widths carry a time and are
                                // rewritten in the current culture's default format.
                                string dt = DateTimeConversions.getDateTime(savedTable, 1, i);
                                if (dt != " " && dt != null && j > 0)
                                {
                                    RowHasData = true;
                                    if (savedTable.Length != 3)
                                    {
                                        String dateTime = DateTime.ParseExact(dt, "M/d/yyyy h:mm tt", CultureInfo.InvariantCulture).ToString();
                                        tmpCommandRow[j] = dateTime;
                                    }
                                    else
                                    {
                                        String noTime = DateTime.ParseExact(dt, "M/d/yyyy", CultureInfo.InvariantCulture).ToString("M/d/yyyy");
                                        tmpCommandRow[j] = noTime;

                                    }
                                }
                                else if (dt == null)
                                {
                                    tmpCommandRow[j] = "";
                                }
                                else {tmpCommandRow[j] = "Not A Date"; }

                            }
                            catch (Exception ex)
                            {
                                // A parse failure leaves this cell unset, and since RowHasData is
                                // set before parsing, the row can still be added.
                                Program.WriteLine("Error parsing data: " + ex.Message, false, 1, false);
                            }
                            break;
                        }
                        case "DTXDate":
                        {
                            try
                            {
                                string dt = DateTimeConversions.getDTXDate(savedTable, 1, i);
                                if (dt != " " && dt != null && j > 0)
                                {
                                    RowHasData = true;
                                    // Only 4-byte fields are written; a valid date from another
                                    // width marks the row as having data but leaves the cell
                                    // unset.
                                    if (savedTable.Length == 4)
                                    {
                                        DateTime finalDT = DateTime.ParseExact(dt, "M/d/yyyy", CultureInfo.InvariantCulture);
                                        if (Limitrow && finalDT < DateTime.ParseExact(LimitArg, "M/d/yyyy", CultureInfo.InvariantCulture))
                                        {
                                            Program.WriteLine("Limit Match Found", false, 1, false);
                                            // The row is dropped below. LimitArg must parse as
                                            // M/d/yyyy, or the catch below logs the error and the
                                            // column is left unset.
                                            RowBeforeLimit = true;
                                        }
                                        // Example: a decoded 3/7/2021 is stored as 2021-03-07.
                                        string newDate = finalDT.ToString("yyyy-MM-dd");
                                        tmpCommandRow[j] = newDate;
                                    }

                                }
                                else if (dt == null)
                                {
                                    tmpCommandRow[j] = "";
                                }
                                else { tmpCommandRow[j] = "Not A Date"; }

                            }
                            catch (Exception ex)
                            {
                                Program.WriteLine("Error parsing data: " + ex.Message, false, 1, false);
                            }
                            break;

                        }
                        // Hex bytes, times and cleaned strings never set RowHasData, so they
                        // cannot keep a row on their own.
                        case "HexBytes":
                        {
                            tmpCommandRow[j] = ByteConversions.BytesToHexString(savedTable);
                            break;
                        }
                        // Fields over 4 bytes skip this case and fall through to the default
                        // string conversion; the same holds for DTXTime below.
                        case "LEInt" when savedTable.Length <= 4:
                        {
                            string intreturn = ByteConversions.LEByteToInt32(savedTable);
                            // PtrCount is excluded so a nonzero count alone does not keep a row.
                            if (Convert.ToInt32(intreturn) > 0 && j > 0 && mappedColumn.Column != "PtrCount")
                            {
                                RowHasData = true;
                            }
                            tmpCommandRow[j] = intreturn;
                            break;

                        }
                        case "DTXTime" when savedTable.Length <= 4:
                        {
                            tmpCommandRow[j] = DateTimeConversions.getDTXTime(savedTable, 1, i, LoadTable);
                            break;
                        }
                        case "CleanString":
                        {
                            string tmpovertype = System.Text.Encoding.Default.GetString(savedTable);
                            if (tmpovertype.Length != 0)
                            {
                                // Keeps only ASCII letters and digits; an empty decoded string
                                // leaves the cell unset. A match slower than 1.5 seconds throws
                                // RegexMatchTimeoutException, which is not caught here.
                                tmpCommandRow[j] = Regex.Replace(tmpovertype, "[^a-zA-Z0-9]", "", RegexOptions.None, TimeSpan.FromSeconds(1.5));
                            }
                            break; 
                        }
                        case "LEDollar":
                        {
                            if (savedTable.Length != 0)
                            {
                                // The integer is a count of cents: 12345 gives 123.45 and 50 gives
                                // .50, because # drops a leading zero. Zero formats as .00 and is
                                // stored as an empty string.
                                string tmpByte = string.Format("{0:#.00}", Convert.ToDecimal(ByteConversions.LEByteToInt32(savedTable)) / 100);
                                if (tmpByte != ".00" && j > 0)
                                {
                                    RowHasData = true;
                                    tmpCommandRow[j] = tmpByte;
                                }
                                else {
                                    tmpCommandRow[j] = ""; }
                            }
                            break;
                        }
                        default:
                        {
                             // Also handles LEInt and DTXTime fields wider than 4 bytes and any
                             // type with no case of its own.
                             string tmpTypeConvert = ByteConversions.DTXString(savedTable);
                            if (tmpTypeConvert != "" && j > 0 )
                            {
                                RowHasData = true;
                            }
                            tmpCommandRow[j] = tmpTypeConvert;
                            break; 
                        }
                    }   
                    j++;
                }
                if(RowHasData && !RowBeforeLimit) {
                    TempTable.Rows.Add(tmpCommandRow);
                }
                
                // The offset is written after Add; the added row is the same object, so the table
                // sees the value. For a dropped row the value goes into a row that is discarded.
                tmpCommandRow[j] = Offsetter.ToString();
                Offsetter = Offsetter + FullLineLength;
            }
            DataTable tempTableData = new DataTable();
            tempTableData.TableName = LoadTable;
            // The one-row table is replaced, not appended to, so DataSetTableInfo holds one entry
            // per LoadTable.
            if (DataSetTableInfo.Tables.Contains(LoadTable))
            {
                DataSetTableInfo.Tables.Remove(LoadTable);
            }
            

            DataColumn colOffsetTracker = new DataColumn("OffsetValue");
            colOffsetTracker.DataType = System.Type.GetType("System.String");
            colOffsetTracker.Unique = false;
            colOffsetTracker.AllowDBNull = true;
            colOffsetTracker.AutoIncrement = false;
            tempTableData.Columns.Add(colOffsetTracker);

            DataRow drOffsetTracker = tempTableData.NewRow();
            // Offsetter now points just past the last row read, e.g. 512 + 3*100 = 812 after three
            // rows.
            drOffsetTracker["OffsetValue"] = Offsetter.ToString();
            tempTableData.Rows.Add(drOffsetTracker);
            DataSetTableInfo.Tables.Add(tempTableData);

            // TempTable is filled in place and returned, so the caller's own table already holds
            // the new rows.
            return TempTable;
        }
    }
}
