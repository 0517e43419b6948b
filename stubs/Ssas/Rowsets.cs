// Part of the SSAS stand-in (stubs/Ssas), not the real server: the Discover rowsets, computed from the
// catalog, the cube and the sessions, and the two forms of an MDX result (MDDataSet and the flat rowset).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AnalysisServices;

namespace Ssas
{
    public partial class XmlaServer
    {
        XElement Discover(string requestType, Dictionary<string, string> restrictions, Session session)
        {
            string[] columns;
            IEnumerable<object[]> rows;
            string cube = Cube.Name;
            IEnumerable<Hierarchy> hierarchies = Cube.AllHierarchies;
            switch (requestType)
            {
                case "DISCOVER_PROPERTIES":
                    columns = new[] { "PropertyName", "Value" };
                    rows = new[] { new object[] { "Catalog", session.Catalog }, new object[] { "ProviderVersion", Catalog.Version } };
                    break;
                case "DISCOVER_DATASOURCES":
                    columns = new[] { "DataSourceName", "DataSourceInfo" };
                    rows = new[] { new object[] { Catalog.Name, "Data Source=" + Catalog.Name } };
                    break;
                case "DISCOVER_XML_METADATA":
                    columns = new[] { "METADATA" };
                    rows = new[] { new object[] { Server.Serialize(Catalog).ToString() } };
                    break;
                case "DISCOVER_SESSIONS":
                    columns = new[] { "SESSION_ID", "SESSION_USER_NAME", "SESSION_CURRENT_DATABASE", "SESSION_LAST_COMMAND", "SESSION_START_TIME" };
                    rows = sessions.Values.Select(s => new object[] { s.ID, s.User, s.Catalog, s.LastCommand, s.Start });
                    break;
                case "DISCOVER_TRACE_EVENTS":
                    columns = new[] { "SESSION_ID", "EventClass", "TextData" };
                    rows = sessionTraces.SelectMany(t => t.Value.Select(text => new object[] { t.Key, TraceEventClass.QueryBegin.ToString(), text }));
                    break;
                case "MDSCHEMA_CUBES":
                    columns = new[] { "CATALOG_NAME", "CUBE_NAME", "CUBE_SOURCE", "LAST_SCHEMA_UPDATE" };
                    DateTime updated = Catalog.Databases[DatabaseName]?.LastUpdate ?? DateTime.Now;
                    rows = Cube.Hierarchies.Select(h => "$" + h.Dimension).Distinct().Prepend(cube).Select(c => new object[] { DatabaseName, c, (ushort)(c == cube ? 1 : 2), updated });
                    break;
                case "MDSCHEMA_DIMENSIONS":
                    columns = new[] { "CATALOG_NAME", "CUBE_NAME", "DIMENSION_NAME", "DIMENSION_UNIQUE_NAME" };
                    rows = hierarchies.Select(h => h.Dimension).Distinct().Select(d => new object[] { DatabaseName, cube, d, "[" + d + "]" });
                    break;
                case "MDSCHEMA_HIERARCHIES":
                    columns = new[] { "CATALOG_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_NAME", "HIERARCHY_UNIQUE_NAME", "DEFAULT_MEMBER", "HIERARCHY_ORIGIN" };
                    rows = hierarchies.Select(h => new object[] { DatabaseName, cube, "[" + h.Dimension + "]", h.Name, h.UniqueName, h.Default.UniqueName, (ushort)(h.IsMeasures ? 1 : 2) });
                    break;
                case "MDSCHEMA_LEVELS":
                    columns = new[] { "CATALOG_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_UNIQUE_NAME", "LEVEL_NAME", "LEVEL_UNIQUE_NAME", "LEVEL_CAPTION", "LEVEL_NUMBER", "LEVEL_CARDINALITY" };
                    rows = hierarchies.SelectMany(h => (h.IsMeasures ? new[] { h.Default } : new[] { h.All, h.Members[0] }).Select(m => new object[] { DatabaseName, cube,
                        "[" + h.Dimension + "]", h.UniqueName, m.IsAll ? "(All)" : h.LevelName, m.LevelUniqueName, m.IsAll ? "(All)" : h.LevelName, (uint)m.LevelNumber, (uint)(m.IsAll ? 1 : h.Members.Count) }));
                    break;
                case "MDSCHEMA_MEASURES":
                    columns = new[] { "CATALOG_NAME", "CUBE_NAME", "MEASURE_NAME", "MEASURE_UNIQUE_NAME", "MEASURE_AGGREGATOR", "DATA_TYPE", "MEASUREGROUP_NAME" };
                    rows = Cube.Measures.Members.Select(m => new object[] { DatabaseName, cube, m.Name, m.UniqueName, 1, (ushort)5, "Sales" });
                    break;
                case "MDSCHEMA_PROPERTIES":
                    columns = new[] { "CATALOG_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_UNIQUE_NAME", "LEVEL_UNIQUE_NAME", "PROPERTY_NAME", "PROPERTY_TYPE" };
                    // The key attribute of a dimension has the dimension's other attributes as member properties.
                    rows = Cube.Hierarchies.Where(h => Cube.Hierarchies.First(k => k.Dimension == h.Dimension) == h).SelectMany(k => Cube.Hierarchies
                        .Where(p => p.Dimension == k.Dimension && p != k).Select(p => new object[] { DatabaseName, cube, "[" + k.Dimension + "]", k.UniqueName,
                            k.LevelUniqueName, p.Name, (short)1 }));
                    break;
                default:
                    // Any request type other than those above throws here, while SSAS answers many
                    // more schema rowsets.
                    throw new InvalidOperationException("The '" + requestType + "' request type is not supported.");
            }
            return RowsetRoot(columns, rows.Where(r => restrictions.All(x => Matches(columns, r, x.Key, x.Value))).ToList());
        }

        // A restriction keeps the rows whose column equals its value; CUBE_SOURCE is a bit mask.
        static bool Matches(string[] columns, object[] row, string column, string value)
        {
            int i = Array.IndexOf(columns, column);
            if (i < 0 || value == "") return true;
            if (column == "CUBE_SOURCE") return (Convert.ToInt32(row[i]) & int.Parse(value)) != 0;
            return string.Equals(Text(row[i]), value.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        static string Text(object value) => value switch
        {
            null => null,
            DateTime d => XmlConvert.ToString(d, XmlDateTimeSerializationMode.Unspecified),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        static string XsdType(object value) => value switch
        {
            DateTime => "xsd:dateTime", double => "xsd:double", short => "xsd:short",
            ushort => "xsd:unsignedShort", int => "xsd:int", uint => "xsd:unsignedInt", _ => "xsd:string"
        };

        // A rowset with its inline XSD schema; a column's type is that of its first value.
        static XElement RowsetRoot(string[] columns, List<object[]> rows)
        {
            string[] names = columns.Select(c => XmlConvert.EncodeLocalName(c)).ToArray();
            return new XElement(Rowset + "root", new XAttribute(XNamespace.Xmlns + "xsd", Xsd), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XElement(Xsd + "schema", new XAttribute("targetNamespace", Rowset.NamespaceName), new XAttribute(XNamespace.Xmlns + "sql", Sql),
                    new XAttribute("elementFormDefault", "qualified"),
                    new XElement(Xsd + "element", new XAttribute("name", "root"), new XElement(Xsd + "complexType", new XElement(Xsd + "sequence",
                        new XAttribute("minOccurs", 0), new XAttribute("maxOccurs", "unbounded"), new XElement(Xsd + "element", new XAttribute("name", "row"), new XAttribute("type", "row"))))),
                    new XElement(Xsd + "complexType", new XAttribute("name", "row"), new XElement(Xsd + "sequence", columns.Select((c, i) =>
                        new XElement(Xsd + "element", new XAttribute(Sql + "field", c), new XAttribute("name", names[i]),
                            new XAttribute("type", XsdType(rows.Select(r => r[i]).FirstOrDefault(v => v != null))), new XAttribute("minOccurs", 0)))))),
                rows.Select(r => new XElement(Rowset + "row", columns.Select((c, i) => r[i] == null ? null : new XElement(Rowset + names[i], Text(r[i]))))));
        }

        // The flat rowset of a result: the captions of the row tuple's members, then one column per column tuple.
        static XElement Tabular(MdxResult result)
        {
            List<Member[]> cols = result.Axes[0], rowTuples = result.Axes.Count > 1 ? result.Axes[1] : new List<Member[]> { new Member[0] };
            Hierarchy[] rowHierarchies = result.Axes.Count > 1 ? result.AxisHierarchies[1] : new Hierarchy[0];
            string[] columns = rowHierarchies.Select(h => h.LevelUniqueName + ".[MEMBER_CAPTION]")
                .Concat(cols.Select(t => string.Join(".", t.Select(m => m.UniqueName)))).ToArray();
            List<object[]> rows = rowTuples.Select((t, r) => t.Select(m => (object)m.Name)
                .Concat(cols.Select((_, c) => (object)result.Cells[r * cols.Count + c])).ToArray()).ToList();
            return RowsetRoot(columns, rows);
        }

        // A DIMENSION PROPERTIES name: MEMBER_NAME and MEMBER_TYPE of the member's level, or a member property by its full name.
        static (string Element, string Name) PropertyNames(string p, Hierarchy h) => p.Contains("].[")
            ? (XmlConvert.EncodeLocalName(p), p) : (p.Trim('[', ']'), h.LevelUniqueName + "." + p);

        XElement MdDataSet(MdxResult result)
        {
            XNamespace d = MdData;
            XElement MemberElement(Member m, string[] properties) => new XElement(d + "Member", new XAttribute("Hierarchy", m.Hierarchy.UniqueName),
                new XElement(d + "UName", m.UniqueName), new XElement(d + "Caption", m.Name), new XElement(d + "LName", m.LevelUniqueName),
                new XElement(d + "LNum", m.LevelNumber), new XElement(d + "DisplayInfo", m.IsAll ? m.Hierarchy.Members.Count : 0),
                properties.Select(p => new XElement(d + PropertyNames(p, m.Hierarchy).Element, p == "[MEMBER_NAME]" ? m.Name
                    : p == "[MEMBER_TYPE]" ? (m.IsAll ? 2 : 1).ToString() : Cube.Property(m, p.Split("].[")[^1].TrimEnd(']')))));
            static XElement Info(XName n, string name, string type) => new XElement(n, new XAttribute("name", name), type == null ? null : new XAttribute("type", type));
            XElement HierarchyInfo(Hierarchy h, string[] properties) => new XElement(d + "HierarchyInfo", new XAttribute("name", h.UniqueName),
                Info(d + "UName", h.UniqueName + ".[MEMBER_UNIQUE_NAME]", "xsd:string"), Info(d + "Caption", h.UniqueName + ".[MEMBER_CAPTION]", "xsd:string"),
                Info(d + "LName", h.UniqueName + ".[LEVEL_UNIQUE_NAME]", "xsd:string"), Info(d + "LNum", h.UniqueName + ".[LEVEL_NUMBER]", "xsd:int"),
                Info(d + "DisplayInfo", h.UniqueName + ".[DISPLAY_INFO]", "xsd:unsignedInt"),
                properties.Select(p => Info(d + PropertyNames(p, h).Element, PropertyNames(p, h).Name, "xsd:string")));

            List<XElement> axesInfo = result.AxisHierarchies.Select((hs, i) => new XElement(d + "AxisInfo", new XAttribute("name", "Axis" + i),
                hs.Select(h => HierarchyInfo(h, result.AxisProperties[i])))).ToList();
            axesInfo.Add(new XElement(d + "AxisInfo", new XAttribute("name", "SlicerAxis"), result.Slicer.Select(m => HierarchyInfo(m.Hierarchy, new string[0]))));
            List<XElement> axes = result.Axes.Select((a, i) => new XElement(d + "Axis", new XAttribute("name", "Axis" + i), new XElement(d + "Tuples",
                a.Select(t => new XElement(d + "Tuple", t.Select(m => MemberElement(m, result.AxisProperties[i]))))))).ToList();
            axes.Add(new XElement(d + "Axis", new XAttribute("name", "SlicerAxis"), new XElement(d + "Tuples", new XElement(d + "Tuple", result.Slicer.Select(m => MemberElement(m, new string[0]))))));
            DateTime now = DateTime.Now;
            return new XElement(d + "root", new XAttribute(XNamespace.Xmlns + "xsd", Xsd), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XElement(d + "OlapInfo",
                    new XElement(d + "CubeInfo", new XElement(d + "Cube", new XElement(d + "CubeName", Cube.Name),
                        new XElement(Engine + "LastDataUpdate", XmlConvert.ToString(now, XmlDateTimeSerializationMode.Unspecified)),
                        new XElement(Engine + "LastSchemaUpdate", XmlConvert.ToString(now, XmlDateTimeSerializationMode.Unspecified)))),
                    new XElement(d + "AxesInfo", axesInfo),
                    new XElement(d + "CellInfo", Info(d + "Value", "VALUE", null), Info(d + "FmtValue", "FORMATTED_VALUE", null))),
                new XElement(d + "Axes", axes),
                new XElement(d + "CellData", result.Cells.Select((v, i) => v == null ? null : new XElement(d + "Cell", new XAttribute("CellOrdinal", i),
                    new XElement(d + "Value", new XAttribute(Xsi + "type", "xsd:double"), Text(v.Value)), new XElement(d + "FmtValue", Text(v.Value))))));
        }
    }
}
