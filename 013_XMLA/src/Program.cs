using System;
using Microsoft.AnalysisServices; // the XMLA and ADO, AMO namespace.

namespace XMLA
{
    class CaptureXML
    {
        /// <summary>
        /// Nothing is printed when the connection fails.
        /// </summary>
        static void Main(string[] args)
        {

            // create the server object
            Server server = new Server();

            // connect the server
            server.Connect("local");
            // CaptureXml must be set before any command below, or Drop and Update would run
            // against the server instead of being recorded.
            if (server.Connected)
            {
                // capture the XMLA instead of sending the commands to the Analysis Service.
                server.CaptureXml = true;

                // check to see if the 'myTrace' trace exists, if so, delete it.
                if (server.Traces.FindByName("myTrace") != null)
                {
                    // The lookup runs again here; with CaptureXml on, Drop is recorded into the
                    // capture log rather than executed, so the delete command precedes the create
                    // in the printed script.
                    server.Traces.FindByName("myTrace").Drop();
                }

                // add a trace as 'myTrace'
                Trace trace = server.Traces.Add("myTrace");

                // set the auto restart as false
                trace.AutoRestart = false;

                // set the log file location
                trace.LogFileName = @"C:/Trace/myTrace.trc";

                // set the log file size as 20
                trace.LogFileSize = 20;

                // set the log file rollover as true
                trace.LogFileRollover = true;

                // add the event as QueryBegin
                TraceEvent traceEvent = trace.Events.Add(TraceEventClass.QueryBegin);

                // add the columns as TextData
                traceEvent.Columns.Add(TraceColumn.TextData);

                // set the trace as update
                trace.Update();

                // Write to console the xml result.
                System.Console.WriteLine(server.ConcatenateCaptureLog(true, true));
                // Waits for Enter so the console window stays open to read the script.
                System.Console.ReadLine();
            }

        }
    }
}
