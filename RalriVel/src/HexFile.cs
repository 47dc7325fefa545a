using System;
using System.IO;
using System.Collections.Generic;
using Common;

namespace RalriVel
{
    // there are 6 types of records, this file only handles types 0, 2, 4, and 1
    // 0 - data record, handled
    // 1 - end of file record, handled
    // 2 - extended segment address rec, handled
    // 3 - start segment address rec, NOT handled
    // 4 - extended linear address rec, handled
    // 5 - start linear address rec, NOT handled
    internal class HexFile
    {
        /// <summary>
        /// Parses Intel hex text into one record per line.
        /// </summary>
        private List<HexRecord> hexRecordList;
        public IEnumerable<HexRecord> HexRecordList { get { return hexRecordList; } }

        public HexFile( string filename )
        {
            hexRecordList = new List<HexRecord>();
            byte[] fileRawData = File.ReadAllBytes( filename );
            ParseHexData( fileRawData );
        }

        public HexFile( byte[] hexData )
        {
            hexRecordList = new List<HexRecord>();
            ParseHexData( hexData );
        }

        private void ParseHexData( byte[] hexData )
        {
            MemoryStream ms = new MemoryStream( hexData );

            using ( var sr = new StreamReader( ms ) )
            {
                var fileContents = sr.ReadToEnd().Replace( "\r", string.Empty );
                // Empty lines, such as the one after a trailing newline, are dropped; a final line
                // without a newline is kept.
                string[] lines = fileContents.Split( new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries );
                for ( int i = 0; i < lines.Length; ++i )
                {
                    string line = lines[i];
                    HexRecord hexRecord = HexRecord.Create( line );
                    hexRecordList.Add( hexRecord );
                }
            }
        }
    }
}
