// Part of the SSAS stand-in (stubs/Ssas), not the real server: the cube built from the data file, and the
// MDX subset that the project's queries use, evaluated over the file's rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Ssas
{
    public class Hierarchy
    {
        public string Dimension, Name;
        public int Column;
        public List<Member> Members = new();
        public Member All;
        public bool IsMeasures => Dimension == "Measures";
        public string UniqueName => IsMeasures ? "[Measures]" : $"[{Dimension}].[{Name}]";
        public string LevelName => IsMeasures ? "MeasuresLevel" : Name;
        public string LevelUniqueName => UniqueName + ".[" + LevelName + "]";
        public Member Default => All ?? Members[0];
    }

    public class Member
    {
        public Hierarchy Hierarchy;
        public string Key, Name;
        public int Column;          // a measure's column in the data file
        public double? Constant;   // a calculated member's value
        public bool IsAll => this == Hierarchy.All;
        public string UniqueName => IsAll ? Hierarchy.UniqueName + ".[All]"
            : Hierarchy.IsMeasures ? "[Measures].[" + Name + "]" : Hierarchy.UniqueName + ".&[" + Key + "]";
        public string LevelUniqueName => IsAll ? Hierarchy.UniqueName + ".[(All)]" : Hierarchy.LevelUniqueName;
        public int LevelNumber => IsAll || Hierarchy.IsMeasures ? 0 : 1;
    }

    public class MdxResult
    {
        public List<List<Member[]>> Axes = new();
        public List<Hierarchy[]> AxisHierarchies = new();
        public List<string[]> AxisProperties = new();
        public Member[] Slicer;
        public double?[] Cells;
    }

    public class Cube
    {
        public readonly string Name = "Adventure Works";
        public readonly List<Hierarchy> Hierarchies = new();
        public readonly Hierarchy Measures = new() { Dimension = "Measures", Name = "Measures" };
        readonly List<string[]> rows = new();

        // Header columns Dimension.Attribute are attribute hierarchies, the others measures; a value key=Name
        // gives a member's key and name.
        public Cube(string dataFile)
        {
            string[] lines = File.ReadAllLines(dataFile).Where(l => l.Trim() != "").ToArray();
            string[] header = lines[0].Split(',');
            for (int c = 0; c < header.Length; c++)
            {
                string[] parts = header[c].Split('.');
                Hierarchy h = parts.Length == 2 ? new Hierarchy { Dimension = parts[0], Name = parts[1], Column = c } : Measures;
                if (h == Measures) Measures.Members.Add(new Member { Hierarchy = h, Key = header[c], Name = header[c], Column = c });
                else { h.All = new Member { Hierarchy = h, Key = "All", Name = "All" }; Hierarchies.Add(h); }
            }
            foreach (string line in lines.Skip(1))
            {
                string[] values = line.Split(',');
                foreach (Hierarchy h in Hierarchies)
                {
                    string[] keyName = values[h.Column].Split('=', 2);
                    values[h.Column] = keyName[0];
                    if (!h.Members.Any(m => m.Key == keyName[0]))
                        h.Members.Add(new Member { Hierarchy = h, Key = keyName[0], Name = keyName[^1] });
                }
                rows.Add(values);
            }
            // Members are ordered by key as ordinal strings, so keys 9 and 10 sort as "10", "9",
            // whereas SSAS orders integer keys numerically. This order is the one a range a:b
            // walks and the one MEMBERS returns.
            foreach (Hierarchy h in Hierarchies) h.Members.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        }

        public IEnumerable<Hierarchy> AllHierarchies => Hierarchies.Append(Measures);

        // A member property is the name of another attribute's member in the member's row.
        public string Property(Member m, string property)
        {
            Hierarchy p = Hierarchies.FirstOrDefault(h => h.Dimension == m.Hierarchy.Dimension && h.Name == property);
            string[] row = rows.FirstOrDefault(r => r[m.Hierarchy.Column] == m.Key);
            return p == null || row == null ? null : p.Members.First(x => x.Key == row[p.Column]).Name;
        }

        // The measure summed over the rows that match every member of the tuple; empty where none match.
        public double? Value(IEnumerable<Member> tuple)
        {
            Member measure = tuple.LastOrDefault(m => m.Hierarchy.IsMeasures) ?? Measures.Default;
            if (measure.Constant != null) return measure.Constant;
            int column = measure.Column;
            List<Member> filter = tuple.Where(m => !m.Hierarchy.IsMeasures && !m.IsAll).ToList();
            double? sum = null;
            foreach (string[] row in rows.Where(r => filter.All(m => r[m.Hierarchy.Column] == m.Key) && r[column] != ""))
                sum = (sum ?? 0) + double.Parse(row[column], CultureInfo.InvariantCulture);
            return sum;
        }
    }

    // Parses and evaluates one statement; calculated members of the session take part as measures.
    public class Mdx
    {
        static readonly Regex token = new(@"\[(?:[^\]]|\]\])*\]|""[^""]*""|\d+(?:\.\d+)?|\w+|\S");
        readonly Cube cube;
        readonly List<Member> calculated;
        readonly List<string> tokens;
        int pos;

        public Mdx(Cube cube, List<Member> calculated, string statement)
        {
            this.cube = cube;
            this.calculated = calculated;
            tokens = token.Matches(statement).Select(m => m.Value).ToList();
        }

        string Peek => pos < tokens.Count ? tokens[pos] : "";
        bool Accept(string t) { if (!Peek.Equals(t, StringComparison.OrdinalIgnoreCase)) return false; pos++; return true; }
        void Expect(string t) { if (!Accept(t)) throw new FormatException($"Query (token {pos + 1}): '{t}' expected instead of '{Peek}'."); }
        string Next() => pos < tokens.Count ? tokens[pos++] : throw new FormatException("Query: unexpected end.");
        static string Unbracket(string t) => t.StartsWith("[") ? t[1..^1].Replace("]]", "]") : t;

        // CREATE MEMBER [cube].[Measures].[name] AS number: the member is added to the session.
        public bool TryCreateMember()
        {
            if (!Accept("CREATE")) return false;
            Expect("MEMBER");
            List<string> path = Path();
            Expect("AS");
            // SSAS accepts any MDX expression after AS; this stub takes only a number literal,
            // optionally negative. The member's value is that constant in every cell, whatever
            // else the tuple holds.
            double value = Number();
            calculated.RemoveAll(m => m.Name == path[^1]);
            calculated.Add(new Member { Hierarchy = cube.Measures, Key = path[^1], Name = path[^1], Constant = value });
            return true;
        }

        public MdxResult Select()
        {
            MdxResult result = new MdxResult();
            Expect("SELECT");
            do
            {
                List<Member[]> set = Set();
                List<string> properties = new();
                if (Accept("DIMENSION"))
                {
                    Expect("PROPERTIES");
                    do properties.Add(string.Join(".", Path().Select(p => "[" + p + "]"))); while (Accept(","));
                }
                Expect("ON");
                // The axis name is skipped and axes are numbered in the order they appear, so
                // SELECT x ON ROWS, y ON COLUMNS puts x on axis 0. SSAS instead places each set on
                // the axis its name gives, so y would be on axis 0.
                Next();
                result.Axes.Add(set);
                result.AxisHierarchies.Add(set.Count > 0 ? set[0].Select(m => m.Hierarchy).ToArray() : new Hierarchy[0]);
                result.AxisProperties.Add(properties.ToArray());
            } while (Accept(","));
            Expect("FROM");
            if (Unbracket(Next()) != cube.Name) throw new FormatException("Query: the cube '" + Unbracket(tokens[pos - 1]) + "' does not exist.");
            // WHERE must yield exactly one tuple, since Single throws otherwise; SSAS also accepts
            // a set of tuples as the slicer.
            Member[] where = Accept("WHERE") ? Set().Single() : new Member[0];
            HashSet<Hierarchy> onAxes = result.AxisHierarchies.SelectMany(h => h).ToHashSet();
            result.Slicer = cube.AllHierarchies.Where(h => !onAxes.Contains(h))
                .Select(h => where.FirstOrDefault(m => m.Hierarchy == h) ?? h.Default).ToArray();
            int count = result.Axes.Aggregate(1, (n, a) => n * a.Count);
            result.Cells = new double?[count];
            for (int ordinal = 0; ordinal < count; ordinal++)
            {
                List<Member> tuple = new(result.Slicer);
                int rest = ordinal;
                foreach (List<Member[]> axis in result.Axes) { tuple.AddRange(axis[rest % axis.Count]); rest /= axis.Count; }
                result.Cells[ordinal] = cube.Value(tuple);
            }
            return result;
        }

        List<Member[]> Set()
        {
            List<Member[]> set = Primary();
            if (!Accept(":")) return set;
            Member from = set.Single()[0], to = Primary().Single()[0];
            List<Member> members = from.Hierarchy.Members;
            return members.Skip(members.IndexOf(from)).Take(members.IndexOf(to) - members.IndexOf(from) + 1).Select(m => new[] { m }).ToList();
        }

        List<Member[]> Primary()
        {
            if (Accept("{"))
            {
                List<Member[]> set = new();
                if (!Accept("}")) { do set.AddRange(Set()); while (Accept(",")); Expect("}"); }
                return set;
            }
            if (Accept("("))
            {
                List<Member[]> set = Set();
                while (Accept(",")) { List<Member[]> next = Set(); set = set.SelectMany(a => next.Select(b => a.Concat(b).ToArray())).ToList(); }
                Expect(")");
                return set;
            }
            if (Accept("FILTER"))
            {
                Expect("(");
                List<Member[]> set = Set();
                Expect(",");
                Func<Member[], object> condition = Condition();
                Expect(")");
                return set.Where(t => (bool)condition(t)).ToList();
            }
            if (Accept("SUBSET"))
            {
                Expect("(");
                List<Member[]> set = Set();
                Expect(",");
                int start = (int)Number();
                int count = Accept(",") ? (int)Number() : set.Count;
                Expect(")");
                return set.Skip(start).Take(count).ToList();
            }
            return Members(Path());
        }

        // A dotted name: [Dim].[Attribute], a level, a member by name or &key, then .MEMBERS, .ALLMEMBERS or .CHILDREN.
        List<string> Path()
        {
            List<string> path = new();
            do path.Add(Accept("&") ? "&" + Unbracket(Next()) : Unbracket(Next())); while (Accept("."));
            return path;
        }

        Hierarchy FindHierarchy(List<string> path)
        {
            if (path.Count > 1 && path[0] == cube.Name) path.RemoveAt(0);
            if (path[0].Equals("Measures", StringComparison.OrdinalIgnoreCase)) return cube.Measures;
            // Dimension and attribute names match case-sensitively here, as do member names and
            // the cube name, while SSAS resolves MDX names without regard to case. Only Measures
            // is matched ignoring case.
            return cube.Hierarchies.FirstOrDefault(h => h.Dimension == path[0] && path.Count > 1 && h.Name == path[1])
                ?? throw new FormatException("Query: the hierarchy '" + string.Join(".", path) + "' was not found in the cube.");
        }

        List<Member[]> Members(List<string> path)
        {
            Hierarchy h = FindHierarchy(path);
            // The measures of the session include its calculated members.
            List<Member> members = h.IsMeasures ? h.Members.Concat(calculated).ToList() : h.Members;
            List<Member> level = null, current = null;
            foreach (string part in path.Skip(h.IsMeasures ? 1 : 2))
            {
                string p = part.ToUpperInvariant();
                // Here calculated measures come with MEMBERS as well as with ALLMEMBERS, because
                // both read the merged list. In SSAS, [Measures].MEMBERS leaves calculated members
                // out and only ALLMEMBERS returns them.
                if (p == "MEMBERS" || p == "ALLMEMBERS") current = level ?? (h.All == null ? members : members.Prepend(h.All).ToList());
                else if (p == "CHILDREN") current = current == null || current.Single().IsAll ? h.Members.ToList() : new List<Member>();
                else if (current == null && level == null && (part == h.LevelName || part == "(All)"))
                    level = part == "(All)" ? new List<Member> { h.All } : members;
                else
                {
                    Member m = members.FirstOrDefault(x => part.StartsWith("&") ? x.Key == part[1..] : x.Name == part);
                    current = new List<Member> { m ?? throw new FormatException("Query: the member '" + part + "' was not found in " + h.UniqueName + ".") };
                }
            }
            return (current ?? new List<Member> { h.Default }).Select(m => new[] { m }).ToList();
        }

        double Number() => (Accept("-") ? -1 : 1) * double.Parse(Next(), CultureInfo.InvariantCulture);

        // Conditions: value = value, value > value, joined by AND, in parentheses or not.
        Func<Member[], object> Condition()
        {
            Func<Member[], object> left = Term();
            while (Accept("AND")) { Func<Member[], object> a = left, b = Term(); left = t => (bool)a(t) && (bool)b(t); }
            return left;
        }

        Func<Member[], object> Term()
        {
            if (Accept("(")) { Func<Member[], object> inner = Condition(); Expect(")"); return inner; }
            Func<Member[], object> left = Value();
            if (Accept("=")) { Func<Member[], object> right = Value(); return t => Equals(left(t)?.ToString(), right(t)?.ToString()); }
            if (Accept(">")) { Func<Member[], object> right = Value(); return t => Convert.ToDouble(left(t)) > Convert.ToDouble(right(t)); }
            throw new FormatException($"Query (token {pos + 1}): a comparison is expected instead of '{Peek}'.");
        }

        Func<Member[], object> Value()
        {
            if (Peek.StartsWith("\"")) { string s = Next()[1..^1]; return t => s; }
            if (Peek != "" && char.IsDigit(Peek[0]) || Peek == "-") { double d = Number(); return t => d; }
            if (Accept("INSTR"))
            {
                Expect("(");
                Func<Member[], object> text = Value();
                Expect(",");
                Func<Member[], object> part = Value();
                Expect(")");
                return t => (double)(((string)text(t)).IndexOf((string)part(t), StringComparison.Ordinal) + 1);
            }
            List<string> path = Path();
            Hierarchy h = FindHierarchy(path);
            Member Current(Member[] t) => t.FirstOrDefault(m => m.Hierarchy == h) ?? h.Default;
            if (!path[^1].Equals("PROPERTIES", StringComparison.OrdinalIgnoreCase)) return t => Current(t).Name;
            Expect("(");
            string property = Next().Trim('"');
            Expect(")");
            return t => cube.Property(Current(t), property);
        }
    }
}
