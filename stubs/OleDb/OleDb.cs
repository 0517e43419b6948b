// Replacement for System.Data.OleDb (Windows only) and the SQL Server database behind it, not the real
// provider: the database named by the connection string's Initial Catalog is stood in by the schema
// AdventureWorksDW2008.xsd, and FillSchema reads a table's columns and keys from it.
using System;
using System.Data;
using System.Data.Common;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        readonly string catalog;
        internal DataSet Database;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            catalog = builder.TryGetValue("Initial Catalog", out object name) ? (string)name : null;
        }

        public void Open()
        {
            using IO.Stream schema = typeof(OleDbConnection).Assembly.GetManifestResourceStream(catalog + ".xsd")
                ?? throw new InvalidOperationException("Cannot open database \"" + catalog + "\" requested by the login.");
            Database = new DataSet();
            Database.ReadXmlSchema(schema);
        }

        public void Close() { Database = null; }
    }

    public class OleDbCommand
    {
        public string CommandText;
        public OleDbConnection Connection;
        public CommandType CommandType = CommandType.Text;

        public OleDbCommand(string commandText, OleDbConnection connection) { CommandText = commandText; Connection = connection; }
    }

    public class OleDbDataAdapter
    {
        readonly OleDbCommand command;
        public OleDbDataAdapter(OleDbCommand command) { this.command = command; }

        // Adds the table named by the TableDirect command to the DataSet as srcTable, with its columns and key.
        public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType, string srcTable)
        {
            DataTable table = command.Connection.Database?.Tables[command.CommandText]?.Clone()
                ?? throw new InvalidOperationException("Invalid object name '" + command.CommandText + "'.");
            table.TableName = srcTable;
            dataSet.Tables.Add(table);
            return new[] { table };
        }
    }

    public enum OleDbType { Integer = 3, WChar = 130 }
}
