/*
 * Opens an ADOMD.NET connection, fetches the DISCOVER_SESSIONS schema rowset filtered to one
 * session user name, and writes the returned DataSet to an XML file; any failure is printed
 * instead.
 */
using System;
using Microsoft.AnalysisServices.AdomdClient;
using System.Data;

namespace SchemaRowsetMetadaten
{
    class MetadatenAusgabe
    {
        static void Main(string[] args)
        {
            AdomdConnection conn = new AdomdConnection();
            try
            {
                conn.ConnectionString = "Data Source=http://localhost/xmla/msmdpump.dll;User ID=testuser;Password=testuser;Catalog= Adventure Works DW 2008 SE";
                conn.Open();

                AdomdRestrictionCollection restrictions = new AdomdRestrictionCollection();

                // The restriction name must match a column of the DISCOVER_SESSIONS rowset, so
                // only sessions whose user equals this value are returned.
                AdomdRestriction restriction = new AdomdRestriction("SESSION_USER_NAME",  @"NT-AUTORITÄT\IUSR");
                restrictions.Add(restriction);

                DataSet ds = conn.GetSchemaDataSet("DISCOVER_SESSIONS", restrictions);

                ds.WriteXml(@"C:\temp\schema.xml");
                Console.WriteLine(@"Scema nach C:\temp\schema.xml geschrieben.");
                    
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // The state check skips Close when Open threw before connecting.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }

            // Keeps the console open until Enter is pressed.
            Console.ReadLine();
        }
    }
}
