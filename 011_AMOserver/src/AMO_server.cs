/*
 * Connects an Analysis Services server object through the HTTP XMLA endpoint, prints its edition,
 * name and version when connected, then waits for Enter.
 */
using System;
using Microsoft.AnalysisServices;

namespace AMO_server
{
    class AMO_server
    {
        static void Main(string[] args)
        {
            Server srvr = new Server();
            string srvrCon = @"http://localhost/xmla/msmdpump.dll";

            srvr.Connect(srvrCon);
            if (srvr.Connected)
            {
                Console.WriteLine("Server Edition: " + srvr.Edition);
                Console.WriteLine("Server Name: " + srvr.Name);
                Console.WriteLine("Server Version: " + srvr.Version);
                srvr.Disconnect();
            }

            // Runs whether or not the connection succeeded, so the console stays open until Enter
            // is pressed.
            Console.ReadLine();

        }
    }
}
