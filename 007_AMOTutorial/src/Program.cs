using System;
using Microsoft.AnalysisServices;
using System.Data;
using c = System.Console;
namespace AMO_Tutorial
{
    class AMO_Tutorial
    {
        static void Main(string[] args)
        {   //DataSource_View erstellen
            //Verbindung aufbauen
            Server srv = new Server();
            srv.Connect("local");
            Database dbs;
            DataSource ds;
            DataSourceView dsv;
            MiningStructure ms;
            if (srv.Connected)
            {   //Falls Datenbank bereits exestiert, löschen und Neu erstellen
                dbs = srv.Databases.FindByName("NewDB");
                if (dbs != null)
                {
                    // IgnoreFailures lets a half-built database from an earlier run be dropped, so
                    // the build below always starts empty.
                    dbs.Drop(DropOptions.IgnoreFailures);//Löschen Option:Fehler ignorieren
                }//Neue Datenbank erstellen
                dbs = srv.Databases.Add("NewDB");
                // The database has to exist on the server before child objects such as the data
                // source are updated under it.
                dbs.Update(); //Datenübertragung zum Server
                c.WriteLine("New DB wurde erstellt, zum Erstellen der DataSource bestätigen Sie mit ENTER");
                c.ReadLine();
                //Verwendete Datenquelen muessen bei der Datenbank registiert werden
                ds = erstellenDatasource(dbs);
                c.WriteLine("Die DataSource wurde erstellt, zum Erstellen der DataSourceView bestätigen Sie mit ENTER");
                c.ReadLine();
                dsv = erstellenDatasourceView(dbs, ds);
                c.WriteLine("Die DataSourceView wurde erstellt, zum Erstellen der Dimension bestätigen Sie mit ENTER");
                c.ReadLine();
                erstellenDimension(dbs, dsv);
                c.WriteLine("Die Dimension wurde erstellt, zum Erstellen des Cubes bestätigen Sie mit ENTER");
                c.ReadLine();
                erstellenCube(dbs, dsv);
                c.WriteLine("Der Cube wurde erstellt, zum Erstellen der MiningStructure bestätigen Sie mit ENTER");
                c.ReadLine();
                ms = erstellenMiningStructure(dbs, dsv);
                c.WriteLine("Die Mining Structure wurde erstellt, zum Erstellen des MiningModel bestätigen Sie mit ENTER");
                c.ReadLine();
                erstellenMiningModel(ms);
                // Processing the database builds the cube and trains the mining model; before this
                // point they exist only as metadata.
                dbs.Process();
                c.WriteLine("Fertig");
                c.ReadLine();//Trennen des Servers
            }
            // Runs when the connection failed as well, so the block above is skipped entirely and
            // nothing is created.
            srv.Disconnect();
        }
        //Datasource erzeugen und auf die Datenbank zugreifen, nach dem Form:
        //Data Source=ServerName;Initial Catalog=DatenbankName;Integrated Security=SSPI;Persist Security InfosTrue
        private static DataSource erstellenDatasource(Database dbs)
        {   //Neue Datasource erstellen
            DataSource ds = dbs.DataSources.Add("NewDS");
            // The view method opens this same string with OleDbConnection, so it must stay a valid
            // OLE DB string with a Provider entry, not only one the server accepts.
            ds.ConnectionString =@"Provider=SQLNCLI10.1;Data Source=dbserver.example;Integrated Security=SSPI;"+
            "Initial Catalog=AdventureWorksDW2008";
            ds.Update();//Datenübertragung zum Server
            return ds;
        }
        //Informationen über das relevante Schema in die DatasourceView holen
        private static DataSourceView erstellenDatasourceView(Database dbs, DataSource ds)
        {//Eine DataSourceview erstellen und mit der Datasource verlinken
            DataSourceView dsv = dbs.DataSourceViews.Add("NewDSV");
            dsv.DataSourceID = ds.ID;
            // erstellen eines DataSets für die Metadaten
            dsv.Schema = new DataSet();
            // Verbindung zu der Datenbank via OleDB
            System.Data.OleDb.OleDbConnection con = new System.Data.OleDb.OleDbConnection(ds.ConnectionString);
            con.Open();
            System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand("DimCustomer", con);
            // TableDirect makes the command text a table name, so FillSchema reads the table's
            // columns without writing a SELECT.
            cmd.CommandType = CommandType.TableDirect;
            System.Data.OleDb.OleDbDataAdapter da = new System.Data.OleDb.OleDbDataAdapter(cmd);
            //Hole Information über den DimCustomer 
            DataTable[] dt = da.FillSchema(dsv.Schema, SchemaType.Mapped, "DimCustomer"); // hole das schema der tabelle DimCustomer
            //Da FullNmae nicht einmal es aber in der Datenteablle DimCustomer durch Zusammenfügen von FirstName und LastName.
            //Diese Spalte FullName wird in der Datasourceview hinzugefügt.
            DataColumn dc = dt[0].Columns.Add("FullName", typeof(string));
            // FullName does not exist in DimCustomer; the server evaluates this expression when it
            // reads the view, e.g. LastName "Smith" and FirstName "Ann" give "Smith,Ann". The
            // dimension's NameColumn depends on this column.
            dc.ExtendedProperties.Add("ComputedColumnExpression", "LastName + ',' + FirstName");
            DataColumn dcsource = dt[0].Columns["CustomerKey"];

            //Hole ebenfalls Information break der Tabelle FactInternetSales
            //Erstelle einen Command mit der Tabelle 
            cmd = new System.Data.OleDb.OleDbCommand("FactInternetSales", con);
            cmd.CommandType = CommandType.TableDirect;
            //Erstelle ein DataAdapter mit dem Command 
            da = new System.Data.OleDb.OleDbDataAdapter(cmd);
            //Hole das Schema mit dem Dataadapter
            dt = da.FillSchema(dsv.Schema, SchemaType.Mapped, "FactInternetSales");
            // The relation is built parent DimCustomer.CustomerKey to child
            // FactInternetSales.CustomerKey; both tables must sit in the same Schema DataSet, or
            // Relations.Add throws.
            DataColumn dchild = dt[0].Columns["CustomerKey"];
            //Erzeuge eine Beziehung(Relationship) zwischen DimCustomer.CustomerKey und FactInternetSales.CustomerKey
            dsv.Schema.Relations.Add(dcsource, dchild);
            con.Close();
            dsv.Update();//Datenübertragung zum Server
            //Database_Update aufrufen, dann erkennt der Server die Datasource-Objeckt als Kind des Database-Objekt, 
            //somit werden die Objektaebenen richtig gebaut.
            return dsv;
        }
        private static void erstellenDimension(Database dbs, DataSourceView dsv)
        {
            Dimension dim = dbs.Dimensions.Add("Customer");         //Dimesion Objekt erstellen
            dim.Type = DimensionType.Regular;                       //regular - Dimesion ist ein reguläre Dimension
            dim.Source = new DataSourceViewBinding(dsv.ID);         //Dimesion mit der DataSourceView verlinken
            dim.StorageMode = DimensionStorageMode.Molap;           //MOLAP - verwendet MOLAP (multidimensionaler Atomic Data)

            DimensionAttribute attrib = dim.Attributes.Add("Name"); //Dimensionattribut(column) erstellen
            attrib.Usage = AttributeUsage.Key;                       //Primary Key
            attrib.KeyColumns.Add(new DataItem("DimCustomer", "CustomerKey")); //Attribut Schlüssel (Key Column)
            attrib.NameColumn = new DataItem("DimCustomer", "FullName");       //Attrinutname (Name Column)

            // The dimension must be stored on the server before Process, and before the cube
            // refers to it by name.
            dim.Update();   //Datenübertragung zum Server (lokale Objekte als Metadaten)
            dim.Process();  //Process Data in die Metadaten, die Object werden aufgebaut
        }
        private static void erstellenCube(Database dbs, DataSourceView dsv)
        {
            Cube cub = dbs.Cubes.Add("Simple");  //Cube Objekt erstellen
            // This binds by the literal "NewDSV" rather than dsv.ID; that only matches because
            // Add(name) in the view method is given no separate ID, so renaming the view there
            // means changing this string too.
            cub.Source = new DataSourceViewBinding("NewDSV");  //den Cube mit der DataSourceView verlinken
            cub.StorageMode = StorageMode.Molap;    //Molap - verwendet MOLAP (multidimensionaler Atomic Data)

            CubeDimension cubedim = cub.Dimensions.Add("Customer");  //Cubedimension hinzufügen (neue Dimension)
            MeasureGroup mg = cub.MeasureGroups.Add("InternetSalesGroup");
            mg.StorageMode = StorageMode.Molap;  //Am besten wird es auch dieselbe Storagemode wie cube eingestellt

            //Spalten als Fact aufnehmen
            Measure m = mg.Measures.Add("OrderQuantity");
            m.AggregateFunction = AggregationFunction.Sum;  //Sum-Funktion berechnen
            m.Source = new DataItem("FactInternetSales", "OrderQuantity", System.Data.OleDb.OleDbType.Integer);

            //MeasureGroupDimension hinzufügen
            RegularMeasureGroupDimension measgrpdim = mg.Dimensions.Add(cubedim.ID);
            //MeasureGroupAttribute als Beziehungen(Relationship) zwischen Fact und Dimension Object erstellen
            MeasureGroupAttribute measgrpattrib = measgrpdim.Attributes.Add(cubedim.Dimension.Attributes.FindByName("Name").ID);
            // Granularity ties each fact row to the dimension key through
            // FactInternetSales.CustomerKey, the fact side of the relation set up in the view.
            measgrpattrib.Type = MeasureGroupAttributeType.Granularity;  //Treue bzw.Details-Relation
            measgrpattrib.KeyColumns.Add(new DataItem("FactInternetSales", "CustomerKey"));

            //Partition erstellen
            Partition part = mg.Partitions.Add("P1");
            part.StorageMode = StorageMode.Molap;
            //Datenquelle(Source) kopieren
            //Holen Die Query aus der Datenbank
            part.Source = new QueryBinding(cub.Parent.DataSources[0].ID, "Select * FROM dbo.FactInternetSales");
            // ExpandFull sends the measure group, its dimension link and the partition along with
            // the cube; a plain Update would leave those child objects off the server.
            cub.Update(UpdateOptions.ExpandFull); //Datenübertragung zum Server (alle Unterobjekte übertragenden)
        }

        //Erstellen die gleiche Struktur demn CustomerDescionTree_Modell
        public static MiningStructure
        erstellenMiningStructure(Database dbs, DataSourceView dsv)
        {
            //create Mining Structure
            MiningStructure ms = dbs.MiningStructures.Add("CustomerDescionTree_Structure");
            ms.Source = new DataSourceViewBinding(dsv.ID);
            // Every structure column below reads from DimCustomer, the case table; a column from
            // another table would need a relation to it.
            ms.CaseTableName = "DimCustomer";

            //Mining Structure Schlüssel (Key Column)
            ScalarMiningStructureColumn cid =new ScalarMiningStructureColumn("CustomerKey");
            cid.IsKey = true;                     //Schlüssel (Key)
            cid.Content = "Key";
            // Exactly one key column identifies a case; the model's "Key" usage column further
            // down points at this one.
            cid.KeyColumns.Add("DimCustomer", "CustomerKey", System.Data.OleDb.OleDbType.Integer);
            ms.Columns.Add(cid);

            //Mining Structure Input Column
            ScalarMiningStructureColumn msc = new ScalarMiningStructureColumn("YearlyIncome");
            msc.IsKey = false;
            msc.Content = "Discrete";
            msc.KeyColumns.Add("DimCustomer", "YearlyIncome", System.Data.OleDb.OleDbType.WChar);
            ms.Columns.Add(msc);

            //Mining Structure PredictOnly Column
            msc = new ScalarMiningStructureColumn("MaritalStatus");
            msc.IsKey = false;
            msc.Content = "Discrete";
            msc.KeyColumns.Add("DimCustomer", "MaritalStatus", System.Data.OleDb.OleDbType.WChar);
            ms.Columns.Add(msc);

            //Mining Structure Input Column
            msc = new ScalarMiningStructureColumn("Children");
            msc.IsKey = false;
            msc.Content = "Continuous";
            // The structure column is called "Children" but binds TotalChildren; the model refers
            // to it by "Children".
            msc.KeyColumns.Add("DimCustomer", "TotalChildren", System.Data.OleDb.OleDbType.Integer);
            ms.Columns.Add(msc);
            ms.Update();
            return ms;
        }
        //Neue Mining Model erstellen
        public static void erstellenMiningModel(MiningStructure ms)
        {
            MiningModelColumn mmc;
            MiningModel mm = ms.MiningModels.Add("CustomerDescionTree_Modell");
            //Mining algorithm: Tree
            mm.Algorithm = "Microsoft_Decision_Trees";
            // A higher penalty makes the tree split less often; this value has to fall between 0
            // and 1.
            mm.AlgorithmParameters.Add("COMPLEXITY_PENALTY", 0.3);
            mmc = new MiningModelColumn("Customer ID", "Customer ID");
            // ms.Columns[...] looks up by the names given in erstellenMiningStructure; a name that
            // is not there gives null, and reading .ID then throws.
            mmc.SourceColumnID = ms.Columns["CustomerKey"].ID;
            mmc.Usage = "Key";
            mm.Columns.Add(mmc);
            mmc = new MiningModelColumn("Yearly income", "Yearly income");
            mmc.SourceColumnID = ms.Columns["YearlyIncome"].ID;
            mmc.Usage = "Input";
            mm.Columns.Add(mmc);
            mmc = new MiningModelColumn("MaritalStatus", "MaritalStatus");
            mmc.SourceColumnID = ms.Columns["MaritalStatus"].ID;
            // PredictOnly means MaritalStatus is predicted but not used as an input to the tree.
            mmc.Usage = "PredictOnly";
            mm.Columns.Add(mmc);
            mmc = new MiningModelColumn("Children", "totalChidren");
            mmc.SourceColumnID = ms.Columns["Children"].ID;
            mmc.Usage = "Input";
            mm.Columns.Add(mmc);
            mm.Update();
        }
    }
}
