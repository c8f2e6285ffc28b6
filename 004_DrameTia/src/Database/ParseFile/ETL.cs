/*
 * Parses a fixed-length-record data file, chosen by a table configuration, into a DataTable whose
 * columns are all strings. ParseTable reads the file in chunks of ConfigData.limit bytes and cuts
 * each chunk into slices of BufferRows records. It passes each slice, with its absolute file
 * position, to GetRecords.SELECT and merges the rows into a table built by CreateHeaders.
 * FetchSingleRecord does the same for one record at a given offset. CreateHeaders also rebuilds
 * the shared static rawDataHeader, so that table reflects whichever configuration was built last.
 */
using System;
using System.Linq;
using System.Data;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;

namespace DrameTia.Database.ParseFile
{
    class ETL /* Extract Transform Load Methods */
    {
        /// <summary>
        /// Shared by every caller; each CreateHeaders call clears it and refills its columns, all
        /// typed String, without adding rows.
        /// </summary>
        public static DataTable rawDataHeader = new DataTable();
        public static DataTable rawDataType = new DataTable();

        /// <summary>
        /// With UpdateOnly set, reading starts at the smallest offset stored in the SQLite index
        /// table for LoadTable rather than at the start of the data. Returns null when the file
        /// cannot be read.
        /// </summary>
        public static DataTable ParseTable(string LoadTable, bool UpdateOnly = false)
        {
            var TableData = ConfigData.GetConfiguration(LoadTable);

            string FilePath = Config.RawDataPath + "\\" + TableData.file;
            Program.WriteLine("Retreiving data from: " + FilePath, doNotSplitLines: false);
            DataTable table = CreateHeaders(TableData);
            // Same schema as table, so each slice's rows line up when merged.
            DataTable tblTemp = table.Clone();
            int recordsInBuffer = TableData.BufferRows;
            int RecordLength = TableData.LineLength;
            // Bytes per slice, e.g. 100-byte records with BufferRows 50 give 5000.
            int LoopLength = RecordLength * recordsInBuffer;
            long BufferdataOffset = 0;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                FileStream fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                Program.WriteLine("WorkingFile Loaded: " + FilePath, doNotSplitLines: false, 10);
                // A freshly opened stream is at 0; the loop below overwrites this before use.
                int BufferStartingPosition = Convert.ToInt32(fileStream.Position);
                Program.WriteLine("Adjusting BufferStartingPosition Position to: " + BufferStartingPosition, doNotSplitLines: false, 10);
                try
                {
                    // Layout corrections for specific data layouts. If this check throws, the
                    // catch applies the PROC_LOG shift instead, so the two corrections never both
                    // apply.
                    if (Config.program_name.ToLower() == "ezdental")
                    {
                        var version = Config.PMSVersionLong;

                        // CompareTo == 0 matches only that exact version; the table's data then
                        // starts 50 bytes earlier and each record is 10 bytes shorter.
                        if (LoadTable == "RSC_DAT" && new Version("2011.0.150.0").CompareTo(version) == 0)
                        {
                            TableData.Offset -= 50;
                            RecordLength -= 10;
                        }    
                    }
                }
                catch
                {
                    if (LoadTable == "PROC_LOG")
                    {
                        TableData.Offset += 7;
                        RecordLength += 11;
                    }

                }
                Program.WriteLine("Adjusting TableData.Offset Position to: " + TableData.Offset, false, 10);
                Program.WriteLine("FullLineLength: " + RecordLength, doNotSplitLines: false, 10);
                if (UpdateOnly)
                {
                    try
                    {
                        Program.WriteLine("Updating Position: ", doNotSplitLines: false, 9);
                        // LoadTable is concatenated into the SQL below, so only names made of word
                        // characters get through.
                        if (!Regex.IsMatch(LoadTable, @"^\w+$"))
                            throw new ArgumentException("Invalid table name: " + LoadTable);
                        // A relative file name, resolved against the process's current directory.
                        string CS = "Database.sqlite";
                        using (var conn = new System.Data.SQLite.SQLiteConnection(String.Format("Data Source={0};Version=3;", CS)))
                        {
                            conn.Open();
                            using (var command = conn.CreateCommand())
                            {
                                // On an empty index table MIN yields NULL, Convert.ToInt64 throws
                                // on it, and the catch logs it, leaving BufferdataOffset at 0 so
                                // the whole file is parsed.
                                command.CommandText = ("Select MIN(OffsetValue)   as OffsetValue FROM  " + LoadTable + "Index");
                                command.CommandType = CommandType.Text;
                                var dr = command.ExecuteReader();
                                while (dr.Read())
                                {
                                    BufferdataOffset = Convert.ToInt64(dr["OffsetValue"]);
                                }

                            }


                            conn.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Program.WriteLine("Error Updating Position: " + ex.Message, doNotSplitLines: false, 8);
                    }
                }
                // Each pass seeks to Offset plus the bytes consumed so far. The loop stops after a
                // pass whose seek lands beyond the end, because a Read there returns nothing and
                // leaves Position past Length.
                while (fileStream.Position <= fileStream.Length)
                {
                    fileStream.Position = (TableData.Offset + BufferdataOffset);
                    BufferStartingPosition = Convert.ToInt32(fileStream.Position);

                    // Bytes the Read does not fill stay zero.
                    byte[] rawdata = new byte[ConfigData.limit];
                    fileStream.Read(rawdata, 0, ConfigData.limit);
                    int RecordOffset;

                    // recordNo steps by whole slices. With BufferRows 50 and LoopLength 5000,
                    // recordNo 100 is slice 2 at RecordOffset 10000; the recordNo == 0 branch
                    // gives the same 0 the formula would.
                    for(int recordNo = 0; recordNo < ConfigData.totalRecords; recordNo+= recordsInBuffer)
                    {
                        if (recordNo == 0)
                        { RecordOffset = 0; }
                        else
                        { RecordOffset = (LoopLength * (recordNo / recordsInBuffer)); }

                        // Each slice's own file position: the buffer's start plus the slice's offset.
                        BufferStartingPosition = Convert.ToInt32(TableData.Offset + BufferdataOffset) + RecordOffset;
                        // Take returns fewer bytes when the slice runs past the buffer's end.
                        var ProcessData = rawdata.ToArray().Skip(RecordOffset).Take(LoopLength).ToArray();

                        // Emptied before reuse, then replaced by whatever SELECT returns for this
                        // slice.
                        tblTemp.Clear();
                        tblTemp = GetRecords.SELECT(ProcessData,
                                                tblTemp,
                                                RecordLength,
                                                recordsInBuffer,
                                                LoopLength,
                                                BufferStartingPosition,
                                                TableData,
                                                LoadTable, "None", "4/29/1976");
                        // Appends the slice's rows; the schemas match because tblTemp was cloned
                        // from table.
                        table.Merge(tblTemp);
                       

                    }
                    // Only the buffer size is added, and TableData.Offset is added again on each
                    // seek, so the offset acts as a fixed base.
                    BufferdataOffset += ConfigData.limit;

                }
                fileStream.Close();
                stopwatch.Stop();
                Program.WriteLine("Finished Parsing data from: " + FilePath + " in " + stopwatch.Elapsed.TotalSeconds.ToString() + " seconds", doNotSplitLines: false, 8);


            }
            catch (Exception exc)
            {
                Program.WriteLine("Exception Parsing data from: " + FilePath + ", Exception:  " + exc.Message, doNotSplitLines: true, 8);
                try
                {
                    // Get the root directory of the file path
                    string driveLetter = Path.GetPathRoot(FilePath).TrimEnd('\\');

                    Program.WriteLine("Network Share Name:  " + PridaNor.Helpers.FileAccessTools.GetNetworkShareForDrive(driveLetter), doNotSplitLines: true, 8);
                    string networkShare = PridaNor.Helpers.FileAccessTools.GetNetworkShareForDrive(driveLetter);
                    if (!string.IsNullOrEmpty(networkShare))
                    {
                        // With the example above this is "\data\x.dat", trimmed to "data\x.dat"
                        // before being joined to the share.
                        string relativePath = FilePath.Substring(driveLetter.Length);
                        string uncFilePath = Path.Combine(networkShare, relativePath.TrimStart('\\'));
                        Program.WriteLine("UNC networkShare: " + networkShare + ", relativePath: " + relativePath);
                        Program.WriteLine("UNC file path: " + uncFilePath);
                    }
                    else
                    {
                        Program.WriteLine("Drive letter is not mapped to a network share.");
                    }

                }
                catch (Exception exp)
                {
                    Program.WriteLine("Exception trying to get network path info" + exp.Message);
                    // Only a failure of this diagnostic lookup propagates; the original read error
                    // ends in the null return below.
                    throw;
                }

                // A file that could not be read gives no table, as callers check for.
                return null;
            }
            return table;
        }

        /// <summary>
        /// Reads exactly one record of LineLength bytes at the absolute byte Offset, without the
        /// layout corrections or chunking that ParseTable applies, and returns it in a table shaped
        /// by CreateHeaders.
        /// </summary>
        public static DataTable FetchSingleRecord(string LoadTable, int Offset)
        {
            var TableData = ConfigData.GetConfiguration(LoadTable);

            string FilePath = Config.RawDataPath + "\\" + TableData.file;
            DataTable table = CreateHeaders(TableData);
            DataTable tblTemp = table.Clone();

            int RecordLength = TableData.LineLength;
            int recordsInBuffer = TableData.BufferRows;
            int LoopLength = RecordLength * recordsInBuffer;

            FileStream fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            int BufferStartingPosition = Convert.ToInt32(fileStream.Position);
            // BufferStartingPosition therefore equals Offset, the position handed to SELECT.
            fileStream.Position = Offset;
            BufferStartingPosition = Convert.ToInt32(fileStream.Position);
            byte[] rawdata = new byte[RecordLength];
            fileStream.Read(rawdata, 0, RecordLength);
            tblTemp = GetRecords.SELECT(rawdata,
                                                tblTemp,
                                                RecordLength,
                                                recordsInBuffer,
                                                LoopLength,
                                                BufferStartingPosition,
                                                TableData,
                                                "None", "4/29/1976");
            
                    table.Merge(tblTemp);
            fileStream.Close();
            return table;
        }
            
        /// <summary>
        /// Builds the returned table and rawDataHeader from the same field list in TableData.data,
        /// one column per field, in order.
        /// </summary>
        public static DataTable CreateHeaders(dynamic TableData)
        {
            // Clearing the shared table means two configurations can never mix their headers in
            // it.
            rawDataHeader.Columns.Clear();
            rawDataHeader.Rows.Clear();
            int colIndex = 0;
            DataTable dt = new DataTable();
            DataRow headerRow = dt.NewRow();

            foreach (var field in TableData.data)
            {

                string ColumnName = field.Column;

                DataColumn header = new DataColumn(ColumnName);
                DataColumn dataArch = new DataColumn(ColumnName);

                string ColumnDataType = field.DataType;
                // Every branch assigns String, so all data columns are text whatever DataType the
                // field declares.
                if (ColumnDataType == "Date" || ColumnDataType == "DTXDate")
                {
                    dataArch.DataType = System.Type.GetType("System.String");
                }
                else if (ColumnDataType == "LEInt" && field.ColumnWidth <= 4)
                {
                    dataArch.DataType = System.Type.GetType("System.String");
                }
                else
                {
                    dataArch.DataType = System.Type.GetType("System.String");
                }
                header.Unique = false;
                header.AllowDBNull = true;
                header.AutoIncrement = false;
                header.DataType = System.Type.GetType("System.String");
                dataArch.Unique = false;
                dataArch.AllowDBNull = true;
                dataArch.AutoIncrement = false;
                rawDataHeader.Columns.Add(header);
                dt.Columns.Add(dataArch);
                headerRow[colIndex] = ColumnName;
                colIndex = colIndex + 1;
            }
            // An extra string column appended last to the returned table only; rawDataHeader does
            // not get it.
            DataColumn dataOffset = new DataColumn("OffsetValue");
            dataOffset.DataType = System.Type.GetType("System.String");
            dt.Columns.Add(dataOffset);
            return dt;
        }
    }
}
