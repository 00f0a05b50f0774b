// Stand-in for the ArcObjects Geodatabase, DataSourcesFile and DataSourcesGDB namespaces, not the
// library: only the members that this program calls. A workspace is a folder whose shapefiles are
// its feature classes and whose subfolders are its feature datasets; a file geodatabase is such a
// folder whose name ends in .gdb. Shapefiles are read and written through NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;

namespace ESRI.ArcGIS.Geodatabase {
    public enum esriDatasetType { esriDTFeatureDataset, esriDTFeatureClass }

    public enum esriWorkspaceType { esriFileSystemWorkspace, esriLocalDatabaseWorkspace }

    public enum esriFieldType { esriFieldTypeInteger, esriFieldTypeDouble, esriFieldTypeString, esriFieldTypeOID, esriFieldTypeGeometry }

    public interface IWorkspace {
        string PathName { get; }
        esriWorkspaceType Type { get; }
        IEnumDatasetName get_DatasetNames(esriDatasetType datasetType);
    }

    public interface IWorkspace2 {
        bool get_NameExists(esriDatasetType datasetType, string name);
    }

    public interface IFeatureWorkspace {
        IFeatureClass OpenFeatureClass(string name);
        IFeatureDataset OpenFeatureDataset(string name);
        IFeatureDataset CreateFeatureDataset(string name, ISpatialReference spatialReference);
    }

    public interface IWorkspaceFactory2 {
        bool IsWorkspace(string fileName);
        IWorkspace OpenFromFile(string fileName, int hWnd);
    }

    public interface IEnumDatasetName {
        IDatasetName Next();
    }

    public interface IDatasetName {
        string Name { get; }
    }

    public interface IFeatureClassName {
        esriGeometryType ShapeType { get; }
    }

    public interface IFeatureDatasetName {
        IEnumDatasetName FeatureClassNames { get; }
    }

    public interface IDataset {
        string Name { get; }
        string BrowseName { get; }
        IWorkspace Workspace { get; }
    }

    public interface IFeatureDataset {
        IFeatureClass CreateFeatureClass(string name, IFields fields, object clsid, object extClsid, object featureType, string shapeFieldName, string configKeyword);
    }

    public interface IQueryFilter {
        string WhereClause { get; set; }
    }

    public interface IField {
        string Name { get; }
        esriFieldType Type { get; }
        bool Editable { get; }
    }

    public interface IFields {
        int FieldCount { get; }
        IField get_Field(int index);
    }

    public interface IFeatureClass {
        esriGeometryType ShapeType { get; }
        IFields Fields { get; }
        string ShapeFieldName { get; }
        object CLSID { get; }
        object EXTCLSID { get; }
        object FeatureType { get; }
        int FindField(string name);
        IFeatureCursor Search(IQueryFilter filter, bool recycling);
        IFeatureCursor Update(IQueryFilter filter, bool recycling);
        IFeatureCursor Insert(bool useBuffering);
        IFeatureBuffer CreateFeatureBuffer();
    }

    public interface IFeatureCursor {
        IFeature NextFeature();
        int FindField(string name);
        object InsertFeature(IFeatureBuffer buffer);
    }

    public interface IFeatureBuffer {
        IFields Fields { get; }
        IGeometry Shape { get; set; }
        object get_Value(int index);
        void set_Value(int index, object value);
    }

    public interface IFeature : IFeatureBuffer {
        IGeometry ShapeCopy { get; }
        void Store();
    }

    public class QueryFilterClass : IQueryFilter {
        public string WhereClause { get; set; }
    }

    public class Workspace : IWorkspace, IWorkspace2, IFeatureWorkspace {
        public Workspace(string path, esriWorkspaceType type) {
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException("No workspace at " + path);
            PathName = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            Type = type;
        }

        public string PathName { get; }
        public esriWorkspaceType Type { get; }

        /// <summary>Feature classes of the folder itself; feature datasets of a geodatabase only.</summary>
        public IEnumDatasetName get_DatasetNames(esriDatasetType datasetType) {
            if (datasetType == esriDatasetType.esriDTFeatureClass)
                return ClassNames(PathName);
            IEnumerable<string> folders = Type == esriWorkspaceType.esriLocalDatabaseWorkspace ? Directory.GetDirectories(PathName) : new string[0];
            return new EnumDatasetName(folders.Order().Select(folder => new DatasetName(this, folder)));
        }

        internal IEnumDatasetName ClassNames(string folder) {
            return new EnumDatasetName(Directory.GetFiles(folder, "*.shp").Order().Select(file => new DatasetName(this, file)));
        }

        /// <summary>The shapefile of a class in the folder or in one of its feature datasets.</summary>
        private string find(string name) {
            return Directory.GetDirectories(PathName).Prepend(PathName).Select(folder => Path.Combine(folder, name + ".shp")).FirstOrDefault(File.Exists);
        }

        public bool get_NameExists(esriDatasetType datasetType, string name) {
            if (datasetType == esriDatasetType.esriDTFeatureDataset)
                return Directory.Exists(Path.Combine(PathName, name));
            return find(name) != null;
        }

        public IFeatureClass OpenFeatureClass(string name) {
            return FeatureClass.Open(this, find(name) ?? throw new FileNotFoundException("No feature class " + name + " in " + PathName));
        }

        /// <summary>The dataset's spatial reference is read back from the .prj of a class inside it.</summary>
        public IFeatureDataset OpenFeatureDataset(string name) {
            string folder = Path.Combine(PathName, name);
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("No feature dataset " + name + " in " + PathName);
            // A dataset folder with no shapefile yet has no .prj, so it opens with a null
            // projection, and classes created through it get none. A real ArcObjects feature
            // dataset keeps its own spatial reference even when empty.
            return new FeatureDataset(this, folder, Directory.GetFiles(folder, "*.prj").Select(File.ReadAllText).FirstOrDefault());
        }

        public IFeatureDataset CreateFeatureDataset(string name, ISpatialReference spatialReference) {
            DirectoryInfo folder = Directory.CreateDirectory(Path.Combine(PathName, name));
            return new FeatureDataset(this, folder.FullName, spatialReference?.CoordinateSystem.WKT);
        }
    }

    public class FeatureDataset : IFeatureDataset {
        private readonly IWorkspace workspace;
        private readonly string folder;
        private readonly string projection;

        public FeatureDataset(IWorkspace workspace, string folder, string projection) {
            this.workspace = workspace;
            this.folder = folder;
            this.projection = projection;
        }

        /// <summary>Writes an empty shapefile, with the dataset's spatial reference as its .prj.</summary>
        public IFeatureClass CreateFeatureClass(string name, IFields fields, object clsid, object extClsid, object featureType, string shapeFieldName, string configKeyword) {
            // clsid, extClsid, featureType, shapeFieldName and configKeyword are ignored here, and
            // the shape field is always "Shape". ArcObjects builds the class from these arguments.
            FeatureClass featureClass = new FeatureClass(workspace, Path.Combine(folder, name + ".shp"), (Fields)fields, projection);
            featureClass.Write();
            return featureClass;
        }
    }

    public class DatasetName : IDatasetName, IFeatureClassName, IFeatureDatasetName, IName {
        private readonly Workspace workspace;
        private readonly string path;

        public DatasetName(Workspace workspace, string path) {
            this.workspace = workspace;
            this.path = path;
        }

        public string Name {
            get { return Path.GetFileNameWithoutExtension(path); }
        }

        public esriGeometryType ShapeType {
            get { return FeatureClass.GeometryType(Shapefile.GetShapeType(path)); }
        }

        public IEnumDatasetName FeatureClassNames {
            get { return workspace.ClassNames(path); }
        }

        public object Open() {
            return FeatureClass.Open(workspace, path);
        }
    }

    public class EnumDatasetName : IEnumDatasetName {
        private readonly IEnumerator<IDatasetName> names;

        public EnumDatasetName(IEnumerable<IDatasetName> names) {
            this.names = names.GetEnumerator();
        }

        public IDatasetName Next() {
            return names.MoveNext() ? names.Current : null;
        }
    }

    public class Field : IField {
        public Field(string name, esriFieldType type, DbfField dbf) {
            Name = name;
            Type = type;
            Dbf = dbf;
        }

        public string Name { get; }
        public esriFieldType Type { get; }
        public DbfField Dbf { get; }

        public bool Editable {
            get { return Type != esriFieldType.esriFieldTypeOID; }
        }
    }

    /// <summary>The object id (index 0), "Shape" (index 1), then the .dbf fields.</summary>
    public class Fields : IFields, IClone {
        private readonly List<Field> fields;

        public Fields(ShapeType shapeType, IEnumerable<DbfField> dbfFields) {
            ShapeType = shapeType;
            fields = new List<Field> { new Field("FID", esriFieldType.esriFieldTypeOID, null), new Field("Shape", esriFieldType.esriFieldTypeGeometry, null) };
            foreach (DbfField field in dbfFields) {
                bool number = field.FieldType == DbfType.Numeric || field.FieldType == DbfType.Float;
                esriFieldType type = !number ? esriFieldType.esriFieldTypeString : field.NumericScale == 0 ? esriFieldType.esriFieldTypeInteger : esriFieldType.esriFieldTypeDouble;
                fields.Add(new Field(field.Name, type, field));
            }
        }

        public ShapeType ShapeType { get; }

        public int FieldCount {
            get { return fields.Count; }
        }

        public IField get_Field(int index) {
            return fields[index];
        }

        public DbfField[] DbfFields {
            get { return fields.Skip(2).Select(each => each.Dbf).ToArray(); }
        }

        public IClone Clone() {
            return new Fields(ShapeType, DbfFields);
        }
    }

    /// <summary>A shapefile, held in memory; inserts and stores write it back whole.</summary>
    public class FeatureClass : IFeatureClass, IDataset {
        private readonly string path;
        private readonly string projection;
        private readonly Fields fields;
        private readonly List<Feature> features = new List<Feature>();

        public FeatureClass(IWorkspace workspace, string path, Fields fields, string projection) {
            Workspace = workspace;
            this.path = path;
            this.fields = fields;
            this.projection = projection;
        }

        public static FeatureClass Open(IWorkspace workspace, string path) {
            using (ShapefileReader reader = Shapefile.OpenRead(path)) {
                FeatureClass featureClass = new FeatureClass(workspace, path, new Fields(reader.ShapeType, reader.Fields), reader.Projection);
                while (reader.Read()) {
                    Feature feature = new Feature(featureClass);
                    feature.Shape = PointCollection.FromShape(reader.Geometry);
                    for (int i = 0; i < reader.Fields.Count; i++)
                        feature.set_Value(i + 2, reader.Fields[i].Value ?? DBNull.Value);
                    featureClass.add(feature);
                }
                return featureClass;
            }
        }

        internal void Write() {
            ShapefileWriterOptions options = new ShapefileWriterOptions(fields.ShapeType, fields.DbfFields);
            options.Projection = projection;
            using (ShapefileWriter writer = Shapefile.OpenWrite(path, options)) {
                foreach (Feature feature in features) {
                    writer.Geometry = PointCollection.ToShape(feature.Shape);
                    for (int i = 0; i < writer.Fields.Count; i++) {
                        object value = feature.get_Value(i + 2);
                        writer.Fields[i].Value = value is DBNull ? null : value;
                    }
                    writer.Write();
                }
            }
        }

        private object add(Feature feature) {
            feature.set_Value(0, features.Count);
            features.Add(feature);
            return feature.get_Value(0);
        }

        /// <summary>Appends a copy of the buffer and writes the shapefile.</summary>
        internal object Insert(IFeatureBuffer buffer) {
            Feature feature = new Feature(this);
            for (int i = 2; i < fields.FieldCount; i++)
                feature.set_Value(i, buffer.get_Value(i));
            feature.Shape = (IGeometry)((IClone)buffer.Shape).Clone();
            object id = add(feature);
            Write();
            return id;
        }

        public string Name {
            get { return Path.GetFileNameWithoutExtension(path); }
        }

        public string BrowseName {
            get { return Name; }
        }

        public IWorkspace Workspace { get; }

        public esriGeometryType ShapeType {
            get { return GeometryType(fields.ShapeType); }
        }

        public static esriGeometryType GeometryType(ShapeType shapeType) {
            if (shapeType.IsPoint())
                return esriGeometryType.esriGeometryPoint;
            if (shapeType.IsPolyLine())
                return esriGeometryType.esriGeometryPolyline;
            return shapeType.IsPolygon() ? esriGeometryType.esriGeometryPolygon : esriGeometryType.esriGeometryNull;
        }

        public IFields Fields {
            get { return fields; }
        }

        public string ShapeFieldName {
            get { return "Shape"; }
        }

        /// <summary>
        /// These three give null here. In ArcObjects, CLSID and EXTCLSID return UIDs and
        /// FeatureType returns an esriFeatureType value; CreateFeatureClass in this stub ignores
        /// such arguments anyway.
        /// </summary>
        public object CLSID {
            get { return null; }
        }

        public object EXTCLSID {
            get { return null; }
        }

        public object FeatureType {
            get { return null; }
        }

        public int FindField(string name) {
            for (int i = 0; i < fields.FieldCount; i++) {
                if (String.Equals(fields.get_Field(i).Name, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Every feature for no filter; otherwise those where "FIELD" = 'value' holds, with '' for
        /// a quote inside the value, the only clause that this program builds.
        /// </summary>
        public IFeatureCursor Search(IQueryFilter filter, bool recycling) {
            if (filter == null)
                return new FeatureCursor(this, features);
            Match clause = Regex.Match(filter.WhereClause, "^\"(.*)\" = '(.*)'$", RegexOptions.Singleline);
            int index = FindField(clause.Groups[1].Value);
            if (!clause.Success || index < 0)
                throw new ArgumentException("Invalid where clause: " + filter.WhereClause);
            string value = clause.Groups[2].Value.Replace("''", "'");
            // The cursor hands out the class's own Feature objects and ignores recycling. A value
            // set on a feature without Store is therefore seen by later searches here, whereas
            // ArcObjects builds each cursor's rows afresh from the stored table.
            return new FeatureCursor(this, features.Where(feature => Convert.ToString(feature.get_Value(index), CultureInfo.InvariantCulture) == value));
        }

        /// <summary>
        /// The update cursor here is just the search cursor: it has no UpdateFeature or
        /// DeleteFeature, and changes reach disk only through Feature.Store.
        /// </summary>
        public IFeatureCursor Update(IQueryFilter filter, bool recycling) {
            return Search(filter, recycling);
        }

        /// <summary>
        /// useBuffering is ignored. Each InsertFeature rewrites the shapefile at once, while a
        /// buffered ArcObjects insert cursor may hold rows until Flush.
        /// </summary>
        public IFeatureCursor Insert(bool useBuffering) {
            return new FeatureCursor(this, new Feature[0]);
        }

        public IFeatureBuffer CreateFeatureBuffer() {
            return new Feature(this);
        }
    }

    public class FeatureCursor : IFeatureCursor {
        private readonly FeatureClass featureClass;
        private readonly IEnumerator<Feature> features;

        public FeatureCursor(FeatureClass featureClass, IEnumerable<Feature> features) {
            this.featureClass = featureClass;
            this.features = features.GetEnumerator();
        }

        public IFeature NextFeature() {
            return features.MoveNext() ? features.Current : null;
        }

        public int FindField(string name) {
            return featureClass.FindField(name);
        }

        public object InsertFeature(IFeatureBuffer buffer) {
            return featureClass.Insert(buffer);
        }
    }

    /// <summary>A feature, or a buffer for one; Store writes its class.</summary>
    public class Feature : IFeature {
        private readonly FeatureClass featureClass;
        private readonly object[] values;

        public Feature(FeatureClass featureClass) {
            this.featureClass = featureClass;
            values = new object[featureClass.Fields.FieldCount];
        }

        public IFields Fields {
            get { return featureClass.Fields; }
        }

        public IGeometry Shape {
            get { return (IGeometry)values[1]; }
            set { values[1] = value; }
        }

        public IGeometry ShapeCopy {
            get { return (IGeometry)((IClone)Shape).Clone(); }
        }

        public object get_Value(int index) {
            return values[index];
        }

        public void set_Value(int index, object value) {
            values[index] = value;
        }

        /// <summary>
        /// Rewrites the whole shapefile with every feature of the class, whereas ArcObjects Store
        /// saves only this one row.
        /// </summary>
        public void Store() {
            featureClass.Write();
        }
    }
}

namespace ESRI.ArcGIS.DataSourcesFile {
    using ESRI.ArcGIS.Geodatabase;

    /// <summary>Opens a folder of shapefiles.</summary>
    public class ShapefileWorkspaceFactoryClass : IWorkspaceFactory2 {
        public bool IsWorkspace(string fileName) {
            return Directory.Exists(fileName);
        }

        public IWorkspace OpenFromFile(string fileName, int hWnd) {
            return new Workspace(fileName, esriWorkspaceType.esriFileSystemWorkspace);
        }
    }
}

namespace ESRI.ArcGIS.DataSourcesGDB {
    using ESRI.ArcGIS.Geodatabase;

    /// <summary>Opens a folder whose name ends in .gdb as a file geodatabase.</summary>
    public class FileGDBWorkspaceFactoryClass : IWorkspaceFactory2 {
        public bool IsWorkspace(string fileName) {
            return Directory.Exists(fileName) && fileName.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase);
        }

        public IWorkspace OpenFromFile(string fileName, int hWnd) {
            return new Workspace(fileName, esriWorkspaceType.esriLocalDatabaseWorkspace);
        }
    }
}
