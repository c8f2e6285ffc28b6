/*
 * Declares plain value-type containers that describe a fixed-layout data file while it is parsed.
 * A WorkingFile holds its Definitions, an array of DataBuffer chunks and its result DataTables,
 * and each DataBuffer holds raw bytes split into Row records.
 */
using System.Data;

namespace DrameTia.Database.ParseFile
{
    
    public static class DataParsingObjects 
    {
        public struct WorkingFile
        {
            public string FileName;

            public Definitions Definitions;
            public DataBuffer[] DataArray;
            public DataTable Table, TableStructure;
            public long CurrentPosition, TotalRecords;

            /// <summary>
            /// Resets only DataArray, Definitions and the contents of Table; FileName, the
            /// positions, the counts and TableStructure keep their values. Because this is a
            /// struct, the field resets apply only to the copy it is called on, while Table.Clear
            /// empties the DataTable object that every copy shares.
            /// </summary>
            public void Clear()
            {
                DataArray = null;
                Definitions = new Definitions();
                Table.Clear();
            }

        }

        public struct DataBuffer    
        {

            public long StartingOffset, CurrentPosition;
            public byte[] Bytes;
            /// <summary>
            /// Contains the current row relative to this data array
            /// </summary>
            public int CurrentRow;
            public Row[] Rows;
            /// <summary>
            /// Rows in Data's Buffer
            /// </summary>
            public int RowCount;
            public Definitions Definitions;

            public DataTable OptimizationTable;

                   /// <summary>
                   /// Leaves Bytes, CurrentPosition, CurrentRow and RowCount as they were, and
                   /// OptimizationTable must be non-null when this is called.
                   /// </summary>
                   public void Clear()
            {
                StartingOffset = 0;
                Rows = null;
                Definitions = new Definitions();
                OptimizationTable.Clear();
            }


        }

        public struct Definitions
        {
            public string TableName;
            public int FileOffset;
            public int RowLength;
            public int BufferWidth;
            public int BufferRows;

            public string FilterOutField, FilterOutDate;
          
        }

        public struct Row
        {
            public long StartingOffset, CurrentPosition;
            public byte[] Bytes;

            /// <summary>
            /// Are This Row's contents valid according to this program's understanding?
            /// </summary>
            public bool IsValid;
        }
    }
}
