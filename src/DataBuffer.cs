/*
 * Packs tabular data into a compact binary stream compressed with Deflate, and unpacks it again
 * into a DataSet. DataReaderToArray and DataSetToArray write the same layout. That layout is a
 * data set name, then for each table a column count, a table name and each column's name and full
 * type name. Rows follow, each led by a 1 byte, with one null flag and value per column; a 0 byte
 * ends the rows and a zero column count ends the stream. ArrayToDataSet reads that layout in the
 * same order. Each column gets its own writer or reader delegate, chosen once per table from its
 * type and reused for every row. Every writer and its matching reader must use the same byte
 * layout.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Data;

namespace WebService
{
    internal class DataBuffer
    {
        /// <summary>
        /// Reads one column value at the stream's current position, null flag first, and returns
        /// null when the flag is 1.
        /// </summary>
        private delegate object ReadValue(BinaryReader reader);

        /// <summary>
        /// Writes one column value as a null flag byte followed, when not null, by the value's
        /// bytes; value is null rather than DBNull.
        /// </summary>
        private delegate void WriteValue(BinaryWriter writer, object value);

        /// <summary>
        /// Walks every result set of the reader in order and writes each as one table. A result set
        /// with no fields ends the walk.
        /// </summary>
        public static byte[] DataReaderToArray(IDataReader reader)
        {
            var ms = new MemoryStream();

            // leaveOpen is false, so closing this stream also closes the MemoryStream underneath.
            var ds = new DeflateStream(ms, CompressionLevel.Fastest, false);

            var bw = new BinaryWriter(ds);

            var tableCounter = 0;

            // The reader gives no data set name, so a fixed one is written in the slot
            // ArrayToDataSet reads first.
            bw.Write("NewDataSet");

            while (true)
            {
                // The count is written before the check, so a zero count is itself the end marker
                // that ArrayToDataSet stops on.
                bw.Write(reader.FieldCount);

                if (reader.FieldCount == 0) break;

                tableCounter++;

                // Tables are named by position: the first result set becomes Table1, the second
                // Table2.
                bw.Write("Table" + tableCounter.ToString());

                var writeValues = new WriteValue[reader.FieldCount];

                for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
                {
                    string name = reader.GetName(ordinal);
                    Type type = reader.GetFieldType(ordinal);

                    // Types are matched by their short Name, and at most one of these checks can
                    // match. An Int32 column has Name "Int32" and gets WriteValue_Int32. A byte[]
                    // column has Name "Byte[]", matches none of them and reaches the throw below.
                    if (type.Name == typeof(string).Name) writeValues[ordinal] = WriteValue_String;
                    if (type.Name == typeof(DateTime).Name) writeValues[ordinal] = WriteValue_DateTime;
                    if (type.Name == typeof(Int16).Name) writeValues[ordinal] = WriteValue_Int16;
                    if (type.Name == typeof(Int32).Name) writeValues[ordinal] = WriteValue_Int32;
                    if (type.Name == typeof(Int64).Name) writeValues[ordinal] = WriteValue_Int64;
                    if (type.Name == typeof(Byte).Name) writeValues[ordinal] = WriteValue_Byte;
                    if (type.Name == typeof(Boolean).Name) writeValues[ordinal] = WriteValue_Boolean;
                    if (type.Name == typeof(Single).Name) writeValues[ordinal] = WriteValue_Single;
                    if (type.Name == typeof(Double).Name) writeValues[ordinal] = WriteValue_Double;
                    if (type.Name == typeof(Guid).Name) writeValues[ordinal] = WriteValue_Guid;
                    if (type.Name == typeof(Decimal).Name) writeValues[ordinal] = WriteValue_Decimal;
                    if (type.Name == typeof(TimeSpan).Name) writeValues[ordinal] = WriteValue_TimeSpan;

                    // Any column type outside these twelve ends the whole call with
                    // NotSupportedException, and no array is returned.
                    if (writeValues[ordinal] == null) throw new NotSupportedException();

                    bw.Write(name);
                    // The full name, such as "System.Int32", is what ArrayToDataSet passes to
                    // Type.GetType to rebuild the column.
                    bw.Write(type.FullName);
                }

                while (reader.Read())
                {
                    // A 1 before each row tells ArrayToDataSet another row follows.
                    bw.Write((byte)1);

                    for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
                    {
                        var value = reader.GetValue(ordinal);

                        // Writers treat null as the null flag, so DBNull is turned into null
                        // first.
                        if (value == DBNull.Value) value = null;

                        var writer = writeValues[ordinal];

                        writer(bw, value);
                    }
                }

                // A 0 ends this table's rows; ArrayToDataSet keeps reading rows only while the
                // flag is 1.
                bw.Write((byte)0);

                // NextResult moves to the next result set; false means none is left.
                if (!reader.NextResult()) break;
            }

            // When the loop ends on a zero field count, that zero is already written and this one
            // follows it; ArrayToDataSet stops at the first zero it reads.
            bw.Write(0);

            // Closing the writer flushes it and closes the DeflateStream, which writes its final
            // compressed block. ToArray before this could miss data.
            bw.Close();
            ds.Close();
            ms.Close();

            // MemoryStream.ToArray still returns the buffer after the stream is closed.
            return ms.ToArray();
        }

        /// <summary>
        /// Writes the same layout as DataReaderToArray but keeps the data set's own name and each
        /// table's own name.
        /// </summary>
        public static byte[] DataSetToArray(DataSet dataSet)
        {
            var ms = new MemoryStream();
            var ds = new DeflateStream(ms, CompressionLevel.Fastest, false);
            var bw = new BinaryWriter(ds);

            bw.Write(dataSet.DataSetName);

            foreach (DataTable table in dataSet.Tables)
            {
                int numColumns = table.Columns.Count;

                bw.Write(numColumns);

                bw.Write(table.TableName);

                var writeValues = new WriteValue[numColumns];

                for (int ordinal = 0; ordinal < numColumns; ordinal++)
                {
                    DataColumn column = table.Columns[ordinal];
                    string name = column.ColumnName;
                    Type type = column.DataType;

                    // Columns are matched to writers by DataType's short name, as in
                    // DataReaderToArray.
                    if (type.Name == typeof (string).Name) writeValues[ordinal] = WriteValue_String;
                    if (type.Name == typeof (DateTime).Name) writeValues[ordinal] = WriteValue_DateTime;
                    if (type.Name == typeof (Int16).Name) writeValues[ordinal] = WriteValue_Int16;
                    if (type.Name == typeof (Int32).Name) writeValues[ordinal] = WriteValue_Int32;
                    if (type.Name == typeof (Int64).Name) writeValues[ordinal] = WriteValue_Int64;
                    if (type.Name == typeof (Byte).Name) writeValues[ordinal] = WriteValue_Byte;
                    if (type.Name == typeof (Boolean).Name) writeValues[ordinal] = WriteValue_Boolean;
                    if (type.Name == typeof (Single).Name) writeValues[ordinal] = WriteValue_Single;
                    if (type.Name == typeof (Double).Name) writeValues[ordinal] = WriteValue_Double;
                    if (type.Name == typeof (Guid).Name) writeValues[ordinal] = WriteValue_Guid;
                    if (type.Name == typeof (Decimal).Name) writeValues[ordinal] = WriteValue_Decimal;
                    if (type.Name == typeof (TimeSpan).Name) writeValues[ordinal] = WriteValue_TimeSpan;

                    if (writeValues[ordinal] == null) throw new NotSupportedException();

                    bw.Write(name);
                    bw.Write(type.FullName);
                }

                foreach (DataRow dr in table.Rows)
                {
                    bw.Write((byte) 1);

                    for (int ordinal = 0; ordinal < numColumns; ordinal++)
                    {
                        var value = dr[ordinal];

                        // A DataRow holds DBNull for a missing value, and writers expect null.
                        if (value == DBNull.Value) value = null;

                        var writer = writeValues[ordinal];

                        writer(bw, value);
                    }
                }

                bw.Write((byte) 0);
            }

            // One zero column count after the last table ends the stream.
            bw.Write(0);

            bw.Close();
            ds.Close();
            ms.Close();

            return ms.ToArray();
        }

        /// <summary>
        /// Rebuilds a DataSet from either writer's output, reading fields in exactly the order they
        /// were written.
        /// </summary>
        public static DataSet ArrayToDataSet(byte[] bytes)
        {
            var dataSet = new DataSet();

            var ms = new MemoryStream(bytes);
            var ds = new DeflateStream(ms, CompressionMode.Decompress, false);
            var br = new BinaryReader(ds);

            string dataSetName = br.ReadString();

            dataSet.DataSetName = dataSetName;

            while (true)
            {
                // A count of 0 ends the data. For example, a stream with two tables has its zero
                // after the second table's final 0 row flag.
                int numColumns = br.ReadInt32();

                if (numColumns == 0) break;

                string tableName = br.ReadString();

                var table = dataSet.Tables.Add(tableName);

                var readValues = new ReadValue[numColumns];

                for (int ordinal = 0; ordinal < numColumns; ordinal++)
                {
                    string name = br.ReadString();
                    string typeName = br.ReadString();

                    Type type = Type.GetType(typeName);

                    // A name taken by an earlier column, as in a join, gets a number, as DataAdapter.Fill does.
                    string columnName = name;
                    for (int number = 1; table.Columns.Contains(columnName); number++) columnName = name + number;

                    table.Columns.Add(columnName, type);

                    // Each reader must consume exactly the bytes its writer produced, so the same
                    // short names pick the same pairing as the writers.
                    if (type.Name == typeof(string).Name) readValues[ordinal] = ReadValue_String;
                    if (type.Name == typeof(DateTime).Name) readValues[ordinal] = ReadValue_DateTime;
                    if (type.Name == typeof(Int16).Name) readValues[ordinal] = ReadValue_Int16;
                    if (type.Name == typeof(Int32).Name) readValues[ordinal] = ReadValue_Int32;
                    if (type.Name == typeof(Int64).Name) readValues[ordinal] = ReadValue_Int64;
                    if (type.Name == typeof(Byte).Name) readValues[ordinal] = ReadValue_Byte;
                    if (type.Name == typeof(Boolean).Name) readValues[ordinal] = ReadValue_Boolean;
                    if (type.Name == typeof(Single).Name) readValues[ordinal] = ReadValue_Single;
                    if (type.Name == typeof(Double).Name) readValues[ordinal] = ReadValue_Double;
                    if (type.Name == typeof(Guid).Name) readValues[ordinal] = ReadValue_Guid;
                    if (type.Name == typeof(Decimal).Name) readValues[ordinal] = ReadValue_Decimal;
                    if (type.Name == typeof(TimeSpan).Name) readValues[ordinal] = ReadValue_TimeSpan;

                    // An unknown type fails here, before any row of this table is read.
                    if (readValues[ordinal] == null) throw new NotSupportedException();
                }

                // The first flag may already be 0 for a table with no rows.
                var hasRow = br.ReadByte();

                while (hasRow == 1)
                {
                    DataRow dr = table.NewRow();

                    for (int ordinal = 0; ordinal < numColumns; ordinal++)
                    {
                        var reader = readValues[ordinal];
                        object value = reader(br);

                        // DataRow cells take DBNull.Value, not null, for a missing value.
                        if (value == null) value = DBNull.Value;

                        // Cells are set by position, so a column renamed to avoid a duplicate name
                        // still gets the right value.
                        dr[ordinal] = value;
                    }

                    table.Rows.Add(dr);

                    hasRow = br.ReadByte();
                }
            }

            // Closing the reader also closes the DeflateStream and the MemoryStream beneath it.
            br.Close();
            ds.Close();
            ms.Close();

            return dataSet;
        }

        /// <summary>
        /// The string itself is length-prefixed, as BinaryWriter.Write(string) wrote it.
        /// </summary>
        private static object ReadValue_String(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return reader.ReadString();
        }
                
        /// <summary>
        /// FromBinary reverses ToBinary, which keeps the DateTime's Kind along with its ticks.
        /// </summary>
        private static object ReadValue_DateTime(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return DateTime.FromBinary(reader.ReadInt64());
        }

        /// <summary>
        /// Numeric readers take fixed widths: 2 bytes here, 4 for Int32 and Single, 8 for Int64 and
        /// Double, 16 for Decimal.
        /// </summary>
        private static object ReadValue_Int16(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return reader.ReadInt16();
        }

        private static object ReadValue_Int32(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return reader.ReadInt32();
        }

        private static object ReadValue_Int64(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return reader.ReadInt64();
        }

        /// <summary>
        /// The flag is read first, then a second ReadByte reads the value itself.
        /// </summary>
        private static object ReadValue_Byte(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return reader.ReadByte();
        }

        /// <summary>
        /// A Boolean is one byte.
        /// </summary>
        private static object ReadValue_Boolean(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return reader.ReadBoolean();
        }

        private static object ReadValue_Single(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return reader.ReadSingle();
        }

        private static object ReadValue_Double(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return reader.ReadDouble();
        }

        /// <summary>
        /// Exactly 16 bytes are read, matching the unprefixed bytes of Guid.ToByteArray.
        /// </summary>
        private static object ReadValue_Guid(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return new Guid(reader.ReadBytes(16));
        }

        private static object ReadValue_Decimal(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return reader.ReadDecimal();
        }

        /// <summary>
        /// The value is stored as milliseconds in a double and turned back into ticks, rounding to
        /// the nearest tick. For example, 1.5 ms becomes 1.5 × 10000 = 15000 ticks.
        /// </summary>
        private static object ReadValue_TimeSpan(BinaryReader reader)
        {
            var isnull = reader.ReadByte();
            if (isnull == 1) return null;

            return TimeSpan.FromTicks((long)Math.Round(reader.ReadDouble() * TimeSpan.TicksPerMillisecond));
        }

        /// <summary>
        /// The flag byte is always written, so each reader can read it before deciding whether a
        /// value follows.
        /// </summary>
        private static void WriteValue_String(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write((string)value);
        }

        /// <summary>
        /// ToBinary packs ticks and Kind into one Int64, which ReadValue_DateTime decodes.
        /// </summary>
        private static void WriteValue_DateTime(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write(((DateTime)value).ToBinary());
        }

        /// <summary>
        /// The bytes are written with no length prefix; ReadValue_Guid relies on the fixed length
        /// of 16.
        /// </summary>
        private static void WriteValue_Guid(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0)
            {
                var binary = ((Guid)value).ToByteArray();
                writer.Write(binary, 0, binary.Length);
            }
        }

        /// <summary>
        /// TotalMilliseconds is written as a double. For example, 2 seconds is written as 2000.0
        /// and read back as 20,000,000 ticks.
        /// </summary>
        private static void WriteValue_TimeSpan(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write(((TimeSpan)value).TotalMilliseconds);
        }

        /// <summary>
        /// This cast unboxes, so the boxed value must be exactly Int16; the Name match that chose
        /// this writer ensures it does.
        /// </summary>
        private static void WriteValue_Int16(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write((Int16)value);
        }

        private static void WriteValue_Int32(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write((Int32)value);
        }

        private static void WriteValue_Int64(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write((Int64)value);
        }

        private static void WriteValue_Byte(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write((Byte)value);
        }

        private static void WriteValue_Boolean(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write((Boolean)value);
        }

        private static void WriteValue_Single(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write((Single)value);
        }

        private static void WriteValue_Double(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write((Double)value);
        }

        /// <summary>
        /// BinaryWriter writes a Decimal as 16 bytes, which ReadDecimal reads back.
        /// </summary>
        private static void WriteValue_Decimal(BinaryWriter writer, object value)
        {
            byte isnull = (byte)((value == null) ? 1 : 0);

            writer.Write(isnull);

            if (isnull == 0) writer.Write((Decimal)value);
        }
    }
}
