// Replacement for AMO (Microsoft.AnalysisServices), not the real library: the object model, with only the
// types and members that the parts call. The SSAS stand-in (stubs/Ssas) keeps its catalog in these same
// classes, and objects travel between the two serialized with XmlSerializer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Microsoft.AnalysisServices
{
    public class ModelComponent
    {
        public string ID, Name;
        [XmlIgnore] public object Owner;

        // The collection of `owner` that holds objects of the type named `typeName` (Database: Databases).
        public static IList Children(object owner, string typeName) => (IList)owner.GetType().GetProperty(typeName + "s").GetValue(owner);

        internal Server Server => Owner as Server ?? (Owner as ModelComponent)?.Server;

        // The ID elements that name this object from the server down, as XMLA's Object element holds them.
        internal IEnumerable<XElement> Path() => (Owner is ModelComponent o ? o.Path() : Enumerable.Empty<XElement>())
            .Append(new XElement(Server.Engine + GetType().Name + "ID", ID));
    }

    public class ModelCollection<T> : Collection<T> where T : ModelComponent, new()
    {
        readonly object owner;
        public ModelCollection() { }
        public ModelCollection(object owner) { this.owner = owner; }

        // An object added under an ID that is already there takes its place.
        protected override void InsertItem(int index, T item)
        {
            item.Owner = owner;
            // Unlike AMO, whose collections throw when an ID is already in use, this stub finds
            // the old object by ID and removes it, then inserts the new one at the old one's
            // index. So Add, which passes index Count, puts a replacement at the old position
            // rather than at the end.
            T old = this[item.ID];
            if (old != null) { index = IndexOf(old); RemoveAt(index); }
            base.InsertItem(index, item);
        }

        public T Add(string name) => Add(name, name);
        public T Add(string name, string id) { T item = new T { Name = name, ID = id }; Add(item); return item; }
        public T FindByName(string name) => this.FirstOrDefault(item => item.Name == name);
        public T this[string id] => this.FirstOrDefault(item => item.ID == id);
    }

    public class MajorObject : ModelComponent
    {
        // Sends the object with all it holds; the server puts it in place of one with the same ID.
        public void Update() => Server.Execute(new XElement(Server.Engine + "Create", new XAttribute("AllowOverwrite", true),
            new XElement(Server.Engine + "ParentObject", (Owner as ModelComponent)?.Path()),
            new XElement(Server.Engine + "ObjectDefinition", Server.Serialize(this))));

        /// <summary>
        /// The options are ignored, so this always sends the whole object with everything it holds,
        /// just as Update() does. In AMO, UpdateOptions.Default leaves out dependent major objects
        /// and only ExpandFull takes them along.
        /// </summary>
        public void Update(UpdateOptions options) => Update();

        public void Drop() => Drop(DropOptions.Default);

        public void Drop(DropOptions options)
        {
            try
            {
                Server.Execute(new XElement(Server.Engine + "Delete", new XElement(Server.Engine + "Object", Path())));
            }
            catch (Exception) when (options == DropOptions.IgnoreFailures) { }
            Children(Owner, GetType().Name).Remove(this);
        }
    }

    public class ProcessableMajorObject : MajorObject
    {
        public bool Processed;

        /// <summary>
        /// In AMO, Process() with no argument processes with ProcessDefault; this stub always asks
        /// for ProcessFull.
        /// </summary>
        public void Process() => Server.Execute(new XElement(Server.Engine + "Process",
            new XElement(Server.Engine + "Type", "ProcessFull"), new XElement(Server.Engine + "Object", Path())));
    }

    public class Database : ProcessableMajorObject
    {
        public DateTime LastUpdate;
        public ModelCollection<Role> Roles { get; }
        public ModelCollection<DatabasePermission> DatabasePermissions { get; }
        public ModelCollection<DataSource> DataSources { get; }
        public ModelCollection<DataSourceView> DataSourceViews { get; }
        public ModelCollection<Dimension> Dimensions { get; }
        public ModelCollection<Cube> Cubes { get; }
        public ModelCollection<MiningStructure> MiningStructures { get; }

        public Database()
        {
            Roles = new(this); DatabasePermissions = new(this); DataSources = new(this); DataSourceViews = new(this);
            Dimensions = new(this); Cubes = new(this); MiningStructures = new(this);
        }

        public void Backup(BackupInfo info) => Server.Execute(new XElement(Server.Engine + "Backup",
            new XElement(Server.Engine + "Object", Path()), new XElement(Server.Engine + "File", info.File),
            new XElement(Server.Engine + "Password", info.Password)));
    }

    public class BackupInfo { public string File, Password; }

    public class RestoreInfo { public string File, DatabaseName, Password; public bool AllowOverwrite; }

    public class Role : MajorObject { public List<RoleMember> Members = new(); }

    public class RoleMember
    {
        public string Name;
        public RoleMember() { }
        public RoleMember(string name) { Name = name; }
    }

    // A permission's ID is the ID of the role it is for.
    public class Permission : MajorObject { public ReadAccess Read; }

    public class DatabasePermission : Permission { }

    public class CubePermission : Permission { }

    public class DimensionPermission : Permission
    {
        public ModelCollection<AttributePermission> AttributePermissions { get; }
        public DimensionPermission() { AttributePermissions = new(this); }
    }

    // Its ID is the ID of the attribute it is for.
    public class AttributePermission : ModelComponent { public string AllowedSet; }

    public class DataSource : MajorObject { public string ConnectionString; }

    public class DataSourceView : MajorObject
    {
        public string DataSourceID;
        public DataSet Schema;
    }

    [XmlInclude(typeof(DataSourceViewBinding)), XmlInclude(typeof(QueryBinding))]
    public class Binding { }

    public class DataSourceViewBinding : Binding
    {
        public string DataSourceViewID;
        public DataSourceViewBinding() { }
        public DataSourceViewBinding(string dataSourceViewID) { DataSourceViewID = dataSourceViewID; }
    }

    public class QueryBinding : Binding
    {
        public string DataSourceID, QueryDefinition;
        public QueryBinding() { }
        public QueryBinding(string dataSourceID, string queryDefinition) { DataSourceID = dataSourceID; QueryDefinition = queryDefinition; }
    }

    public class DataItem
    {
        public string TableID, ColumnID;
        public OleDbType DataType = OleDbType.WChar;
        public DataItem() { }
        public DataItem(string tableID, string columnID) { TableID = tableID; ColumnID = columnID; }
        public DataItem(string tableID, string columnID, OleDbType dataType) : this(tableID, columnID) { DataType = dataType; }
    }

    public class DataItemCollection : List<DataItem>
    {
        public DataItem Add(string tableID, string columnID, OleDbType dataType)
        {
            DataItem item = new DataItem(tableID, columnID, dataType);
            Add(item);
            return item;
        }
    }

    public class Dimension : ProcessableMajorObject
    {
        public DimensionType Type;
        public Binding Source;
        public DimensionStorageMode StorageMode;
        public ModelCollection<DimensionAttribute> Attributes { get; }
        public ModelCollection<DimensionPermission> DimensionPermissions { get; }
        public Dimension() { Attributes = new(this); DimensionPermissions = new(this); }
    }

    public class DimensionAttribute : ModelComponent
    {
        public AttributeUsage Usage;
        public DataItemCollection KeyColumns { get; } = new();
        public DataItem NameColumn;
    }

    public class Cube : ProcessableMajorObject
    {
        public Binding Source;
        public StorageMode StorageMode;
        public ModelCollection<CubeDimension> Dimensions { get; }
        public ModelCollection<MeasureGroup> MeasureGroups { get; }
        public ModelCollection<CubePermission> CubePermissions { get; }
        public Cube() { Dimensions = new(this); MeasureGroups = new(this); CubePermissions = new(this); }
        public Database Parent => (Database)Owner;
    }

    // Its ID is the ID of the database dimension it uses.
    public class CubeDimension : ModelComponent
    {
        public Dimension Dimension => ((Cube)Owner).Parent.Dimensions[ID];
    }

    public class MeasureGroup : ProcessableMajorObject
    {
        public StorageMode StorageMode;
        public ModelCollection<Measure> Measures { get; }
        public ModelCollection<RegularMeasureGroupDimension> Dimensions { get; }
        public ModelCollection<Partition> Partitions { get; }
        public MeasureGroup() { Measures = new(this); Dimensions = new(this); Partitions = new(this); }
    }

    public class Measure : ModelComponent
    {
        public AggregationFunction AggregateFunction;
        public DataItem Source;
    }

    // Its ID is the ID of the cube dimension it links.
    public class RegularMeasureGroupDimension : ModelComponent
    {
        public ModelCollection<MeasureGroupAttribute> Attributes { get; }
        public RegularMeasureGroupDimension() { Attributes = new(this); }
    }

    // Its ID is the ID of the dimension attribute it links.
    public class MeasureGroupAttribute : ModelComponent
    {
        public MeasureGroupAttributeType Type;
        public DataItemCollection KeyColumns { get; } = new();
    }

    public class Partition : ProcessableMajorObject
    {
        public StorageMode StorageMode;
        public Binding Source;
    }

    public class MiningStructure : ProcessableMajorObject
    {
        public Binding Source;
        public string CaseTableName;
        public ModelCollection<ScalarMiningStructureColumn> Columns { get; }
        public ModelCollection<MiningModel> MiningModels { get; }
        public MiningStructure() { Columns = new(this); MiningModels = new(this); }
    }

    public class ScalarMiningStructureColumn : ModelComponent
    {
        public bool IsKey;
        public string Content;
        public DataItemCollection KeyColumns { get; } = new();
        public ScalarMiningStructureColumn() { }
        public ScalarMiningStructureColumn(string name) { Name = ID = name; }
    }

    public class MiningModel : ProcessableMajorObject
    {
        public string Algorithm;
        public List<AlgorithmParameter> AlgorithmParameters = new();
        public ModelCollection<MiningModelColumn> Columns { get; }
        public MiningModel() { Columns = new(this); }
    }

    public class AlgorithmParameter { public string Name; public object Value; }

    public static class AlgorithmParameters
    {
        public static void Add(this List<AlgorithmParameter> parameters, string name, object value) =>
            parameters.Add(new AlgorithmParameter { Name = name, Value = value });
    }

    public class MiningModelColumn : ModelComponent
    {
        public string SourceColumnID, Usage;
        public MiningModelColumn() { }
        public MiningModelColumn(string name, string id) { Name = name; ID = id; }
    }

    public enum ReadAccess { None, Allowed }
    public enum DropOptions { Default, IgnoreFailures }
    public enum UpdateOptions { Default, ExpandFull }
    public enum DimensionType { Regular }
    public enum DimensionStorageMode { Molap }
    public enum StorageMode { Molap }
    public enum AttributeUsage { Regular, Key }
    public enum AggregationFunction { Sum }
    public enum MeasureGroupAttributeType { Regular, Granularity }
}
