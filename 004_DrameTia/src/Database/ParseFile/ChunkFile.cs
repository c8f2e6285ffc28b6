/*
 * Reads one byte range of a data file into slot i of the incoming file's chunk array, records that
 * chunk's row definitions and row count, and merges the chunk's optimization table into the
 * file-level table. The row count is the byte length divided by the row length, so with Start 100,
 * Stop 400 and RowLength 50 the chunk gets 300 bytes and 6 rows.
 */
using System.IO;
using DrameTia.Settings;

namespace DrameTia.Database.ParseFile
{
    class ChunkFile
    {
        public static DataParsingObjects.WorkingFile ReadFile(DataParsingObjects.WorkingFile IncomingFile, long Start, long Stop, int i, object TableData)
        {
            FileStream _FileStream = null;
            // Integer division drops any partial row at the end of the range.
            long _NumberRow = (Stop - Start) / IncomingFile.Definitions.RowLength;
            // Convert.ToInt32 throws OverflowException if the range is longer than int.MaxValue
            // bytes.
            int _ReadLength = System.Convert.ToInt32(Stop - Start);
            Stop = Stop + IncomingFile.Definitions.FileOffset;

            // Prepare the data objects
            IncomingFile.DataArray[i].Definitions = IncomingFile.Definitions;
            // The buffer is sized to the whole range before the file is opened, so it is allocated
            // even if opening fails.
            IncomingFile.DataArray[i].Bytes = new byte[_ReadLength];


            // Attempt to open the file
            try
            {
                _FileStream = new System.IO.FileStream(IncomingFile.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            }
            catch (System.Exception e)
            {
                Program.WriteLine("Error opening data file: " + IncomingFile.FileName + ". Error was: " + e.Message, true, 1, false);
                // On an open failure the error is logged and the default value is returned instead
                // of the incoming file.
                return default(DataParsingObjects.WorkingFile);
            }
            

            // Get the start of the file
            IncomingFile.DataArray[i].StartingOffset = _FileStream.Position;

            // Load the data to be parsed
            _FileStream.Position = Start;
            // Reading starts at Start, which the line above sets; Stop is not used for the read.
            _FileStream.Read(IncomingFile.DataArray[i].Bytes, 0, _ReadLength);
            _FileStream.Close();

            IncomingFile.DataArray[i].RowCount = System.Convert.ToInt32(_NumberRow);


            // The chunk's table is merged into the shared Table, so every chunk's rows build up in
            // the same file-level table.
            IncomingFile.Table.Merge(IncomingFile.DataArray[i].OptimizationTable);

            // Return the file an its data
            return IncomingFile;
        }
    }
}
