/*
 * Connects to the local Analysis Services server and, if that succeeds, rebuilds the "Leser" role
 * on one database. It grants the role database and cube read access, limits one Date attribute to
 * a single member, and adds a user. Each added object changes only the local model until its
 * Update call.
 */
using Microsoft.AnalysisServices;

namespace AMO_Roles
{
    class AMO_Roles
    {
        static void Main(string[] args)
        {
            Server server = new Server();
            server.Connect("local");

            if (server.Connected)
                leserRolle(server);
        }

        private static void leserRolle(Server serv)
        {
            Database db = serv.Databases.FindByName("Adventure Works DW 2008 SE");
            // Drops any existing role of this name before it is recreated below.
            if (db.Roles.FindByName("Leser") != null)
                db.Roles.FindByName("Leser").Drop(DropOptions.IgnoreFailures);

            Role role = db.Roles.Add("Leser", "Leser");
            // Saves the role before the permissions below refer to it through role.ID.
            role.Update();

            DatabasePermission dbPerm = db.DatabasePermissions.Add(role.ID);
            dbPerm.Read = ReadAccess.Allowed;
            
            dbPerm.Update();

            Dimension dimension = db.Dimensions.FindByName("Date");

            DimensionPermission dimPerm = dimension.DimensionPermissions.Add(role.ID);
            DimensionAttribute dimAttribute = dimension.Attributes.FindByName("Calendar Year");
            AttributePermission atrPerm = dimPerm.AttributePermissions.Add(dimAttribute.ID);
            // This MDX set lists the only Calendar Year member the role may see.
            atrPerm.AllowedSet = "{[Date].[Calendar Year].&[2004]}";
            dimPerm.Update();

            Cube cube = db.Cubes.FindByName("Adventure Works");

            CubePermission cubePerm = cube.CubePermissions.Add(role.ID);
            cubePerm.Read = ReadAccess.Allowed;
            cubePerm.Update();

            role.Members.Add(new RoleMember("testuser"));
            
            // Sends the new member to the server; Members.Add alone changes only the local object.
            role.Update();
        }
    }
}
