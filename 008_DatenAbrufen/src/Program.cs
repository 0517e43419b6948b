/*
 * Runs five queries against one OLAP connection in a fixed order and prints each result in a
 * different form: a flattened row reader, raw XML saved to a file, the cell set's query metadata,
 * the cell set's axes and hierarchies, and finally the cell values. Main opens the shared
 * connection, passes it to each step in turn and closes it at the end. The three cell set steps
 * send the same three-axis query, so their outputs describe one result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using Microsoft.AnalysisServices.AdomdClient;
using Tuple = Microsoft.AnalysisServices.AdomdClient.Tuple;

namespace DatenAbrufen
{
   class Program
   {
       static void Main(string[] args)
       {
           AdomdConnection conn = new AdomdConnection();

       // Any exception from any step ends the whole run, so the steps after a failing one never
       // execute; only the message is printed.
       try
       {
               conn.ConnectionString ="Data Source=http://localhost/xmla/msmdpump.dll;User ID=testuser;Password=testuser;"+
               "Catalog= Adventure Works DW 2008 SE";
           conn.Open();
               datareader(conn);
               xmla(conn);
               cellsetMetaDatenAbfrage(conn);
               cellsetMetaDatenErgebnis(conn);
               cellsetDaten(conn);
       }
       catch (Exception ex)
       {
           Console.WriteLine(ex.Message);
       }
       finally
       {
           // The state check lets the close run even when Open itself threw, without closing a
           // connection that never opened.
           if (conn.State == ConnectionState.Open) conn.Close();
       }

     // Blocks until Enter is pressed, after output or error.
     Console.ReadLine();
    }


    /// <summary>
    /// Flattens a two-axis result into rows and prints the column names from the schema table
    /// before the values.
    /// </summary>
    private static void datareader(AdomdConnection conn)
    {
        AdomdCommand cmd = conn.CreateCommand();
        cmd.CommandText =
            " SELECT {[Product].[Color].[Black],[Product].[Color].[Blue]} on 0, " +
            "        [Customer].[Gender].Children on 1 "+
            "   FROM [Adventure Works] "+
            "  WHERE [Measures].[Internet Sales Amount]";

        AdomdDataReader reader = cmd.ExecuteReader();
        DataTable schemaTable = reader.GetSchemaTable();

        foreach (DataRow row in schemaTable.Rows)
        {
            Console.WriteLine(row["ColumnName"]);
        }
        Console.WriteLine();

        // Each field is printed on its own line, so row boundaries are not visible in the output;
        // empty cells print as NULL instead of calling GetString on them.
        while (reader.Read())
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i))
                {
                    Console.WriteLine("NULL ");
                }
                else
                {
                    Console.WriteLine(reader.GetString(i));
                }
            }
        }
        // Closes the reader before xmla issues its next command on the same connection.
        reader.Close();
    }

    /// <summary>
    /// Reads the result as XML, loads all of it into memory and writes it to a fixed path,
    /// replacing any existing file. A missing directory throws, which skips the remaining steps.
    /// </summary>
    private static void xmla (AdomdConnection conn)
    {
        AdomdCommand cmd = conn.CreateCommand();
        cmd.CommandText =
            " SELECT [Product].[Color].members on 0," +
            "{[Customer].[Gender].&[F], [Customer].[Gender].&[M]} on 1 " +
            "FROM [Adventure Works] ";


        XmlReader reader = cmd.ExecuteXmlReader();

        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.Load(reader);

        xmlDoc.Save(@"c:\temp\xmlReader.xml");
        reader.Close();
    }

    /// <summary>
    /// Prints only the structure the server reports for the query, not its values: the cubes with
    /// their last data update, the axes with their hierarchies and hierarchy properties, and the
    /// cell properties.
    /// </summary>
    private static void cellsetMetaDatenAbfrage(AdomdConnection conn)
    {
        AdomdCommand cmd = conn.CreateCommand();

        // Axis 0 is a range of colours, axis 1 holds tuples that pair gender with occupation, and
        // axis 2 adds a third axis for marital status. The WHERE clause becomes the filter axis.
        cmd.CommandText =
              "SELECT {[Product].[Color].Multi:[Product].[Color].Silver} on 0,\r\n" +
              "          {([Customer].[Gender].&[F],[Customer].[Occupation].&[Clerical]), \r\n" +
              "               ([Customer].[Gender].&[M],[Customer].[Occupation].&[Professional])} on 1,\r\n" +
              "          {[Customer].[Marital Status].&[M],[Customer].[Marital Status].&[S]}on 2\r\n" +
              "   FROM [Adventure Works] Where [Measures].[Internet Sales Amount]";

            CellSet cellSet = cmd.ExecuteCellSet();

            foreach (OlapInfoCube cube in cellSet.OlapInfo.CubeInfo.Cubes)
            {
                Console.WriteLine("Abgefragte Cubes: " + cube.CubeName);
                Console.WriteLine("\tletztes Update: " + cube.LastDataUpdate);
            }

            foreach (OlapInfoAxis axis in cellSet.OlapInfo.AxesInfo.Axes)
            {
                Console.WriteLine("Abgefragte Achsen: " + axis.Name);

                foreach (OlapInfoHierarchy hierarchy in axis.Hierarchies)
                {
                    Console.WriteLine("\tenthaltene Hierachie: " +hierarchy.Name);

                    foreach (OlapInfoProperty property in hierarchy.HierarchyProperties)
                    {
                        Console.WriteLine("\t\tEigenschaft: " + property.Name);

                    }
                }
            }


            foreach (OlapInfoProperty cellproperty in cellSet.OlapInfo.CellInfo.CellProperties)
            {
                Console.WriteLine("enthaltene Zelleigenschaften: " + cellproperty.Name);
            }
    }

    /// <summary>
    /// Prints the filter axis, then every tuple, hierarchy, level and level member of each query
    /// axis.
    /// </summary>
    private static void cellsetMetaDatenErgebnis(AdomdConnection conn)
    {
        AdomdCommand cmd = conn.CreateCommand();

        cmd.CommandText =
              "SELECT {[Product].[Color].Multi:[Product].[Color].Silver} on 0,\r\n" +
              "                  {([Customer].[Gender].&[F],[Customer].[Occupation].&[Clerical]), \r\n" +
              "                       ([Customer].[Gender].&[M],[Customer].[Occupation].&[Professional])} on 1,\r\n" +
              "                  {[Customer].[Marital Status].&[M],[Customer].[Marital Status].&[S]}on 2\r\n" +
              "           FROM [Adventure Works] Where [Measures].[Internet Sales Amount]";

        CellSet cellSet = cmd.ExecuteCellSet();

        Console.WriteLine("Filter Achse: " + cellSet.FilterAxis.Name);

        // Collects the default member of every hierarchy on the filter axis so that the tuple loop
        // below can skip them. Only members that differ from their hierarchy's default get
        // printed, such as the measure named in WHERE.
        List<string> TupelFilter=new List<string>();

        foreach (Hierarchy hierarchy in cellSet.FilterAxis.Set.Hierarchies)
        {
            TupelFilter.Add(hierarchy.DefaultMember);
        }

        foreach (Tuple Tupel in cellSet.FilterAxis.Set.Tuples)
        {
            Console.WriteLine("\tTupel: " + Tupel.TupleOrdinal );

            foreach (Member member in Tupel.Members)
            {
                // Compares the member's UniqueName against the stored default-member strings, so a
                // match depends on both using the same name form.
                if(!TupelFilter.Contains(member.UniqueName))
                Console.WriteLine("\t\tElement: " + member.Caption);           
            }
        }


        foreach (Axis axis in cellSet.Axes)
        {
            Console.WriteLine("Achse: " + axis.Name);
           
            Console.WriteLine("\tAbgefragte Tuple");

            foreach (Tuple Tupel in axis.Set.Tuples)
            {
                Console.WriteLine("\tTupel: " + Tupel.TupleOrdinal);

                foreach (Member member in Tupel.Members)
                {
                    Console.WriteLine("\t\tElement: " + member.Caption);
                }
            }       

         
            Console.WriteLine("\n\n\tHierarchien, die in der Ergebnismenge vorkommen:"  );
            foreach (Hierarchy hierarchy in axis.Set.Hierarchies)
            {
            
                    Console.WriteLine("\t" + hierarchy.Name);

                    foreach (Microsoft.AnalysisServices.AdomdClient.Level level in hierarchy.Levels)
                    {
                        Console.WriteLine("\t\tenthaltene Ebenen: " + level.Caption);

                        // GetMembers returns every member of the level, not only the ones that
                        // appear in the result, so this list can be much longer than the tuples
                        // printed above.
                        foreach (Member member in level.GetMembers())
                        {

                            Console.WriteLine("\t\t\tElement: " + member.Caption);
                        }
                    }         
            }
        }
    }

    /// <summary>
    /// Walks the cells in three nested loops, with pages from axis 2, rows from axis 1 and columns
    /// from axis 0. This only works because the query defines exactly these three axes; with fewer,
    /// Axes[2] throws.
    /// </summary>
    private static void cellsetDaten(AdomdConnection conn)
    {
        AdomdCommand cmd = conn.CreateCommand();

        cmd.CommandText =
              "SELECT {[Product].[Color].Multi:[Product].[Color].Silver} on 0,\r\n" +
              "                          {([Customer].[Gender].&[F],[Customer].[Occupation].&[Clerical]), \r\n" +
              "                             ([Customer].[Gender].&[M],[Customer].[Occupation].&[Professional])} on 1,\r\n" +
              "                          {[Customer].[Marital Status].&[M],[Customer].[Marital Status].&[S]}on 2\r\n" +
              "                 FROM [Adventure Works] Where [Measures].[Internet Sales Amount]";

        CellSet cellSet = cmd.ExecuteCellSet();

        for (int page = 0; page < cellSet.Axes[2].Set.Tuples.Count; page++)
        {
            Console.WriteLine("Seite: " + page);

            for (int row = 0; row < cellSet.Axes[1].Set.Tuples.Count; row++)
            {
                Console.WriteLine("\tZeile: " + row);

                for (int col = 0; col < cellSet.Axes[0].Set.Tuples.Count; col++)
                {
                    // The Cells indexer takes the ordinals in axis order (column, row, page). For
                    // example, with 3 colours, 2 row tuples and 2 pages, it prints 12 values, from
                    // [0,0,0] to [2,1,1]. An empty cell's Value concatenates as an empty string.
                    Console.WriteLine("\t\tSpalte: " + col + " Wert: " + cellSet.Cells[col, row, page].Value);
                }
            }
        }
    }
   }
}
