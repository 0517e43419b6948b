/*
 * Connects to an Analysis Services server over HTTP through ADOMD.NET, then prints each cube not
 * starting with "$", its measures and their properties, indented by tab depth. Any exception is
 * printed as its message only, and the connection is closed in finally only if it is open.
 */
using System;

namespace MetadatenAbrufen
{
    class MetadatenAusgabe
    {
        static void Main(string[] args)
        {
            Microsoft.AnalysisServices.AdomdClient.AdomdConnection conn = new Microsoft.AnalysisServices.AdomdClient.AdomdConnection();

            try
            {
                conn.ConnectionString = "Data Source=http://localhost/xmla/msmdpump.dll;User ID=testuser;Password=testuser;Catalog= Adventure Works DW 2008 SE";
                // Cubes can only be read after Open succeeds; if Open throws, control goes
                // straight to catch and nothing is printed.
                conn.Open();

                foreach (Microsoft.AnalysisServices.AdomdClient.CubeDef cube in conn.Cubes)
                {
                    //Prüfen ob es ein Cube ist (didcube und kpicube werden z.b. übersprungen)
                    if (cube.Name.StartsWith("$") == false)
                    {
                        // Cubenamen ausgeben
                        Console.WriteLine(cube.Name);
                        // alle Measures durchgehen
                        foreach (Microsoft.AnalysisServices.AdomdClient.Measure m in cube.Measures)
                        {
                            Console.WriteLine("\t" + m.Name);
                            // Properties durchgehen
                            foreach (Microsoft.AnalysisServices.AdomdClient.Property p in m.Properties)
                            {
                                // A null property value is concatenated as empty text, so the line
                                // still prints.
                                Console.WriteLine("\t\t" + p.Name + "  :" + p.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // If Open failed, the state is not Open and Close is skipped.
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            Console.ReadLine();     // verhindert das Schließen der Console vor betätigen der Enter Taste
        }
    }
}
