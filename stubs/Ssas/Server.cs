// Stand-in for a Microsoft SQL Server Analysis Services instance (stubs/Ssas), not the real server: serves
// XMLA over HTTP at the pump address with HttpListener. Its catalog is made of the AMO replacement's
// classes; the cube "Adventure Works" of "Adventure Works DW 2008 SE" comes from the data file. The user of
// a session is taken from HTTP Basic authentication; no password is checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.AnalysisServices;
using AmoCube = Microsoft.AnalysisServices.Cube;

namespace Ssas
{
    public class Session
    {
        public string ID = Guid.NewGuid().ToString().ToUpperInvariant(), User, Catalog, LastCommand = "";
        public DateTime Start = DateTime.Now;
        public List<Member> Calculated = new();
    }

    public partial class XmlaServer
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Xmla = "urn:schemas-microsoft-com:xml-analysis",
            Engine = Server.Engine, Xsd = "http://www.w3.org/2001/XMLSchema", Xsi = "http://www.w3.org/2001/XMLSchema-instance",
            Rowset = Xmla.NamespaceName + ":rowset", MdData = Xmla.NamespaceName + ":mddataset", Sql = "urn:schemas-microsoft-com:xml-sql";
        public const string DatabaseName = "Adventure Works DW 2008 SE";

        public readonly Server Catalog = new() { Name = Environment.MachineName, Edition = "Developer64", Version = "10.0.1600.22" };
        public readonly Cube Cube;
        readonly Dictionary<string, Session> sessions = new();
        readonly HashSet<Trace> started = new();
        readonly Dictionary<string, List<string>> sessionTraces = new();   // the statements of each traced session, by its ID
        readonly HttpListener listener = new();

        public XmlaServer(string dataFile)
        {
            Cube = new Cube(dataFile);
            Database db = Catalog.Databases.Add(DatabaseName);
            db.LastUpdate = DateTime.Now;
            AmoCube cube = db.Cubes.Add(Cube.Name);
            foreach (Hierarchy h in Cube.Hierarchies)
            {
                Dimension dim = db.Dimensions[h.Dimension] ?? db.Dimensions.Add(h.Dimension);
                dim.Attributes.Add(h.Name).Usage = dim.Attributes.Count == 0 ? AttributeUsage.Key : AttributeUsage.Regular;
                if (cube.Dimensions[h.Dimension] == null) cube.Dimensions.Add(h.Dimension);
            }
            MeasureGroup sales = cube.MeasureGroups.Add("Sales");
            foreach (Member m in Cube.Measures.Members) sales.Measures.Add(m.Name);
        }

        public static XmlaServer Start(string dataFile)
        {
            XmlaServer server = new XmlaServer(dataFile);
            server.listener.Prefixes.Add("http://localhost:80/xmla/");
            server.listener.Start();
            new Thread(server.Listen) { IsBackground = true }.Start();
            return server;
        }

        static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "stubs/Ssas/AdventureWorks.csv");
            Console.WriteLine("SSAS stand-in: XMLA at " + Server.PumpAddress + "; Ctrl+C ends it.");
            Thread.Sleep(Timeout.Infinite);
        }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            string auth = context.Request.Headers["Authorization"];
            if (auth == null || !auth.StartsWith("Basic "))
            {
                context.Request.InputStream.CopyTo(Stream.Null);
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"SSAS stand-in\"");
                context.Response.Close();
                return;
            }
            string user = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':')[0];
            XElement header = new XElement(Soap + "Header"), body;
            try
            {
                XDocument request = XDocument.Load(context.Request.InputStream);
                lock (sessions) body = Dispatch(request.Root.Element(Soap + "Header"), request.Root.Element(Soap + "Body").Elements().First(), user, header);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                // Every failure gets the same faultcode and ErrorCode, whatever its cause, while
                // SSAS reports a distinct code for each kind of error.
                body = new XElement(Soap + "Fault", new XElement("faultcode", "XMLAnalysisError.0xc10a0000"), new XElement("faultstring", e.Message),
                    new XElement("detail", new XElement(Xmla + "Error", new XAttribute("ErrorCode", "3238658048"), new XAttribute("Description", e.Message),
                        new XAttribute("Source", "SSAS stand-in"), new XAttribute("HelpFile", ""))));
            }
            XElement envelope = new XElement(Soap + "Envelope", header.HasElements ? header : null, new XElement(Soap + "Body", body));
            byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        XElement Dispatch(XElement header, XElement method, string user, XElement responseHeader)
        {
            Session session = null;
            string id = (string)header?.Element(Xmla + "Session")?.Attribute("SessionId") ?? (string)header?.Element(Xmla + "EndSession")?.Attribute("SessionId");
            if (id != null && !sessions.TryGetValue(id, out session)) throw new InvalidOperationException("The session with ID '" + id + "' was not found.");
            if (header?.Element(Xmla + "BeginSession") != null)
            {
                session = new Session { User = user, Catalog = DatabaseName };
                sessions[session.ID] = session;
            }
            if (session != null) responseHeader.Add(new XElement(Xmla + "Session", new XAttribute("SessionId", session.ID)));
            if (header?.Element(Xmla + "EndSession") != null && session != null) sessions.Remove(session.ID);
            session ??= new Session { User = user, Catalog = DatabaseName };
            Dictionary<string, string> properties = method.Element(Xmla + "Properties")?.Element(Xmla + "PropertyList")?.Elements()
                .ToDictionary(e => e.Name.LocalName, e => e.Value.Trim()) ?? new();
            if (properties.TryGetValue("Catalog", out string catalog)) session.Catalog = catalog;
            XElement result = method.Name.LocalName == "Discover"
                ? Discover(method.Element(Xmla + "RequestType").Value, method.Element(Xmla + "Restrictions")?.Element(Xmla + "RestrictionList")?.Elements()
                    .ToDictionary(e => e.Name.LocalName, e => e.Value) ?? new(), session)
                : Execute(method.Element(Xmla + "Command").Elements().FirstOrDefault() ?? method.Element(Xmla + "Command"), properties, session);
            return new XElement(Xmla + (method.Name.LocalName + "Response"), new XElement(Xmla + "return", result));
        }

        XElement Execute(XElement command, Dictionary<string, string> properties, Session session)
        {
            string text = command.Name.LocalName == "Statement" ? command.Value : command.ToString();
            session.LastCommand = text;
            if (command.Name.LocalName != "Statement") return Command(command, session);
            if (text.Trim() == "") return Empty();
            sessionTraces.GetValueOrDefault(session.ID)?.Add(text);
            Mdx mdx = new Mdx(Cube, session.Calculated, text);
            if (mdx.TryCreateMember()) return Empty();
            MdxResult result = mdx.Select();
            return properties.GetValueOrDefault("Format") == "Tabular" ? Tabular(result) : MdDataSet(result);
        }

        static XElement Empty() => new XElement(XNamespace.Get(Xmla.NamespaceName + ":empty") + "root");

        // The object that an Object or ParentObject element names by its ID elements, from the server down.
        object Find(XElement path)
        {
            object current = Catalog;
            foreach (XElement id in path?.Elements() ?? Enumerable.Empty<XElement>())
                current = ModelComponent.Children(current, id.Name.LocalName[..^2]).Cast<ModelComponent>().FirstOrDefault(c => c.ID == id.Value)
                    ?? throw new InvalidOperationException($"The {id.Name.LocalName[..^2]} with the ID of '{id.Value}' does not exist.");
            return current;
        }

        XElement Command(XElement command, Session session)
        {
            XElement target = command.Element(Engine + "Object");
            switch (command.Name.LocalName)
            {
                case "Create":
                    XElement definition = command.Element(Engine + "ObjectDefinition").Elements().First();
                    Type type = typeof(Server).Assembly.GetType("Microsoft.AnalysisServices." + definition.Name.LocalName);
                    ModelComponent created = (ModelComponent)Server.Serializer(type).Deserialize(definition.CreateReader());
                    object parent = Find(command.Element(Engine + "ParentObject"));
                    var siblings = ModelComponent.Children(parent, definition.Name.LocalName);
                    if (siblings.Cast<ModelComponent>().Any(c => c.ID == created.ID) && (string)command.Attribute("AllowOverwrite") != "true")
                        throw new InvalidOperationException($"The {definition.Name.LocalName} with the ID of '{created.ID}' already exists.");
                    siblings.Add(created);
                    for (object o = created; o is ModelComponent c; o = c.Owner)
                        if (o is Database db) db.LastUpdate = DateTime.Now;
                    break;
                case "Delete":
                    ModelComponent deleted = (ModelComponent)Find(target);
                    ModelComponent.Children(deleted.Owner, deleted.GetType().Name).Remove(deleted);
                    started.Remove(deleted as Trace);
                    break;
                case "Process":
                    Process((ModelComponent)Find(target), session);
                    break;
                case "Subscribe":
                    if ((string)target.Element(Engine + "TraceID") == "SessionTrace") sessionTraces[session.ID] = new List<string>();
                    else started.Add((Trace)Find(target));
                    break;
                case "Unsubscribe":
                    started.Remove((Trace)Find(target));
                    break;
                case "Backup":
                    Backup((Database)Find(target), (string)command.Element(Engine + "File"), (string)command.Element(Engine + "Password"),
                        (string)command.Element(Engine + "AllowOverwrite") == "true");
                    break;
                case "Restore":
                    Restore((string)command.Element(Engine + "File"), (string)command.Element(Engine + "DatabaseName"),
                        (string)command.Element(Engine + "Password"), (string)command.Element(Engine + "AllowOverwrite") == "true");
                    break;
                default:
                    throw new InvalidOperationException("The command '" + command.Name.LocalName + "' is not supported.");
            }
            return Empty();
        }

        // Marks the object and everything below it processed, with a ProgressReportBegin event for each.
        void Process(ModelComponent o, Session session)
        {
            if (o is ProcessableMajorObject p)
            {
                p.Processed = true;
                // No source data is read and no ProgressReportEnd event follows, unlike SSAS
                // processing, which loads data and reports the end of each step.
                Emit(TraceEventClass.ProgressReportBegin, session, $"Started processing the '{o.Name}' {o.GetType().Name.ToLowerInvariant()}.", "1");
            }
            foreach (var property in o.GetType().GetProperties().Where(p => p.PropertyType.Name.StartsWith("ModelCollection")))
                foreach (ModelComponent child in (System.Collections.IEnumerable)property.GetValue(o)) Process(child, session);
        }

        // Each started trace that lists the event writes it, with the columns it lists, as one line to its log file.
        void Emit(TraceEventClass eventClass, Session session, string textData, string subclass)
        {
            foreach (Trace trace in started)
                foreach (TraceEvent e in trace.Events.Where(e => e.EventID == eventClass))
                    File.AppendAllText(trace.LogFileName, eventClass + string.Concat(e.Columns.Select(c => "\t" + c + "=" + c switch
                    {
                        TraceColumn.TextData => textData,
                        TraceColumn.NTCanonicalUserName => session.User,
                        TraceColumn.StartTime => DateTime.Now.ToString("s"),
                        _ => subclass
                    })) + Environment.NewLine);
        }

        // A backup file holds the database and the password it was written with.
        void Backup(Database db, string file, string password, bool allowOverwrite)
        {
            if (File.Exists(file) && !allowOverwrite) throw new InvalidOperationException("The file '" + file + "' already exists.");
            // The password is stored as plain text beside the serialized database, while SSAS
            // encrypts a backup made with a password.
            new XElement(Engine + "BackupFile", new XElement(Engine + "Password", password), Server.Serialize(db)).Save(file);
        }

        void Restore(string file, string name, string password, bool allowOverwrite)
        {
            if (!File.Exists(file)) throw new InvalidOperationException("The file '" + file + "' was not found.");
            XElement backup = XElement.Parse(File.ReadAllText(file));
            if ((string)backup.Element(Engine + "Password") != (password ?? "")) throw new InvalidOperationException("The password for the backup file '" + file + "' is wrong.");
            Database db = (Database)Server.Serializer(typeof(Database)).Deserialize(backup.Element(Engine + "Database").CreateReader());
            if (Catalog.Databases[name] != null && !allowOverwrite) throw new InvalidOperationException("The database '" + name + "' already exists.");
            db.ID = db.Name = name;
            db.LastUpdate = DateTime.Now;
            Catalog.Databases.Add(db);
        }
    }
}
