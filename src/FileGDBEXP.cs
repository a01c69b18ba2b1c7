/*
 * Converts a DataSet, saved as an XSD schema plus an XML file, into a file geodatabase with one
 * table per row of the "_ALLPRJ_" list and geometry taken from the shared "_ALLPTS_" coordinate
 * table. For each layer, Main builds field definitions from the layer table's columns and creates
 * a throwaway table to get a generated XML definition. It then rewrites that definition's geometry
 * type and name, and creates the real table from the edited text. Rows are bulk-inserted with a
 * point, a single-part polyline or a single-part polygon built from a coordinate range, and
 * CopyDataFields copies their attributes. The throwaway tables are deleted and the database is
 * compacted after the geodatabase is closed and reopened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Esri.FileGDB;
using System.IO;

class FileGDBEXP
{
    /// <summary>
    /// args[0] is the path stem of the .xsd/.xml pair and args[1] is the geodatabase folder; with
    /// fewer than two arguments nothing is done and the process still exits with code 0.
    /// </summary>
    static void Main(string[] args)
    {
        if (args.Length > 1)
        {            
            DateTime StartTime = DateTime.Now;   
            Console.Write("DS> Writing Content ... ");
            
            string DSName = args[0];
            string gdbname = args[1];
            DataSet ds = new DataSet();
            string XSDIN = DSName + ".xsd";
            string XMLIN = DSName + ".xml";

            // The schema is read before the data so that column types come from the XSD; these
            // types drive both the field mapping below and CopyDataFields.
            ds.ReadXmlSchema(XSDIN);
            ds.ReadXml(XMLIN);
            
            // Any folder already at the target path is removed with all its content, so Create
            // starts from an empty path.
            if ( Directory.Exists(gdbname) ) { Directory.Delete(gdbname,true); }

            // Collects every throwaway table name in creation order; the cleanup after the layer
            // loop deletes the tables by this list.
            List<string> DeletedName = new List<string>();

            Geodatabase gdb = Geodatabase.Create(gdbname);

            // Do the table Creation Routine
            DataTable layers = ds.Tables["_ALLPRJ_"];
            DataTable points = ds.Tables["_ALLPTS_"];

            // Each layer row names, in TblNam, a table of this DataSet holding one record per
            // feature, and, in ShpTyp, its geometry kind.
            foreach (DataRow DSLay in layers.Rows)
            {
                // Confirmed Table Field Name
                string Tabl = StringCast(DSLay["TblNam"]);
                DataTable Dtabl = ds.Tables[Tabl];
                string Shap = StringCast(DSLay["ShpTyp"]);

                // Create new FieldDef Name
                List<FieldDef> fielddefs = new List<FieldDef>();

                // The geometry field is declared as a point here; the real type is patched into
                // the generated definition text once the table exists.
                FieldDef shapeFD = new FieldDef();                
                shapeFD.Name = "Shape";
                shapeFD.Type = FieldType.fieldTypeGeometry;
                shapeFD.geometryDef.geometryType = GeometryType.geometryTypePoint;
                fielddefs.Add(shapeFD);

                FieldDef objidFD = new FieldDef();
                objidFD.Name = "OBJECTID";
                objidFD.Type = FieldType.fieldTypeOID;
                fielddefs.Add(objidFD);                              

                foreach (DataColumn DCol in Dtabl.Columns)
                {
                    // Columns whose names start with "_", such as _CRDBEG_ and _CRDEND_, are
                    // coordinate links and do not become fields.
                    if (!DCol.ColumnName.StartsWith("_"))
                    {                       
                        FieldDef field = new FieldDef();
                        field.Name = DCol.ColumnName;
                        switch (DCol.DataType.ToString())
                        {
                            case "System.Double":
                                field.Type = FieldType.fieldTypeDouble;
                                break;
                            case "System.Int16":
                                field.Type = FieldType.fieldTypeSmallInteger;
                                break;
                            case "System.Int32":
                                field.Type = FieldType.fieldTypeInteger;
                                break;
                            case "System.Single":
                                field.Type = FieldType.fieldTypeSingle;
                                break;
                            case "System.String":
                                field.Type = FieldType.fieldTypeString;
                                // String width is the longest non-null value in the column over
                                // all rows; e.g. values "ab", null and "abcd" give Length 4, and a
                                // column with only nulls or no rows gives 0.
                                int MaxCnt = 0;
                                object AssignO = null;
                                foreach (DataRow DRow in Dtabl.Rows)
                                {
                                    AssignO = DRow[DCol.ColumnName];
                                    if (!Convert.IsDBNull(AssignO))
                                    {
                                        MaxCnt = Math.Max(MaxCnt, StringCast(AssignO).Length);
                                    }
                                }
                                field.Length = MaxCnt;
                                break;
                        }
                        fielddefs.Add(field);
                    }
                }

                // Setup Table name for Geometry specific Type
                string ShapTypStr = "";
                // Any other ShpTyp leaves ShapTypStr empty, and the insert switch below adds no
                // rows for that layer.
                switch (Shap)
                {
                    case "Point":
                        ShapTypStr = "esriGeometryPoint";
                        break;
                    case "Polyline":
                        ShapTypStr = "esriGeometryPolyline";
                        break;
                    case "Polygon":
                        ShapTypStr = "esriGeometryPolygon";
                        break;
                }

                // The name is "DEL" plus a second-resolution timestamp and the count of names kept
                // so far, so no two layers of a run share it.
                string DeleteName = "DEL" + DateTimeKey(DeletedName.Count.ToString());

                // "DEFAULTS" is passed as the configuration keyword.
                Table table = gdb.CreateTable(DeleteName, fielddefs.ToArray(), "DEFAULTS");

                // Editing the generated Table by the API
                string DefOrig = table.Definition;
                table.Close();
                // The tag "<GeometryType>" is 14 characters long, so its value starts at iStart +
                // 14; e.g. with the tag at 100 and the closing tag at 120, the 6-character value
                // at 114 is taken.
                int iStart = DefOrig.IndexOf("<GeometryType>");
                int iEnd = DefOrig.IndexOf("</GeometryType>");
                string OrigStr = DefOrig.Substring(iStart + 14, iEnd - iStart - 14);
                // Replace changes every occurrence of that text in the definition; the throwaway
                // name is then swapped for Tabl, so the second table is created under the real
                // name.
                DefOrig = DefOrig.Replace(OrigStr, ShapTypStr);
                DefOrig = DefOrig.Replace(DeleteName, Tabl);

                // Store the Delete name for either deletion or compact
                DeletedName.Add(DeleteName);

                // Creating the table from the edited XML gives the real table the throwaway
                // table's fields together with the requested geometry type.
                Table layerTable = gdb.CreateTable(DefOrig);
                // Load-only mode stays on for all inserts of this layer and is switched off before
                // Close.
                layerTable.LoadOnlyMode(true);
                switch (Shap)
                {
                    case "Point":                      
                        foreach (DataRow DRow in Dtabl.Rows)
                        {
                            // Insert Shape
                            Row row = layerTable.CreateRowObject();                            
                            long BeginID = Convert.ToInt32(DRow["_CRDBEG_"]);                            
                            DataRow CoordRow = points.Select("I = '" + BeginID + "'")[0];
                            double Pt_X = Convert.ToDouble(CoordRow["X"]);
                            double Pt_Y = Convert.ToDouble(CoordRow["Y"]);

                            Point pt = new Point(Pt_X, Pt_Y);                          
                            PointShapeBuffer ptGeom = new PointShapeBuffer();
                            ptGeom.Setup(ShapeType.shapePoint);
                            ptGeom.point = pt;
                            row.SetGeometry(ptGeom);

                            // Insert Attribute
                            CopyDataFields(DRow, row);
                            layerTable.Insert(row);
                        }
                        break;

                    case "Polyline":
                        foreach (DataRow DRow in Dtabl.Rows)
                        {
                            long BeginID = Convert.ToInt32(DRow["_CRDBEG_"]);                            
                            long EndID = Convert.ToInt32(DRow["_CRDEND_"]);

                            // Both ends of the range are inclusive, so _CRDBEG_ 5 and _CRDEND_ 8
                            // select up to four coordinate rows, one vertex each, in the order
                            // Select returns them.
                            DataRow[] CoordRows = points.Select("I >= " + BeginID + " AND I <= " + EndID);
                            
                            MultiPartShapeBuffer LineGeom = new MultiPartShapeBuffer();
                            Row row = layerTable.CreateRowObject();
                            
                            // The buffer gets one part and exactly as many points as selected
                            // rows, so the loop below fills every slot of its point array.
                            LineGeom.Setup(ShapeType.shapePolyline, 1, CoordRows.Length);

                            Point[] pts = LineGeom.Points;
                            long i = 0;
                            foreach (DataRow CoordRow in CoordRows)
                            {
                                double Pt_X = Convert.ToDouble(CoordRow["X"]);
                                double Pt_Y = Convert.ToDouble(CoordRow["Y"]);
                                pts[i] = new Point(Pt_X, Pt_Y);
                                i++;
                            }
                            LineGeom.Points = pts;

                            short numParts = 1;
                            int[] parts = LineGeom.Parts;
                            // Part 0 starts at point index 0, which makes all the points one
                            // continuous line.
                            for (int part_i = 0; part_i < numParts; ++part_i)
                                parts[part_i] = 0;
                            LineGeom.Parts = parts;
                            // The extent is computed from the points assigned above.
                            LineGeom.CalculateExtent();

                            row.SetGeometry(LineGeom);

                            CopyDataFields(DRow, row);
                            layerTable.Insert(row);
                        }                        
                        break;

                    case "Polygon":
                        foreach (DataRow DRow in Dtabl.Rows)
                        {
                            long BeginID = Convert.ToInt32(DRow["_CRDBEG_"]);
                            long EndID = Convert.ToInt32(DRow["_CRDEND_"]);

                            // The polygon follows the same steps as the polyline, with a polygon
                            // buffer; the ring uses the points as selected, and no closing point
                            // is added here.
                            DataRow[] CoordRows = points.Select("I >= " + BeginID + " AND I <= " + EndID);

                            MultiPartShapeBuffer PolyGeom = new MultiPartShapeBuffer();
                            Row row = layerTable.CreateRowObject();

                            PolyGeom.Setup(ShapeType.shapePolygon, 1, CoordRows.Length);

                            Point[] pts = PolyGeom.Points;
                            long i = 0;
                            foreach (DataRow CoordRow in CoordRows)
                            {
                                double Pt_X = Convert.ToDouble(CoordRow["X"]);
                                double Pt_Y = Convert.ToDouble(CoordRow["Y"]);
                                pts[i] = new Point(Pt_X, Pt_Y);
                                i++;
                            }
                            PolyGeom.Points = pts;

                            short numParts = 1;
                            int[] parts = PolyGeom.Parts;
                            for (int part_i = 0; part_i < numParts; ++part_i)
                                parts[part_i] = 0;
                            PolyGeom.Parts = parts;
                            PolyGeom.CalculateExtent();

                            row.SetGeometry(PolyGeom);

                            CopyDataFields(DRow, row);

                            layerTable.Insert(row);

                        }
                        break;
                }

                layerTable.LoadOnlyMode(false);
                layerTable.Close();
            }
            
            // gdb is closed before reopening, so the deletes and the compaction run on a fresh
            // handle.
            gdb.Close();

            // Cleanup code, just to make sure no extras names
            Geodatabase cleanGdb = Geodatabase.Open(gdbname);
            foreach (string DelName in DeletedName)
            {
                // Each throwaway table is deleted by its root path, a backslash plus its name.
                cleanGdb.Delete(@"\" + DelName,"Table");
            }
            // Compacting after the deletes reclaims the space of the removed tables.
            cleanGdb.CompactDatabase();
            cleanGdb.Close();

            // The elapsed time is printed in seconds with four decimals, on the same line as the
            // "Writing Content" prefix.
            Console.Write(DateTime.Now.Subtract(StartTime).TotalSeconds.ToString("0.0000 Seconds"));
        }

        Environment.Exit(0);
    }

    /// <summary>
    /// Returns the bounding box as (xMin, yMin, xMax, yMax) from the X and Y columns; e.g. points
    /// (1,5) and (3,2) give (1,2,3,5). An empty array returns MaxValue for the minimums and
    /// MinValue for the maximums.
    /// </summary>
    private Tuple<double,double,double,double> CalcExtents(DataRow[] RowCol)
    {
        double xMin = double.MaxValue;
        double yMin = double.MaxValue;
        double xMax = double.MinValue;
        double yMax = double.MinValue;

        foreach (DataRow CoordRow in RowCol)
        {
            double X = Convert.ToDouble(CoordRow["X"]);
            double Y = Convert.ToDouble(CoordRow["Y"]);
           
            xMin = Math.Min(xMin, X);
            yMin = Math.Min(yMin, Y);
            xMax = Math.Max(xMax, X);
            yMax = Math.Max(yMax, Y);
        }

        return Tuple.Create(xMin, yMin, xMax, yMax);
    }

    /// <summary>
    /// A plain cast: a string passes through, null stays null, and any other type throws
    /// InvalidCastException, so callers check for DBNull first where nulls can occur.
    /// </summary>
    private static string StringCast(object o) { return (string)o; }

    /// <summary>
    /// Writes each non-underscore column of DatRow into the field of the same name on GeoRow,
    /// choosing the setter by the column's .NET type; the names match because the fields were
    /// created from these same columns.
    /// </summary>
    static private void CopyDataFields(DataRow DatRow, Row GeoRow)
    {
        foreach (DataColumn VarCol in DatRow.Table.Columns)
        {
            // The same test as the one used when building fields.
            if (!VarCol.ColumnName.StartsWith("_"))
            {
                switch (VarCol.DataType.ToString())
                {
                    case "System.Double":                        
                        object AssignO = DatRow[VarCol.ColumnName];
                        // A null in a number column is written as 0.
                        if (!Convert.IsDBNull(AssignO))
                        {
                            GeoRow.SetDouble(VarCol.ColumnName, Convert.ToDouble(AssignO));
                        }
                        else
                        {
                            GeoRow.SetDouble(VarCol.ColumnName, 0.0);
                        }
                        break;
                    case "System.Int16":
                        // Short, integer and float columns follow the same null-to-zero rule as
                        // Double.
                        GeoRow.SetShort(VarCol.ColumnName, Convert.IsDBNull(DatRow[VarCol.ColumnName]) ? (short)0 : Convert.ToInt16(DatRow[VarCol.ColumnName]));
                        break;
                    case "System.Int32":
                        GeoRow.SetInteger(VarCol.ColumnName, Convert.IsDBNull(DatRow[VarCol.ColumnName]) ? 0 : Convert.ToInt32(DatRow[VarCol.ColumnName]));
                        break;
                    case "System.Single":
                        GeoRow.SetFloat(VarCol.ColumnName, Convert.IsDBNull(DatRow[VarCol.ColumnName]) ? 0f : Convert.ToSingle(DatRow[VarCol.ColumnName]));
                        break;
                    case "System.String":
                        // Strings go through Convert.ToString, so a DBNull value becomes an empty
                        // string rather than a null field.
                        GeoRow.SetString(VarCol.ColumnName, Convert.ToString(DatRow[VarCol.ColumnName]));
                        break;
                    // Columns of any other type are skipped.
                    default:
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Builds a 14-digit local timestamp to the second, then appends Suffix, or a random number
    /// from 0 to 98 when Suffix is null; e.g. Suffix "3" gives the stamp followed by "3".
    /// </summary>
    private static string DateTimeKey(string Suffix = null)
    {
        string rstr = DateTime.Now.ToString("yyyyMMddHHmmss");
        if( Suffix != null ) { rstr += Suffix; } else
        {
            Random rnd = new Random();
            int number = rnd.Next(0, 99);
            // "{00}" is format item 0 with no width or format, so the number is appended without
            // padding: 7 gives "7".
            rstr += string.Format("{00}", number);
        }
        return rstr;
    }
    // End Class
}
