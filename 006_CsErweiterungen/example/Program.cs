// A short host for the 006 library on the AdomdServer stand-in: it does the server's part only, building a
// few members, calling each function, creating the [PlugIn] classes and opening a session and a cube.
// dotnet run --project 006_CsErweiterungen/example -- "<expression over Name and Value>" <user>
using System;
using System.Linq;
using Microsoft.AnalysisServices.AdomdServer;
using Tuple = Microsoft.AnalysisServices.AdomdServer.Tuple;

namespace Cs_Erweiterungen.Example
{
    static class Program
    {
        static string Names(Set set) => string.Join(", ", set.Select(t => string.Join(" ", t.Members.Select(m => m.Name))));

        static void Main(string[] args)
        {
            string filter = args.Length > 0 ? args[0] : "Value > 100";
            string user = args.Length > 1 ? args[1] : Environment.UserName;

            Member all = new Member("All Products", 0, null);
            Member[] categories = { new Member("Bikes", 9800, all), new Member("Components", 350, all),
                new Member("Clothing", 60, all), new Member("Accessories", 120, all) };
            SetBuilder builder = new SetBuilder();
            foreach (Member m in categories) builder.Add(new TupleBuilder(m).ToTuple());

            Console.WriteLine(new Hello_World().hello());
            Console.WriteLine("MengenFilter(" + filter + "): " + Names(Expression_Beispiel.MengenFilter(builder.ToSet(), filter)));
            Console.WriteLine("geschwister(" + categories[2].Name + "): " + Names(new SetundTupelBuilder().geschwister(categories[2])));

            foreach (Type plugIn in typeof(Hello_World).Assembly.GetTypes().Where(t => t.IsDefined(typeof(PlugInAttribute), false)))
                Activator.CreateInstance(plugIn);
            AdomdConnection connection = Context.Server.OpenSession(user);
            connection.OpenCube("Adventure Works");
            foreach (string statement in connection.Statements) Console.WriteLine(statement);
            Context.Server.CloseSession();
        }
    }
}
