/*
 * Connects to the local Analysis Services server through AMO, makes sure the trace log folder
 * exists, and then runs two tracing demos in turn. The first defines a server trace that logs
 * progress events to a rolling file while a database is processed, and then removes it. After
 * Enter is pressed, the second prints the events of the server's own session, which an ADOMD query
 * joins by sharing its session ID.
 */
using System;
using System.IO;
using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.AdomdClient;
using System.Xml;

//https://msdn.microsoft.com/en-us/library/ms123401.aspx

namespace AMO_Trace
{
    class AMO_Trace
    {
        public static void SessionTrace_OnEvent(object o, TraceEventArgs tea)
        {
            Console.WriteLine("Sessiontrace:  " + tea.TextData);
        }

        public static void ServerTrace(Server serv)
        {

            //Wenn der Trace schon einmal erstellt worden ist, wird er vor dem neuen Trace gelöscht.
            if (serv.Traces.FindByName("myTrace") != null)
            {
                serv.Traces.FindByName("myTrace").Drop();
            }

            Trace trc = serv.Traces.Add("myTrace");
            trc.AutoRestart = false;
            trc.LogFileName = "C:/Trace/myTrace.trc";
            trc.LogFileSize = 20;
            // With rollover, logging goes on in a new file once the current one reaches
            // LogFileSize.
            trc.LogFileRollover = true;
            
            TraceEvent traceEvent = trc.Events.Add(TraceEventClass.ProgressReportBegin);
            traceEvent.Columns.Add(TraceColumn.TextData);
            traceEvent.Columns.Add(TraceColumn.NTCanonicalUserName);
            traceEvent.Columns.Add(TraceColumn.StartTime);
            traceEvent.Columns.Add(TraceColumn.EventSubclass);
            // Update sends the trace definition to the server, so it must come before Start.
            trc.Update();

            trc.Start();
            Console.WriteLine("Tracen gestartet");

            Database db = serv.Databases.FindByName("Adventure Works DW 2008 SE");
            // Processing runs while the trace is started, so its progress events land in the log
            // file.
            db.Process();

            Console.WriteLine("Adventure Works DW erstellt");

            trc.Stop();
            trc.Drop();
            Console.WriteLine("Tracen beendet");
            

        }

        public static void SessionTrace(Server serv)
        {

            serv.SessionTrace.OnEvent += new TraceEventHandler(SessionTrace_OnEvent);
            serv.SessionTrace.Start();

            AdomdConnection conn = new AdomdConnection();
            // Passing the AMO session ID puts this connection in the same session that
            // SessionTrace watches.
            conn.ConnectionString = "Data Source=http://localhost/xmla/msmdpump.dll;User ID=testuser;Password=testuser;Catalog='Adventure Works DW 2008 SE';SessionID=" + serv.SessionID;

            conn.Open();
            
            AdomdCommand comm = conn.CreateCommand();
            comm.CommandText = "SELECT [Product].[Color].members on 0 FROM [Adventure Works]";
            XmlReader reader = comm.ExecuteXmlReader();
            Console.WriteLine(reader.ReadInnerXml());
            reader.Close();
            
            conn.Close();
            

            serv.SessionTrace.Stop();

            // Waits for Enter so the printed events stay visible before the program ends.
            Console.ReadLine();

        }

        static void Main(string[] args)
        {
            Microsoft.AnalysisServices.Server serv = new Server();
            
            serv.Connect("local");

            if (serv.Connected)
            {
                // Same folder as LogFileName in ServerTrace, which expects it to exist.
                string AsTracelogpath = "C:/Trace";
                if (!Directory.Exists(AsTracelogpath))
                {
                    Directory.CreateDirectory(AsTracelogpath);
                }

                ServerTrace(serv);

                Console.WriteLine("Zum Starten des Session Traces bestätigen Sie mit ENTER");
                Console.ReadLine();
                SessionTrace(serv);

            }
        }

    }
}
