/*
 * Runs each sample program's Main against one shared in-process XMLA server, then checks what it
 * printed and what it left in the server catalog or on disk. Stand starts that server in a fresh
 * temporary working directory, and Run swaps the process-wide Console streams around each call.
 * Tests run one at a time because they share the server, the working directory and those streams.
 * Some tests rely on state that programs leave behind, such as NewDB, traces or files under
 * C:/Backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AnalysisServices;
using AdomdConnection = Microsoft.AnalysisServices.AdomdClient.AdomdConnection;
using Ssas;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // One stand-in for all tests, started in a folder of their own, where the programs' relative paths land.
    static class Stand
    {
        /// <summary>
        /// Start runs once, during Stand's static initialization, at the latest when a field of
        /// Stand is first read, so all tests share one server and one working directory.
        /// </summary>
        public static readonly XmlaServer Server = Start();

        static XmlaServer Start()
        {
            // The data path is resolved against the application folder before the next line
            // changes the current directory, because a relative path would otherwise point into
            // the new temp folder.
            string data = Path.Combine(AppContext.BaseDirectory, "AdventureWorks.csv");
            // Each test process gets a new temporary subdirectory, so relative files written by
            // programs do not mix with earlier runs.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("backend").FullName);
            return XmlaServer.Start(data);
        }

        /// <summary>
        /// FindByName returns null when no database has that name, and the Null and NotNull checks
        /// below rely on that.
        /// </summary>
        public static Database Db(string name) => Server.Catalog.Databases.FindByName(name);

        // Runs a program's own Main with ENTER at every prompt; returns what it printed, one entry a line.
        public static string[] Run(string program, params string[] args)
        {
            // Reading Server forces static initialization, so the server is running and the
            // working directory is set before the program starts.
            _ = Server;
            TextWriter output = Console.Out;
            TextReader input = Console.In;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            // Ten newlines answer up to ten ReadLine prompts with empty input; after that,
            // ReadLine on the StringReader returns null.
            Console.SetIn(new StringReader(new string('\n', 10)));
            // The args array is wrapped in object[] so that Invoke passes it as Main's single
            // string[] parameter; an exception thrown in Main reaches the test wrapped in
            // TargetInvocationException, after the finally has restored the console.
            try { Assembly.Load(program).EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(output); Console.SetIn(input); }
            // Output ends with a newline, so the split leaves a final empty entry, which is why
            // some expected arrays end with "".
            return printed.ToString().Split(Environment.NewLine);
        }
    }

    public class JobTests
    {
        const string AW = XmlaServer.DatabaseName;

        [Fact]
        public void AMOdb_lists_the_databases_and_recreates_NewDB_processed()
        {
            // The first run makes sure NewDB already exists, so the second, checked run covers the
            // case where the program meets an existing database.
            Stand.Run("001_AMOdb");
            string[] printed = Stand.Run("001_AMOdb");
            Assert.Contains(AW, printed);
            Assert.Contains("NewDB", printed);
            // Assert.Single with a predicate returns the one match, so this fails on zero or
            // duplicate NewDB entries as well as on an unprocessed one.
            Assert.True(Assert.Single(Stand.Server.Catalog.Databases, d => d.Name == "NewDB").Processed);
        }

        [Fact]
        public void AMORoles_replaces_role_Leser_with_its_permissions_and_member()
        {
            // Running twice and then requiring a single Leser role shows that a rerun does not add
            // a duplicate role.
            Stand.Run("002_AMORoles");
            Stand.Run("002_AMORoles");
            Database aw = Stand.Db(AW);
            Role role = Assert.Single(aw.Roles, r => r.Name == "Leser");
            Assert.Equal("testuser", Assert.Single(role.Members).Name);
            // Permissions are looked up by the role's ID, not its name.
            Assert.Equal(ReadAccess.Allowed, aw.DatabasePermissions[role.ID].Read);
            Assert.Equal("{[Date].[Calendar Year].&[2004]}",
                aw.Dimensions.FindByName("Date").DimensionPermissions[role.ID].AttributePermissions["Calendar Year"].AllowedSet);
            Assert.Equal(ReadAccess.Allowed, aw.Cubes.FindByName("Adventure Works").CubePermissions[role.ID].Read);
        }

        [Fact]
        public void AMOTrace_logs_the_processing_and_raises_the_session_query()
        {
            string[] printed = Stand.Run("003_AMOTrace");
            // The first three lines must appear in exactly this order.
            Assert.Equal(new[] { "Tracen gestartet", "Adventure Works DW erstellt", "Tracen beendet" }, printed.Take(3));
            // Exactly one line may carry the session prefix, and the expected text keeps the two
            // spaces after the colon.
            Assert.Equal(new[] { "Sessiontrace:  SELECT [Product].[Color].members on 0 FROM [Adventure Works]" }, printed.Where(l => l.StartsWith("Sessiontrace:")));
            Assert.Contains(printed, l => l.Contains("<CubeName>Adventure Works</CubeName>"));
            // The trace log is read from an absolute path, outside the temporary working
            // directory.
            string[] log = File.ReadAllLines("C:/Trace/myTrace.trc");
            Assert.Contains(log, l => l.Contains("TextData=Started processing the 'Adventure Works DW 2008 SE' database."));
            // Every log line must consist of exactly these five tab-separated name=value fields,
            // in this order.
            Assert.All(log, l => Assert.Equal(new[] { "ProgressReportBegin", "TextData", "NTCanonicalUserName", "StartTime", "EventSubclass" },
                l.Split('\t').Select(c => c.Split('=')[0])));
            // The program must remove its trace again, and the XMLA test below relies on starting
            // with no trace of that name.
            Assert.Null(Stand.Server.Catalog.Traces.FindByName("myTrace"));
        }

        [Fact]
        public void BackupRestore_backs_up_todays_databases_and_restores_backNewDB()
        {
            // The server must be running before AMO connects to local.
            _ = Stand.Server;
            Directory.CreateDirectory("C:/Backup");
            Server amo = new Server();
            amo.Connect("local");
            (amo.Databases.FindByName("NewDB") ?? amo.Databases.Add("NewDB")).Update();
            string[] printed = Stand.Run("004_BackupRestore");
            Assert.Contains("Gesichert: " + AW, printed);
            Assert.Contains("Gesichert: NewDB", printed);
            Assert.NotEmpty(Directory.GetFiles("C:/Backup", "NewDB1*.abf"));
            Assert.NotNull(Stand.Db("backNewDB"));
        }

        [Fact]
        public void CommandExecute_queries_the_session_member_after_rejoining()
        {
            Assert.Equal(new[] { "[Measures].[hundert]", "100" }, Stand.Run("005_CommandExecute").Take(2));
            Assert.True(File.Exists(@"c:\temp\Adventure_BACKUP.abf"));
        }

        [Fact]
        public void CsErweiterungen_functions_and_plugin_as_the_host_example_calls_them()
        {
            // The expected fourth line uses GetHashCode computed in the test process; string hash
            // codes can differ between processes, so this matches only because Run executes the
            // program in this same process.
            Assert.Equal(new[] { "hello world C#", "MengenFilter(Value > 100): Bikes, Components, Accessories",
                "geschwister(Clothing): Bikes, Components, Clothing, Accessories",
                "Create Member [Adventure Works].Measures.[testuser] as " + "testuser".GetHashCode() }, Stand.Run("example", "Value > 100", "testuser").Take(4));
        }

        [Fact]
        public void AMOTutorial_builds_and_processes_NewDB()
        {
            Assert.Contains("Fertig", Stand.Run("007_AMOTutorial"));
            Database db = Stand.Db("NewDB");
            Assert.Equal("NewDS", Assert.Single(db.DataSources).Name);
            System.Data.DataSet schema = db.DataSourceViews["NewDSV"].Schema;
            // A computed column's expression is stored as an extended property of the DataSet
            // column.
            Assert.Equal("LastName + ',' + FirstName", schema.Tables["DimCustomer"].Columns["FullName"].ExtendedProperties["ComputedColumnExpression"]);
            // The view must hold exactly one relation, and its child table must be the sales fact
            // table.
            Assert.Equal("FactInternetSales", Assert.Single(schema.Relations.Cast<System.Data.DataRelation>()).ChildTable.TableName);
            Assert.NotNull(db.Dimensions["Customer"].Attributes["Name"]);
            MeasureGroup group = db.Cubes["Simple"].MeasureGroups["InternetSalesGroup"];
            Assert.NotNull(group.Measures["OrderQuantity"]);
            Assert.True(group.Partitions["P1"].Processed);
            MiningStructure structure = db.MiningStructures["CustomerDescionTree_Structure"];
            MiningModel model = structure.MiningModels["CustomerDescionTree_Modell"];
            Assert.Equal(4, structure.Columns.Count);
            Assert.Equal(4, model.Columns.Count);
            // Exactly one algorithm parameter may be set on the model, and its value must be 0.3.
            Assert.Equal(0.3, Assert.Single(model.AlgorithmParameters).Value);
            Assert.True(db.Processed && model.Processed);
        }

        [Fact]
        public void DatenAbrufen_reads_rows_xml_metadata_and_cells()
        {
            // A List is used so that IndexOf can find the section headings below.
            List<string> printed = Stand.Run("008_DatenAbrufen").ToList();
            Assert.Equal(new[] { "[Customer].[Gender].[Gender].[MEMBER_CAPTION]", "[Product].[Color].&[Black]", "[Product].[Color].&[Blue]", "",
                "Female", "540", "275", "Male", "420", "310" }, printed.Take(10));
            Assert.True(File.Exists(@"c:\temp\xmlReader.xml"));
            // If the heading is missing, IndexOf gives -1 and Skip(0) compares the first lines
            // instead, so the assertion still fails.
            int filter = printed.IndexOf("Filter Achse: SlicerAxis");
            Assert.Equal(new[] { "\tTupel: 0", "\t\tElement: Internet Sales Amount", "Achse: Axis0" }, printed.Skip(filter + 1).Take(3));
            // Each page prints one heading plus two rows of one row line and three cell lines, so
            // 9 lines per page and 18 for both pages; an empty cell prints nothing after "Wert: ".
            Assert.Equal(new[] { "Seite: 0", "\tZeile: 0", "\t\tSpalte: 0 Wert: ", "\t\tSpalte: 1 Wert: 1250", "\t\tSpalte: 2 Wert: 88",
                "\tZeile: 1", "\t\tSpalte: 0 Wert: ", "\t\tSpalte: 1 Wert: 1800", "\t\tSpalte: 2 Wert: ", "Seite: 1", "\tZeile: 0",
                "\t\tSpalte: 0 Wert: 35", "\t\tSpalte: 1 Wert: ", "\t\tSpalte: 2 Wert: ", "\tZeile: 1", "\t\tSpalte: 0 Wert: ",
                "\t\tSpalte: 1 Wert: 640", "\t\tSpalte: 2 Wert: 390" }, printed.Skip(printed.IndexOf("Seite: 0")).Take(18));
        }

        [Fact]
        public void DirekterZugriff_lists_level_properties_and_the_female_Marias()
        {
            // The whole output is compared, including the empty entry left by the trailing
            // newline.
            Assert.Equal(new[] { "[Customer].[Customer].[Customer].[Gender]", "[Customer].[Customer].[Customer].[Marital Status]",
                "[Customer].[Customer].[Customer].[Occupation]", "Maria Lopez", "Maria Sanchez", "Maria Gonzalez", "" }, Stand.Run("009_DirekterZugriff"));
        }

        [Fact]
        public void SchemaRowsetMetadaten_writes_the_sessions_of_the_user()
        {
            using AdomdConnection iusr = new AdomdConnection(@"Data Source=http://localhost/xmla/msmdpump.dll;User ID=NT-AUTORITÄT\IUSR;Password=x");
            // A session for a second user is opened before the program runs, so the schema file
            // has a session to list and one known ID to check.
            iusr.Open();
            Stand.Run("010_SchemaRowsetMetadaten");
            string schema = File.ReadAllText(@"C:\temp\schema.xml");
            Assert.Contains("<SESSION_ID>" + iusr.SessionID + "</SESSION_ID>", schema);
            Assert.DoesNotContain("testuser", schema);
        }

        [Fact]
        public void AMOserver_prints_edition_name_and_version()
        {
            // The expected values are read from the same catalog that the program queries.
            Server catalog = Stand.Server.Catalog;
            Assert.Equal(new[] { "Server Edition: " + catalog.Edition, "Server Name: " + catalog.Name, "Server Version: " + catalog.Version },
                Stand.Run("011_AMOserver").Take(3));
        }

        [Fact]
        public void MetadatenAbrufen_lists_the_cube_and_its_measures_without_dimension_cubes()
        {
            string[] printed = Stand.Run("012_MetadatenAbrufen");
            // Dropping empty lines and lines that start with two tabs leaves only the cube and
            // measure lines, which must appear in this order.
            Assert.Equal(new[] { "Adventure Works", "\tReseller Sales Amount", "\tInternet Sales Amount" }, printed.Where(l => !l.StartsWith("\t\t") && l != ""));
            Assert.Contains("\t\tMEASURE_UNIQUE_NAME  :[Measures].[Internet Sales Amount]", printed);
        }

        [Fact]
        public void XMLA_prints_the_script_instead_of_running_it()
        {
            // Adding a trace first gives the generated script an existing trace to delete.
            Stand.Server.Catalog.Traces.Add("myTrace");
            string script = string.Join("\n", Stand.Run("013_XMLA"));
            Assert.Matches("(?s)<Batch Transaction=\"true\".*<Parallel>.*<Delete.*<TraceID>myTrace</TraceID>.*<Create.*<ID>myTrace</ID>.*<EventID>QueryBegin</EventID>.*<TraceColumn>TextData</TraceColumn>", script);
            // Exactly one trace still exists afterwards, which shows the script was only printed
            // and not executed.
            Assert.Single(Stand.Server.Catalog.Traces);
            // Clearing the traces keeps later tests from seeing this trace.
            Stand.Server.Catalog.Traces.Clear();
        }
    }
}
