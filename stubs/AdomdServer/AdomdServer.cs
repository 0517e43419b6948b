// Plain stand-in for the server's in-process API (Microsoft.AnalysisServices.AdomdServer), not the real
// library: only what 006 calls, and what a host needs to play the server's part (open a session for a
// user, open a cube, show the statements that commands ran in the connection).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;

namespace Microsoft.AnalysisServices.AdomdServer
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PlugInAttribute : Attribute { }

    public static class Context
    {
        public static Server Server { get; } = new Server();
        public static AdomdConnection CurrentConnection { get; internal set; }
        public static CubeDef CurrentCube { get; internal set; }
    }

    public class Server
    {
        public event EventHandler SessionOpened, SessionClosing;

        // The host's part: a session for the user becomes the current connection.
        public AdomdConnection OpenSession(string user)
        {
            Context.CurrentConnection = new AdomdConnection(new GenericIdentity(user));
            SessionOpened?.Invoke(this, EventArgs.Empty);
            return Context.CurrentConnection;
        }

        public void CloseSession()
        {
            SessionClosing?.Invoke(this, EventArgs.Empty);
            Context.CurrentConnection = null;
        }
    }

    public class AdomdConnection
    {
        public event EventHandler CubeOpened;
        public IIdentity User { get; }
        public List<string> Statements { get; } = new List<string>();
        public AdomdConnection(IIdentity user) { User = user; }

        // The host's part: the cube becomes the current cube.
        public void OpenCube(string name)
        {
            Context.CurrentCube = new CubeDef(name);
            CubeOpened?.Invoke(this, EventArgs.Empty);
        }
    }

    public class CubeDef
    {
        public string Name { get; }
        public CubeDef(string name) { Name = name; }
    }

    public class AdomdCommand : IDisposable
    {
        public string CommandText { get; set; }
        public AdomdCommand(string commandText) { CommandText = commandText; }

        // Runs the statement in the current connection, which keeps it.
        public int ExecuteNonQuery()
        {
            Context.CurrentConnection.Statements.Add(CommandText);
            return 0;
        }

        public void Dispose() { }
    }

    public class Member
    {
        readonly List<Member> children = new List<Member>();
        public string Name { get; }
        public double Value { get; }
        public Member Parent { get; }

        public Member(string name, double value, Member parent)
        {
            Name = name;
            Value = value;
            Parent = parent;
            parent?.children.Add(this);
        }

        public IEnumerable<Member> GetChildren() => children;
    }

    public class Tuple
    {
        public IReadOnlyList<Member> Members { get; }
        public Tuple(IReadOnlyList<Member> members) { Members = members; }
    }

    public class TupleBuilder
    {
        readonly List<Member> members = new List<Member>();
        public TupleBuilder(Member member) { members.Add(member); }
        public Tuple ToTuple() => new Tuple(members.ToArray());
    }

    public class Set : IEnumerable<Tuple>
    {
        readonly Tuple[] tuples;
        public Set(IEnumerable<Tuple> tuples) { this.tuples = tuples.ToArray(); }
        public IEnumerator<Tuple> GetEnumerator() => ((IEnumerable<Tuple>)tuples).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SetBuilder
    {
        readonly List<Tuple> tuples = new List<Tuple>();
        public void Add(Tuple tuple) => tuples.Add(tuple);
        public Set ToSet() => new Set(tuples);
    }

    // Evaluates its expression with System.Data's expression engine, over the Name and Value of the
    // tuple's last member.
    public class Expression
    {
        readonly string expression;
        public Expression(string expression) { this.expression = expression; }

        public object Calculate(Tuple tuple)
        {
            Member member = tuple.Members[tuple.Members.Count - 1];
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Value", typeof(double));
            table.Columns.Add("Result", typeof(object), expression);
            return table.Rows.Add(member.Name, member.Value)["Result"];
        }
    }
}
