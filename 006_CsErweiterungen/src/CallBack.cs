/*
 * Analysis Services server plug-in that adds a per-user calculated measure to each opened cube.
 * The constructor subscribes to session events. Each opened session gets a SessionManager that
 * listens for that connection's CubeOpened event. That handler builds and runs an MDX Create
 * Member statement.
 */
using System;
using Microsoft.AnalysisServices.AdomdServer;

namespace Cs_Erweiterungen
{
    [PlugIn]
    public class CallBack
    {

        public CallBack()
        {
            Context.Server.SessionOpened += new EventHandler(Server_SessionOpened);
            Context.Server.SessionClosing += new EventHandler(Server_SessionClosing);
        }

        public void Server_SessionClosing(object sender, System.EventArgs e)
        {
        }

        public void Server_SessionOpened(object sender, System.EventArgs e)
        {
            new SessionManager();
        }

    }

    class SessionManager
    {
        public SessionManager()
        {
            Context.CurrentConnection.CubeOpened += new EventHandler(CurrentConnection_CubeOpened);
        }

        private void CurrentConnection_CubeOpened(object sender, System.EventArgs e)
        {
            string username = Context.CurrentConnection.User.Name;
            string cubename = Context.CurrentCube.Name;

            // Doubling "]" escapes it inside bracketed MDX names, so user a]b becomes [a]]b]; the
            // measure's value is the user name's hash code.
            AdomdCommand adomdcommand = new AdomdCommand("Create Member [" + cubename.Replace("]", "]]") + "].Measures.[" + username.Replace("]", "]]") + "] as " + username.GetHashCode());
            adomdcommand.ExecuteNonQuery();
            adomdcommand.Dispose();
        }
    }
}
