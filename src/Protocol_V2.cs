/*
 * Converts a DataSet to and from a binary layout built with BinaryWriter and BinaryReader. The
 * layout is the table count, then for each table its name, column count, each column's name and
 * type name, row count, and the row values in column order. Both directions choose one delegate
 * per column from the type name, so the writer's and reader's type switches must stay in step. A
 * type name that neither switch knows is written with ToString and read back as a string column.
 * The _Nullable wrappers put a Boolean null flag before every value.
 */
using System;
using System.Data;
using System.IO;

namespace WebService
{
	public class Protocol_V2
	{
		public static byte[] Serialize(DataSet dataSet)
		{
			using (var memory = new MemoryStream())
			{
				using (var binary = new BinaryWriter(memory))
				{
					int tableCount = dataSet.Tables.Count;
					// The reader expects this Int32 count first, so Deserialize must consume
					// fields in exactly this order.
					binary.Write(tableCount);

					foreach (DataTable table in dataSet.Tables)
					{
						int fieldCount = table.Columns.Count;

						binary.Write(table.TableName);
						binary.Write(fieldCount);

						// Serializers are resolved once per column from column.DataType.Name (for
						// example "Int32"), so each row only invokes the stored delegates.
						FieldSerialize[] serializers = new FieldSerialize[fieldCount];
						for (int i = 0; i < fieldCount; i++)
						{
							var column = table.Columns[i];
							var fieldName = column.ColumnName;
							var fieldTypeName = column.DataType.Name;
							var fieldSerialize = FieldSerialize_Get(fieldTypeName);

							serializers[i] = fieldSerialize;

							binary.Write(fieldName);
							binary.Write(fieldTypeName);
						}

						int rowCount = table.Rows.Count;
						binary.Write(rowCount);


						foreach (DataRow row in table.Rows)
						{
							for (int i = 0; i < fieldCount; i++)
							{
								serializers[i].Invoke(binary, row[i]);
							}
						}
					}
				}

				// Disposing the BinaryWriter flushes and closes the MemoryStream, and ToArray
				// still returns its contents after the stream is closed.
				return memory.ToArray();
			}
		}

		public static DataSet Deserialize(byte[] bytes)
		{
			DataSet dataSet = new DataSet();

			using (MemoryStream memory = new MemoryStream(bytes))
			{
				using (BinaryReader reader = new BinaryReader(memory))
				{
					// Reads fields in the order Serialize writes them. A truncated or foreign
					// array makes a Read call throw EndOfStreamException.
					int tableCount = reader.ReadInt32();
					for (int indexTable = 0; indexTable < tableCount; indexTable++)
					{
						var table = dataSet.Tables.Add();

						table.TableName = reader.ReadString();

						int fieldCount = reader.ReadInt32();
						var deserializers = new FieldDeserialize[fieldCount];

						for (int indexField = 0; indexField < fieldCount; indexField++)
						{
							var fieldName = reader.ReadString();
							var fieldTypeName = reader.ReadString();
							var fieldDeserialize = FieldDeserialize_Get(fieldTypeName);

							deserializers[indexField] = fieldDeserialize;

							var column = table.Columns.Add();
							// Nulls arrive as DBNull.Value from the null-flag wrapper, so every
							// column must accept them.
							column.AllowDBNull = true;
							column.ColumnName = fieldName;
							// DataTypeGet and FieldDeserialize_Get must map the same names. For
							// example, "SqlInt32" gives an int column and an Int32 reader.
							column.DataType = DataTypeGet(fieldTypeName);
						}

						int rowCount = reader.ReadInt32();

						for (int indexRow = 0; indexRow < rowCount; indexRow++)
						{
							var row = table.NewRow();

							for (int i = 0; i < fieldCount; i++)
							{
								// Each deserializer first reads its one-byte null flag and reads
								// the value only when that flag is false.
								row[i] = deserializers[i].Invoke(reader);
							}

							table.Rows.Add(row);
						}

					}
				}
			}


			return dataSet;
		}

		private delegate object FieldDeserialize(BinaryReader reader);

		private delegate void FieldSerialize(BinaryWriter writer, object value);

		/// <summary>
		/// Maps a type name to the column's CLR type, treating the Sql* name and the plain name
		/// alike. Any other name becomes string, matching the ReadString fallback below.
		/// </summary>
		private static Type DataTypeGet(string type)
		{
			if (type == "SqlGuid" || type == "Guid") return typeof(Guid);
			if (type == "SqlString" || type == "String") return typeof(String);
			if (type == "SqlBoolean" || type == "Boolean") return typeof(Boolean);
			if (type == "SqlDateTime" || type == "DateTime") return typeof(DateTime);
			if (type == "SqlInt32" || type == "Int32") return typeof(int);
			if (type == "SqlInt16" || type == "Int16") return typeof(short);
			if (type == "SqlMoney" || type == "SqlDecimal" || type == "Decimal") return typeof(decimal);
			if (type == "SqlDouble" || type == "Double") return typeof(double);
			if (type == "SqlByte" || type == "Byte") return typeof(byte);

			return typeof(string);
		}

		/// <summary>
		/// Reads the flag written by FieldSerialize_Nullable. When it is true, returns DBNull.Value
		/// without reading a value.
		/// </summary>
		private static FieldDeserialize FieldDeserialize_Nullable(FieldDeserialize deserialize)
		{
			return (reader) =>
			{
				bool is_null = reader.ReadBoolean();
				if (is_null) return DBNull.Value;

				return deserialize(reader);
			};
		}

		private static FieldDeserialize FieldDeserialize_Get(string type)
		{
			if (type == "SqlGuid" || type == "Guid") return FieldDeserialize_Nullable(new FieldDeserialize(reader =>
			{
				// A Guid travels as the 16 bytes of ToByteArray, and the Guid(byte[]) constructor
				// reverses that byte order.
				byte[] bytes = new byte[16];
				for (int i = 0; i < bytes.Length; i++) bytes[i] = reader.ReadByte();

				return new Guid(bytes);
			}));

			if (type == "SqlString" || type == "String") return FieldDeserialize_Nullable(new FieldDeserialize(reader => reader.ReadString()));
			if (type == "SqlBoolean" || type == "Boolean") return FieldDeserialize_Nullable(new FieldDeserialize(reader => reader.ReadBoolean()));
			// DateTime travels as the Int64 from ToBinary, which also encodes its Kind, and
			// FromBinary turns it back.
			if (type == "SqlDateTime" || type == "DateTime") return FieldDeserialize_Nullable(new FieldDeserialize(reader => DateTime.FromBinary(reader.ReadInt64())));
			if (type == "SqlInt32" || type == "Int32") return FieldDeserialize_Nullable(new FieldDeserialize(reader => reader.ReadInt32()));
			if (type == "SqlInt16" || type == "Int16") return FieldDeserialize_Nullable(new FieldDeserialize(reader => reader.ReadInt16()));
			if (type == "SqlMoney" || type == "SqlDecimal" || type == "Decimal") return FieldDeserialize_Nullable(new FieldDeserialize(reader => reader.ReadDecimal()));
			if (type == "SqlDouble" || type == "Double") return FieldDeserialize_Nullable(new FieldDeserialize(reader => reader.ReadDouble()));
			if (type == "SqlByte" || type == "Byte") return FieldDeserialize_Nullable(new FieldDeserialize(reader => reader.ReadByte()));

			return FieldDeserialize_Nullable(new FieldDeserialize(reader => reader.ReadString()));
		}

		private static FieldSerialize FieldSerialize_Get(string fieldTypeName)
		{
			if (fieldTypeName == "SqlGuid" || fieldTypeName == "Guid") return FieldSerialize_Nullable(new FieldSerialize((writer, value) =>
			{
				Guid x = (Guid) value;

				var bytes = x.ToByteArray();
				for (int i = 0; i < bytes.Length; i++)
				{
					writer.Write(bytes[i]);
				}
			}));

			if (fieldTypeName == "SqlString" || fieldTypeName == "String") return FieldSerialize_Nullable(new FieldSerialize((writer, value) => writer.Write(value==null? "": value.ToString())));
			if (fieldTypeName == "SqlBoolean" || fieldTypeName == "Boolean") return FieldSerialize_Nullable(new FieldSerialize((writer, value) => writer.Write((bool) value)));
			if (fieldTypeName == "SqlDateTime" || fieldTypeName == "DateTime") return FieldSerialize_Nullable(new FieldSerialize((writer, value) => writer.Write(((DateTime) value).ToBinary())));
			if (fieldTypeName == "SqlInt32" || fieldTypeName == "Int32") return FieldSerialize_Nullable(new FieldSerialize((writer, value) => writer.Write((int) value)));
			if (fieldTypeName == "SqlInt16" || fieldTypeName == "Int16") return FieldSerialize_Nullable(new FieldSerialize((writer, value) => writer.Write((short) value)));
			if (fieldTypeName == "SqlMoney" || fieldTypeName == "SqlDecimal" || fieldTypeName == "Decimal") return FieldSerialize_Nullable(new FieldSerialize((writer, value) => writer.Write((decimal) value)));
			if (fieldTypeName == "SqlDouble" || fieldTypeName == "Double") return FieldSerialize_Nullable(new FieldSerialize((writer, value) => writer.Write((double) value)));
			if (fieldTypeName == "SqlByte" || fieldTypeName == "Byte") return FieldSerialize_Nullable(new FieldSerialize((writer, value) => writer.Write((byte) value)));

			// Fallback for other types: an Int64 cell holding 42 is written as the string "42" and
			// read back as the string "42".
			return FieldSerialize_Nullable(new FieldSerialize((writer, value) => writer.Write(value == null ? "" : value.ToString())));
		}

		private static FieldSerialize FieldSerialize_Nullable(FieldSerialize serialize)
		{
			return (writer, value) =>
			{
				// Both null and DBNull count as null. For example, a null Int32 cell costs one
				// byte (flag true), while the value 5 costs 1 + 4 = 5 bytes.
				bool is_null = value == null || value == DBNull.Value;
				writer.Write(is_null);

				if (is_null) return;
				serialize(writer, value);
			};
		}


	}
}
