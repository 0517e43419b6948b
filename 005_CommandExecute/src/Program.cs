/*
 * Defines a session-scoped calculated measure with MDX over an ADOMD.NET HTTP connection to
 * Analysis Services, then sends an XMLA Backup command on the same command object. It then closes
 * the connection without ending the server session and reopens it with the saved session ID, so
 * the measure can still be queried. The query's column names come from the schema table, followed
 * by each cell value or "NULL ". Any exception prints only its message, and the program waits for
 * Enter before exiting.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.AnalysisServices.AdomdClient;
using System.Data;

namespace CommandExecute
{
    class Program
    {
        static void Main(string[] args)
        {
            AdomdConnection conn = new AdomdConnection();
            try
            {
                conn.ConnectionString = "Data Source=http://localhost/xmla/msmdpump.dll;User ID=testuser;Password=testuser;Catalog= Adventure Works DW 2008 SE";  
                conn.Open();

                // Saved now because the measure created below exists only inside this server
                // session.
                string myID = conn.SessionID;
                
                AdomdCommand MyCommand = conn.CreateCommand();
                MyCommand.CommandText = "Create Member [Adventure Works].[Measures].[hundert] as 100";
                MyCommand.ExecuteNonQuery();
                
                MyCommand.CommandText = "<Backup xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"> <Object>" 
                   +"    <DatabaseID>Adventure Works DW 2008 SE</DatabaseID> </Object> " 
	               +"<File>c:\\temp\\Adventure_BACKUP.abf</File> <AllowOverwrite>true</AllowOverwrite></Backup>";
                MyCommand.ExecuteNonQuery();
                // Passing false keeps the server session alive; closing with the default would
                // discard the calculated measure.
                conn.Close(false);

                // The SessionID parameter reattaches the reopened connection to the earlier
                // session.
                conn.ConnectionString = "Data Source=http://localhost/xmla/msmdpump.dll;User ID=testuser;Password=testuser;Catalog= Adventure Works DW 2008 SE ;SessionID="+myID;
                conn.Open();

               MyCommand.CommandText = "Select [Measures].[hundert] on 0 from [Adventure Works]";
                
               AdomdDataReader reader = MyCommand.ExecuteReader();
                //Get Schema information
                DataTable SchemaTable = reader.GetSchemaTable();
                foreach (DataRow row in SchemaTable.Rows)
                {
                    Console.WriteLine(row["ColumnName"]);
                }
                while (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (!reader.IsDBNull(i))
                        {
                            Console.WriteLine(reader.GetString(i));
                        }
                        else
                        {

                            Console.WriteLine("NULL " );
                        }

                    }
                }
                reader.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            } 
            finally
            {
                // Guarded because an exception may occur before Open succeeds or after
                // Close(false).
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }

            Console.ReadLine();
        }
    }
}
