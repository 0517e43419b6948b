// Replacement for AMO (Microsoft.AnalysisServices), not the real library: the server connection and traces.
// It talks XMLA through the served ADOMD.NET to the server at the pump address, as Environment.UserName.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.AnalysisServices.AdomdClient;

namespace Microsoft.AnalysisServices
{
    public class Server
    {
        public static readonly XNamespace Engine = "http://schemas.microsoft.com/analysisservices/2003/engine";
        public const string PumpAddress = "http://localhost/xmla/msmdpump.dll";
        static readonly Dictionary<Type, XmlSerializer> serializers = new();

        public string Name, Edition, Version;
        public ModelCollection<Database> Databases { get; }
        public ModelCollection<Trace> Traces { get; }
        [XmlIgnore] public bool CaptureXml;
        readonly List<string> captureLog = new();
        AdomdConnection connection;

        public Server() { Databases = new(this); Traces = new(this); SessionTrace = new SessionTrace(this); }

        public static XmlSerializer Serializer(Type type)
        {
            lock (serializers)
                return serializers.TryGetValue(type, out XmlSerializer s) ? s : serializers[type] = new XmlSerializer(type, Engine.NamespaceName);
        }

        public static XElement Serialize(object o)
        {
            XDocument doc = new XDocument();
            using (var writer = doc.CreateWriter()) Serializer(o.GetType()).Serialize(writer, o);
            return doc.Root;
        }

        public bool Connected => connection?.State == ConnectionState.Open;
        internal string ConnectionString { get; private set; }
        public string SessionID => connection?.SessionID;
        public SessionTrace SessionTrace { get; }

        // "local" is the stand-in's pump address; anything else is taken as the address itself.
        public void Connect(string connectionString)
        {
            // In AMO the argument is a full connection string such as "Data Source=..."; here it
            // is only the address, so such a string would end up inside this stub's own Data
            // Source value. The user and password are always Environment.UserName, whatever is
            // passed.
            string address = connectionString == "local" ? PumpAddress : connectionString;
            ConnectionString = "Data Source=" + address + ";User ID=" + Environment.UserName + ";Password=" + Environment.UserName;
            connection = new AdomdConnection(ConnectionString);
            connection.Open();
            string metadata = (string)connection.GetSchemaDataSet("DISCOVER_XML_METADATA", null).Tables[0].Rows[0]["METADATA"];
            Server catalog = (Server)Serializer(typeof(Server)).Deserialize(new StringReader(metadata));
            Name = catalog.Name; Edition = catalog.Edition; Version = catalog.Version;
            foreach (Database db in catalog.Databases.ToList()) Databases.Add(db);
            foreach (Trace trace in catalog.Traces.ToList()) Traces.Add(trace);
        }

        public void Disconnect() => connection?.Close();

        // Sends one XMLA command, or keeps it in the capture log while CaptureXml is on.
        internal void Execute(XElement command)
        {
            if (CaptureXml) { captureLog.Add(command.ToString()); return; }
            using AdomdCommand cmd = new AdomdCommand(command.ToString(SaveOptions.DisableFormatting), connection);
            cmd.ExecuteNonQuery();
        }

        public void Restore(RestoreInfo info) => Execute(new XElement(Engine + "Restore", new XElement(Engine + "File", info.File),
            new XElement(Engine + "DatabaseName", info.DatabaseName), new XElement(Engine + "AllowOverwrite", info.AllowOverwrite),
            new XElement(Engine + "Password", info.Password)));

        public string ConcatenateCaptureLog(bool transactional, bool parallel)
        {
            IEnumerable<XElement> commands = captureLog.Select(XElement.Parse);
            return new XElement(Engine + "Batch", new XAttribute("Transaction", transactional),
                parallel ? new XElement(Engine + "Parallel", commands) : (object)commands).ToString();
        }
    }

    public class Trace : MajorObject
    {
        public bool AutoRestart, LogFileRollover;
        public string LogFileName;
        public long LogFileSize;
        public TraceEventCollection Events { get; }
        public Trace() { Events = new(this); }

        // A started trace writes the events it lists to its LogFileName on the server.
        public void Start() => Server.Execute(new XElement(Server.Engine + "Subscribe", new XElement(Server.Engine + "Object", Path())));
        public void Stop() => Server.Execute(new XElement(Server.Engine + "Unsubscribe", new XElement(Server.Engine + "Object", Path())));
    }

    // Its ID is the name of its event class.
    public class TraceEvent : ModelComponent
    {
        public TraceEventClass EventID;
        public List<TraceColumn> Columns = new();
    }

    public class TraceEventCollection : ModelCollection<TraceEvent>
    {
        public TraceEventCollection() { }
        public TraceEventCollection(object owner) : base(owner) { }
        public TraceEvent Add(TraceEventClass eventClass)
        {
            TraceEvent e = new TraceEvent { ID = eventClass.ToString(), Name = eventClass.ToString(), EventID = eventClass };
            Add(e);
            return e;
        }
    }

    // The trace of the server connection's session: Start has the server record the session's statements,
    // Stop reads them over a connection of its own (another client may have ended the session by then)
    // and raises OnEvent for each.
    public class SessionTrace
    {
        readonly Server server;
        string sessionID;
        public event TraceEventHandler OnEvent;
        public SessionTrace(Server server) { this.server = server; }

        /// <summary>
        /// Unlike AMO's SessionTrace, which raises OnEvent while the trace runs, Start here only
        /// subscribes and remembers the session ID. Handlers get nothing until Stop reads the
        /// recorded statements back in one pass.
        /// </summary>
        public void Start()
        {
            sessionID = server.SessionID;
            server.Execute(new XElement(Server.Engine + "Subscribe", new XElement(Server.Engine + "Object", new XElement(Server.Engine + "TraceID", "SessionTrace"))));
        }

        public void Stop()
        {
            using AdomdConnection connection = new AdomdConnection(server.ConnectionString);
            connection.Open();
            AdomdRestrictionCollection restrictions = new AdomdRestrictionCollection { new AdomdRestriction("SESSION_ID", sessionID) };
            foreach (DataRow row in connection.GetSchemaDataSet("DISCOVER_TRACE_EVENTS", restrictions).Tables[0].Rows)
                OnEvent?.Invoke(this, new TraceEventArgs { TextData = (string)row["TextData"] });
        }
    }

    public class TraceEventArgs : EventArgs { public string TextData { get; set; } }

    public delegate void TraceEventHandler(object sender, TraceEventArgs e);

    public enum TraceEventClass { QueryBegin, ProgressReportBegin }
    public enum TraceColumn { TextData, NTCanonicalUserName, StartTime, EventSubclass }
}
