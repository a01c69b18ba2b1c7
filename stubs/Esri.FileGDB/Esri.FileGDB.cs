// Stand-in for Esri's FileGDB API, which can't be had here: only the members FileGDBEXP calls.
// The writing is handed on to GDAL's OpenFileGDB driver (libgdal from Debian's gdal-bin), so the
// result is a real .gdb folder.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Esri.FileGDB
{
    public enum FieldType { fieldTypeSmallInteger, fieldTypeInteger, fieldTypeSingle, fieldTypeDouble, fieldTypeString, fieldTypeOID, fieldTypeGeometry }
    public enum GeometryType { geometryTypePoint }
    public enum ShapeType { shapePoint, shapePolyline, shapePolygon }

    public class GeometryDef { public GeometryType geometryType; }

    public class FieldDef
    {
        public string Name { get; set; }
        public FieldType Type { get; set; }
        public int Length { get; set; }
        public GeometryDef geometryDef = new GeometryDef();
    }

    public class Geodatabase
    {
        private IntPtr ds;
        private Geodatabase(IntPtr ds) { this.ds = ds; }

        // GDAL wants the folder name to end in .gdb.
        public static Geodatabase Create(string path)
        {
            Gdal.OGRRegisterAll();
            IntPtr driver = Gdal.Check(Gdal.OGRGetDriverByName("OpenFileGDB"));
            return new Geodatabase(Gdal.Check(Gdal.OGR_Dr_CreateDataSource(driver, path, null)));
        }

        public static Geodatabase Open(string path)
        {
            Gdal.OGRRegisterAll();
            return new Geodatabase(Gdal.Check(Gdal.OGROpen(path, 1, IntPtr.Zero)));
        }

        // GDAL finishes writing when the data source is closed.
        public void Close() { Gdal.OGR_DS_Destroy(ds); ds = IntPtr.Zero; }

        // Writes the definition text and makes the table from it, as CreateTable(definition) does.
        public Table CreateTable(string name, FieldDef[] fieldDefs, string configKeyword)
        {
            XElement fields = new XElement("Fields");
            foreach (FieldDef fd in fieldDefs)
                fields.Add(new XElement("Field", new XElement("Name", fd.Name), new XElement("Type", fd.Type), new XElement("Length", fd.Length),
                    fd.Type == FieldType.fieldTypeGeometry ? new XElement("GeometryType", fd.geometryDef.geometryType.ToString().Replace("geometryType", "esriGeometry")) : null));
            return CreateTable(new XElement("DETable", new XElement("Name", name), new XElement("ConfigurationKeyword", configKeyword), fields).ToString());
        }

        /// <summary>
        /// Only the plain, namespace-free XML that the other overload writes can be read here,
        /// while the Esri API takes a full DETable definition in Esri's XML schema.
        /// </summary>
        public Table CreateTable(string definition)
        {
            XElement table = XElement.Parse(definition);
            List<string> options = new List<string> { "CONFIGURATION_KEYWORD=" + (string)table.Element("ConfigurationKeyword") };
            List<XElement> attributes = new List<XElement>();
            int geometryType = Gdal.wkbNone;
            foreach (XElement field in table.Element("Fields").Elements())
            {
                string name = (string)field.Element("Name");
                switch (Enum.Parse<FieldType>((string)field.Element("Type")))
                {
                    case FieldType.fieldTypeGeometry:
                        options.Add("GEOMETRY_NAME=" + name);
                        geometryType = (string)field.Element("GeometryType") switch
                        {
                            "esriGeometryPoint" => Gdal.wkbPoint,
                            "esriGeometryPolyline" => Gdal.wkbMultiLineString,
                            "esriGeometryPolygon" => Gdal.wkbMultiPolygon,
                            _ => Gdal.wkbUnknown
                        };
                        break;
                    case FieldType.fieldTypeOID:
                        options.Add("FID=" + name);
                        break;
                    default:
                        attributes.Add(field);
                        break;
                }
            }
            options.Add(null);
            IntPtr layer = Gdal.Check(Gdal.OGR_DS_CreateLayer(ds, (string)table.Element("Name"), IntPtr.Zero, geometryType, options.ToArray()));
            foreach (XElement field in attributes)
            {
                // OFTInteger 0, OFTReal 2, OFTString 4; subtypes OFSTInt16 2, OFSTFloat32 3.
                (int type, int subType) = Enum.Parse<FieldType>((string)field.Element("Type")) switch
                {
                    FieldType.fieldTypeSmallInteger => (0, 2),
                    FieldType.fieldTypeInteger => (0, 0),
                    FieldType.fieldTypeSingle => (2, 3),
                    FieldType.fieldTypeDouble => (2, 0),
                    _ => (4, 0)
                };
                IntPtr fieldDefn = Gdal.OGR_Fld_Create((string)field.Element("Name"), type);
                Gdal.OGR_Fld_SetSubType(fieldDefn, subType);
                Gdal.OGR_Fld_SetWidth(fieldDefn, (int)field.Element("Length"));
                int err = Gdal.OGR_L_CreateField(layer, fieldDefn, 1);
                Gdal.OGR_Fld_Destroy(fieldDefn);
                Gdal.Check(err);
            }
            return new Table(layer, definition);
        }

        // The path is rooted: "\name".
        public void Delete(string path, string datasetType)
        {
            // The datasetType argument is ignored and the layer is found by name alone, whereas
            // the Esri API uses it to tell what kind of item to delete.
            string name = path.TrimStart('\\');
            int index = Gdal.OGR_DS_GetLayerCount(ds) - 1;
            while (index >= 0 && Marshal.PtrToStringUTF8(Gdal.OGR_L_GetName(Gdal.OGR_DS_GetLayer(ds, index))) != name) index--;
            if (index < 0) throw new ArgumentException("No table " + name);
            Gdal.Check(Gdal.OGR_DS_DeleteLayer(ds, index));
        }

        public void CompactDatabase()
        {
            IntPtr result = Gdal.OGR_DS_ExecuteSQL(ds, "REPACK", IntPtr.Zero, null);
            if (result != IntPtr.Zero) Gdal.OGR_DS_ReleaseResultSet(ds, result);
        }
    }

    public class Table
    {
        private readonly IntPtr layer;
        public string Definition { get; }
        internal Table(IntPtr layer, string definition) { this.layer = layer; Definition = definition; }

        // GDAL has no load-only mode to switch.
        public void LoadOnlyMode(bool value) { }

        public Row CreateRowObject() { return new Row(Gdal.Check(Gdal.OGR_F_Create(Gdal.OGR_L_GetLayerDefn(layer)))); }

        public void Insert(Row row)
        {
            int err = Gdal.OGR_L_CreateFeature(layer, row.feature);
            Gdal.OGR_F_Destroy(row.feature);
            Gdal.Check(err);
        }

        /// <summary>
        /// Close here only flushes the layer, and the handle stays owned by the data source until
        /// Geodatabase.Close. The Esri API's Close closes the table itself.
        /// </summary>
        public void Close() { Gdal.Check(Gdal.OGR_L_SyncToDisk(layer)); }
    }

    public class Row
    {
        internal readonly IntPtr feature;
        internal Row(IntPtr feature) { this.feature = feature; }

        private int Index(string name)
        {
            int index = Gdal.OGR_F_GetFieldIndex(feature, name);
            if (index < 0) throw new ArgumentException("No field " + name);
            return index;
        }

        public void SetGeometry(ShapeBuffer shape) { Gdal.Check(Gdal.OGR_F_SetGeometryDirectly(feature, shape.ToGeometry())); }
        public void SetDouble(string name, double value) { Gdal.OGR_F_SetFieldDouble(feature, Index(name), value); }
        public void SetFloat(string name, float value) { Gdal.OGR_F_SetFieldDouble(feature, Index(name), value); }
        public void SetShort(string name, short value) { Gdal.OGR_F_SetFieldInteger(feature, Index(name), value); }
        public void SetInteger(string name, int value) { Gdal.OGR_F_SetFieldInteger(feature, Index(name), value); }
        public void SetString(string name, string value) { Gdal.OGR_F_SetFieldString(feature, Index(name), value); }
    }

    public class Point
    {
        public double x, y;
        public Point(double x, double y) { this.x = x; this.y = y; }
    }

    public abstract class ShapeBuffer
    {
        internal abstract IntPtr ToGeometry();
    }

    public class PointShapeBuffer : ShapeBuffer
    {
        public Point point { get; set; }
        /// <summary>
        /// Setup does nothing here, while in the Esri API it sets the shape type and allocates the
        /// buffer before the point is filled in.
        /// </summary>
        public void Setup(ShapeType shapeType) { }

        internal override IntPtr ToGeometry()
        {
            IntPtr geometry = Gdal.OGR_G_CreateGeometry(Gdal.wkbPoint);
            Gdal.OGR_G_AddPoint_2D(geometry, point.x, point.y);
            return geometry;
        }
    }

    // As in the shapefile format, Parts[i] is the index in Points of part i's first vertex: a
    // polyline's parts are its lines, a polygon's parts the rings of one polygon.
    public class MultiPartShapeBuffer : ShapeBuffer
    {
        private ShapeType shapeType;
        public Point[] Points { get; set; }
        public int[] Parts { get; set; }

        public void Setup(ShapeType shapeType, int numParts, int numPoints)
        {
            this.shapeType = shapeType;
            Points = new Point[numPoints];
            Parts = new int[numParts];
        }

        // GDAL works extents out itself.
        public void CalculateExtent() { }

        internal override IntPtr ToGeometry()
        {
            bool polygon = shapeType == ShapeType.shapePolygon;
            IntPtr geometry = Gdal.OGR_G_CreateGeometry(polygon ? Gdal.wkbMultiPolygon : Gdal.wkbMultiLineString);
            IntPtr rings = polygon ? Gdal.OGR_G_CreateGeometry(Gdal.wkbPolygon) : IntPtr.Zero;
            for (int p = 0; p < Parts.Length; p++)
            {
                IntPtr part = Gdal.OGR_G_CreateGeometry(polygon ? Gdal.wkbLinearRing : Gdal.wkbLineString);
                int end = p + 1 < Parts.Length ? Parts[p + 1] : Points.Length;
                for (int v = Parts[p]; v < end; v++) Gdal.OGR_G_AddPoint_2D(part, Points[v].x, Points[v].y);
                Gdal.Check(Gdal.OGR_G_AddGeometryDirectly(polygon ? rings : geometry, part));
            }
            if (polygon) Gdal.Check(Gdal.OGR_G_AddGeometryDirectly(geometry, rings));
            return geometry;
        }
    }

    // GDAL's C API, as Debian's libgdal32 has it.
    internal static class Gdal
    {
        private const string Lib = "libgdal.so.32";
        internal const int wkbUnknown = 0, wkbPoint = 1, wkbLineString = 2, wkbPolygon = 3, wkbMultiLineString = 5, wkbMultiPolygon = 6, wkbNone = 100, wkbLinearRing = 101;

        // Where GDAL refuses, throw with its last error message.
        internal static IntPtr Check(IntPtr handle) { if (handle == IntPtr.Zero) Fail(); return handle; }
        internal static void Check(int err) { if (err != 0) Fail(); }
        /// <summary>
        /// Failures throw InvalidOperationException carrying GDAL's message, where the Esri API
        /// throws its own FileGDBException.
        /// </summary>
        private static void Fail() { throw new InvalidOperationException("GDAL: " + Marshal.PtrToStringUTF8(CPLGetLastErrorMsg())); }

        [DllImport(Lib)] internal static extern void OGRRegisterAll();
        [DllImport(Lib)] internal static extern IntPtr OGRGetDriverByName(string name);
        [DllImport(Lib)] internal static extern IntPtr OGR_Dr_CreateDataSource(IntPtr driver, string name, string[] options);
        [DllImport(Lib)] internal static extern IntPtr OGROpen(string name, int update, IntPtr driver);
        [DllImport(Lib)] internal static extern void OGR_DS_Destroy(IntPtr ds);
        [DllImport(Lib)] internal static extern IntPtr OGR_DS_CreateLayer(IntPtr ds, string name, IntPtr srs, int geometryType, string[] options);
        [DllImport(Lib)] internal static extern int OGR_DS_GetLayerCount(IntPtr ds);
        [DllImport(Lib)] internal static extern IntPtr OGR_DS_GetLayer(IntPtr ds, int index);
        [DllImport(Lib)] internal static extern int OGR_DS_DeleteLayer(IntPtr ds, int index);
        [DllImport(Lib)] internal static extern IntPtr OGR_DS_ExecuteSQL(IntPtr ds, string sql, IntPtr spatialFilter, string dialect);
        [DllImport(Lib)] internal static extern void OGR_DS_ReleaseResultSet(IntPtr ds, IntPtr layer);
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetName(IntPtr layer);
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetLayerDefn(IntPtr layer);
        [DllImport(Lib)] internal static extern int OGR_L_CreateField(IntPtr layer, IntPtr field, int approxOK);
        [DllImport(Lib)] internal static extern int OGR_L_CreateFeature(IntPtr layer, IntPtr feature);
        [DllImport(Lib)] internal static extern int OGR_L_SyncToDisk(IntPtr layer);
        [DllImport(Lib)] internal static extern IntPtr OGR_Fld_Create(string name, int type);
        [DllImport(Lib)] internal static extern void OGR_Fld_SetSubType(IntPtr field, int subType);
        [DllImport(Lib)] internal static extern void OGR_Fld_SetWidth(IntPtr field, int width);
        [DllImport(Lib)] internal static extern void OGR_Fld_Destroy(IntPtr field);
        [DllImport(Lib)] internal static extern IntPtr OGR_F_Create(IntPtr featureDefn);
        [DllImport(Lib)] internal static extern void OGR_F_Destroy(IntPtr feature);
        [DllImport(Lib)] internal static extern int OGR_F_GetFieldIndex(IntPtr feature, string name);
        [DllImport(Lib)] internal static extern void OGR_F_SetFieldDouble(IntPtr feature, int index, double value);
        [DllImport(Lib)] internal static extern void OGR_F_SetFieldInteger(IntPtr feature, int index, int value);
        [DllImport(Lib)] internal static extern void OGR_F_SetFieldString(IntPtr feature, int index, string value);
        [DllImport(Lib)] internal static extern int OGR_F_SetGeometryDirectly(IntPtr feature, IntPtr geometry);
        [DllImport(Lib)] internal static extern IntPtr OGR_G_CreateGeometry(int type);
        [DllImport(Lib)] internal static extern void OGR_G_AddPoint_2D(IntPtr geometry, double x, double y);
        [DllImport(Lib)] internal static extern int OGR_G_AddGeometryDirectly(IntPtr geometry, IntPtr part);
        [DllImport(Lib)] internal static extern IntPtr CPLGetLastErrorMsg();
    }
}
