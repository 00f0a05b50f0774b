using System;
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;

namespace CHAMP {
    /// <summary>
    /// Holds three benchmarks at indices 1 to 3 of the survey and GPS points and works out, for
    /// every hinge and bearing choice, where the survey data lands on the GPS frame. All benchmark
    /// arrays have length 4 and index 0 is never filled, so index 0 must not be used.
    /// </summary>
    class TransformClass {
        // fields
        private string attField;               // the data field to use to identify benchmarks
        private string[] attIds;                  // the benchmark ids (e.g. 1-3)
        private Dictionary<string, double> compassBearings;  // the bearing as seen from the hinge to the other benchmarks
        private Dictionary<string, double> gpsBearings;      // the bearing as seen from the hinge to the other benchmarks
        private IPoint[] gpsBenchmarks;           // the gps coordinates of the benchmarks
        private IPoint[] tsBenchmarks;            // the topographic survey coordinates of the benchmarks
        private IFeatureClass controlPts;       // the control point feature class to use
        private IFeatureClass topoPts;          // the topo point feature class to use
        private IFeatureClass waterEdgePts;     // the water edge point feature class to use
        private IFeatureClass hardBreaklines;   // the hard breakline feature class to use
        private IFeatureClass softBreaklines;   // the soft breakline feature class to use
        private IFeatureClass habitatUnits;     // the habitat unit feature class to use
        private ISpatialReference spatialRef;    // the spatial reference object to use for the projection
        private Dictionary<string, double> errors;            // the errors from the transformation
        private IFeatureWorkspace dataWorkspace;
        private List<string> viewedList;
        private string selectedTransform;
        private IRgbColor red;
        private IRgbColor blue;
        private IRgbColor green;


        #region Setter Methods
        public void SetAttId(int index, string att) {
            attIds[index] = att;
        }
        public void setWorkspace(IFeatureWorkspace workspace) {
            dataWorkspace = workspace;
        }

        public string getWorkspacePath() {
            return ((IWorkspace)dataWorkspace).PathName;
        }

        public List<IDatasetName> getFeatureClassNames(esriGeometryType geomType) {
            List<IDatasetName> names = new List<IDatasetName>();
            IEnumDatasetName enumDSName = ((IWorkspace)dataWorkspace).get_DatasetNames(esriDatasetType.esriDTFeatureClass);
            IDatasetName dsName = enumDSName.Next();
            while (dsName != null) {
                if (((IFeatureClassName)dsName).ShapeType == geomType) {
                    names.Add(dsName);
                }
                dsName = enumDSName.Next();
            }
            // Also collects classes one level down inside feature datasets, so the list covers the
            // whole workspace.
            enumDSName = ((IWorkspace)dataWorkspace).get_DatasetNames(esriDatasetType.esriDTFeatureDataset);
            IFeatureDatasetName fdsName = enumDSName.Next() as IFeatureDatasetName;
            while (fdsName != null) {
                IEnumDatasetName enumFCName = fdsName.FeatureClassNames;
                dsName = enumFCName.Next();
                while (dsName != null) {
                    if (((IFeatureClassName)dsName).ShapeType == geomType) {
                        names.Add(dsName);
                    }
                    dsName = enumFCName.Next();
                }
                fdsName = enumDSName.Next() as IFeatureDatasetName;
            }
            return names;
        }

        public void setTSBenchmark(int index, string attribute) {
            IQueryFilter filter = new QueryFilterClass();
            // Single quotes are doubled so the id can hold them inside the SQL string literal. A
            // null id is searched as an empty string. attField and controlPts must be set first.
            filter.WhereClause = String.Format("\"{0}\" = '{1}'", attField, (attribute ?? "").Replace("'", "''"));
            IFeatureCursor cursor = controlPts.Search(filter, true);
            IFeature feat = cursor.NextFeature();
            if (feat != null) {
                // Only the first matching feature is used. ShapeCopy is needed because the
                // recycling cursor reuses its shape on the next fetch.
                tsBenchmarks[index] = feat.ShapeCopy as IPoint;
            }
            else {
                throw new Exception("Invalid attribute");
            }
        }

        private IFeatureClass getFeatureClass(string path) {
            FileInfo fileinfo = new FileInfo(path);
            IWorkspaceFactory2 wsFactory;
            string workspacePath, featureClassName;
            // A .shp file opens from its folder, with the feature class named after the file
            // without its extension.
            if (fileinfo.Exists && fileinfo.Extension.ToLower() == ".shp") {
                wsFactory = new ShapefileWorkspaceFactoryClass();
                workspacePath = fileinfo.DirectoryName;
                featureClassName = Path.GetFileNameWithoutExtension(fileinfo.Name);
            }
            else {
                wsFactory = new FileGDBWorkspaceFactoryClass();
                featureClassName = fileinfo.Name;
                // Walks up from the path until a folder opens as a file geodatabase, so a path
                // like x.gdb\fds\fc resolves to x.gdb. The name used is always the last path part,
                // and it throws if it reaches the root without finding a geodatabase.
                while (fileinfo.DirectoryName != null && !wsFactory.IsWorkspace(fileinfo.FullName)) {
                    fileinfo = new FileInfo(fileinfo.DirectoryName);
                }
                if (fileinfo.DirectoryName != null)
                    workspacePath = fileinfo.FullName;
                else
                    throw new Exception("Invalid data path: " + path);
            }
            IFeatureWorkspace workspace = wsFactory.OpenFromFile(workspacePath, 0) as IFeatureWorkspace;
            return workspace.OpenFeatureClass(featureClassName);
        }

        public void createReport(int hingeIndex, int fromBenchmarkIndex, int toBenchmarkIndex, bool isBearingGPS, List<string> viewed) {
            viewedList = viewed;
            IWorkspace workspace = dataWorkspace as IWorkspace;
            string reportPath;
            // For a folder workspace the report goes inside the folder. For a geodatabase it goes
            // next to it, in the parent directory.
            if (workspace.Type == esriWorkspaceType.esriFileSystemWorkspace) {
                reportPath = Path.Combine(workspace.PathName, @"champ_report");
            }
            else {
                reportPath = Path.Combine(Path.GetDirectoryName(workspace.PathName), @"champ_report");
            }
            int n = 1;
            FileInfo fileinfo = new FileInfo(reportPath + ".txt");
            // Picks the first free name: champ_report.txt, then champ_report1.txt,
            // champ_report2.txt and so on. Existing reports are never overwritten.
            while (fileinfo.Exists) {
                fileinfo = new FileInfo(reportPath + (n++) + ".txt");
            }
            reportPath = fileinfo.FullName;
            StreamWriter writer = new StreamWriter(reportPath, false);
            try {
                IDataset dataset = controlPts as IDataset;
                writer.WriteLine("Control Points:\t\t" + dataset.Workspace.PathName + "\\" + dataset.Name);
                if (topoPts != null) {
                    dataset = topoPts as IDataset;
                    writer.WriteLine("Topo Points:\t\t" + dataset.Workspace.PathName + "\\" + dataset.Name);
                }
                if (waterEdgePts != null) {
                    dataset = waterEdgePts as IDataset;
                    writer.WriteLine("Water Edge Points:\t" + dataset.Workspace.PathName + "\\" + dataset.Name);
                }
                if (softBreaklines != null) {
                    dataset = softBreaklines as IDataset;
                    writer.WriteLine("Soft Breaklines:\t" + dataset.Workspace.PathName + "\\" + dataset.Name);
                }
                if (hardBreaklines != null) {
                    dataset = hardBreaklines as IDataset;
                    writer.WriteLine("Hard Breaklines:\t" + dataset.Workspace.PathName + "\\" + dataset.Name);
                }
                if (habitatUnits != null) {
                    dataset = habitatUnits as IDataset;
                    writer.WriteLine("Habitat Units:\t\t" + dataset.Workspace.PathName + "\\" + dataset.Name);
                }
                writer.WriteLine("\nControl Points Benchmark ID Field: " + attField);
                // Benchmarks are numbered 1 to 3, so index 0 is skipped.
                for (int i = 1; i <= 3; i++) {
                    writer.WriteLine(String.Format("Benchmark {0} ID: {1}", i, attIds[i]));
                }
                // Built from the hinge and the "to" index, matching the bearingType+hinge+bm form
                // that makeErrorLine compares against. Example: "GPS12".
                selectedTransform = (isBearingGPS ? "GPS" : "Compass") + hingeIndex.ToString() + toBenchmarkIndex.ToString();
                writer.WriteLine("\nHinge\tBearing\t\t\tBearingdH\tBearingdZ\tOtherdH\t\tOtherdZ\tViewed\tChosen");
                writer.WriteLine(makeErrorLine(1, 2, 3, "GPS"));
                writer.WriteLine(makeErrorLine(1, 3, 2, "GPS"));
                writer.WriteLine(makeErrorLine(1, 2, 3, "Compass"));
                writer.WriteLine(makeErrorLine(1, 3, 2, "Compass"));
                writer.WriteLine(makeErrorLine(2, 1, 3, "GPS"));
                writer.WriteLine(makeErrorLine(2, 3, 1, "GPS"));
                writer.WriteLine(makeErrorLine(2, 1, 3, "Compass"));
                writer.WriteLine(makeErrorLine(2, 3, 1, "Compass"));
                writer.WriteLine(makeErrorLine(3, 1, 2, "GPS"));
                writer.WriteLine(makeErrorLine(3, 2, 1, "GPS"));
                writer.WriteLine(makeErrorLine(3, 1, 2, "Compass"));
                writer.WriteLine(makeErrorLine(3, 2, 1, "Compass"));
            }
            finally {
                if (writer != null)
                    writer.Dispose(); //close the file stream
            }
        }

        private string makeErrorLine(int hingeIndex, int bmIndex, int otherIndex, string bearingType) {
            // Error keys are hinge, bearing benchmark, then measured benchmark. "122" is the
            // bearing benchmark itself and "123" the other one. Throws if transformData has not
            // filled the errors.
            string errorBM = hingeIndex.ToString() + bmIndex.ToString() + bmIndex.ToString();
            string errorOther = hingeIndex.ToString() + bmIndex.ToString() + otherIndex.ToString();
            // Viewed entries are expected in lower case, such as "gps12", which is the same form
            // as the graphics layer names.
            string viewed = viewedList.Contains(bearingType.ToLower() + hingeIndex.ToString() + bmIndex.ToString()) ? "x" : "";
            string selected = bearingType + hingeIndex.ToString() + bmIndex.ToString() == selectedTransform ? "x" : "";
            if (bearingType == "GPS") {
                return String.Format("{0}\t{1}\t\t{2,7:0.00}\t\t{3,7:0.00}\t\t{4,7:0.00}\t\t{5,7:0.00}\t{6,3}\t\t{7,3}",
                    "BM " + hingeIndex,
                    "GPS BM " + bmIndex,
                    errors["HGPS" + errorBM],
                    errors["ZGPS" + errorBM],
                    errors["HGPS" + errorOther],
                    errors["ZGPS" + errorOther],
                    viewed,
                    selected
                );
            }
            else {
                return String.Format("{0}\t{1}\t{2,7:0.00}\t\t{3,7:0.00}\t\t{4,7:0.00}\t\t{5,7:0.00}\t{6,3}\t\t{7,3}",
                    "BM " + hingeIndex,
                    "Compass BM " + bmIndex,
                    errors["HCompass" + errorBM],
                    errors["ZCompass" + errorBM],
                    errors["HCompass" + errorOther],
                    errors["ZCompass" + errorOther],
                    viewed,
                    selected
                );
            }
        }
        #endregion

        #region Initializer
        public TransformClass() {
            attIds = new string[4];
            compassBearings = new Dictionary<string, double>();
            gpsBearings = new Dictionary<string, double>();
            gpsBenchmarks = new IPoint[4];
            tsBenchmarks = new IPoint[4];
            errors = new Dictionary<string, double>();
            viewedList = new List<string>();
            red = new RgbColorClass();
            red.Red = 255;
            red.Green = 0;
            red.Blue = 0;
            blue = new RgbColorClass();
            blue.Red = 0;
            blue.Green = 0;
            blue.Blue = 255;
            green = new RgbColorClass();
            green.Red = 0;
            green.Green = 255;
            green.Blue = 0;
        }
        #endregion

        #region COORDINATE SYSTEM TRANSFORMS

        public void setSpatialReference(ISpatialReference spatialReference) {
            spatialRef = spatialReference;
        }

        /// <summary>
        /// This function sets the coordinates of the specified
        /// benchmark from projected coordinates.
        /// </summary>
        /// <param name="index">The index of the benchmark</param>
        /// <param name="x">The x-coordinate</param>
        /// <param name="y">The y-coordinate</param>
        /// <param name="z">The z-coordinate</param>
        public void setBenchmarkProj(int index, double x, double y, double z) {
            IPoint point = new PointClass();
            point.X = x;
            point.Y = y;
            point.Z = z;
            gpsBenchmarks[index] = point;
        }

        /// <summary>
        /// This function sets the coordinates of the specified 
        /// benchmark from geographic coordinates.
        /// </summary>
        /// <param name="index">The index of the benchmark</param>
        /// <param name="x">The longitude coordinate</param>
        /// <param name="y">The latitude coordinate</param>
        /// <param name="z">The height</param>
        /// <param name="gcsType">The datum from the ellipsoid</param>
        public void setBenchmarkDD(int index, double x, double y, double z, esriSRGeoCSType gcsType) {
            // Longitude is checked against ±180 and latitude against ±90. The spatial reference
            // must already be set, since the point is projected into it.
            if (x < -180 || x > 180 || y < -90 || y > 90)
                throw new Exception("Invalid coordinate");
            ISpatialReferenceFactory3 srFactory = new SpatialReferenceEnvironmentClass();
            IPoint point = new PointClass();
            point.SpatialReference = srFactory.CreateGeographicCoordinateSystem((int)gcsType);
            point.X = x;
            point.Y = y;
            point.Project(spatialRef);
            setBenchmarkProj(index, point.X, point.Y, z);
        }

        /// <summary>
        /// This function sets the coordinates of the specified 
        /// benchmark from geographic coordinates measured in degrees
        /// minutes and seconds.
        /// </summary>
        /// <param name="index">The index of the benchmark</param>
        /// <param name="x">The longitude coordinate</param>
        /// <param name="y">The latitude coordinate</param>
        /// <param name="z">The height</param>
        /// <param name="gcsType">The datum from the ellipsoid</param>
        public void setBenchmarkDMS(int index, string x, string y, double z, esriSRGeoCSType gcsType) {
            setBenchmarkDD(index, dms2degrees(x), dms2degrees(y), z, gcsType);
        }

        /// <summary>
        /// Turns degrees, minutes and seconds, separated by ':', spaces or the marks ° ' ", into
        /// decimal degrees. A leading '-' (west or south) makes the whole value negative. Example:
        /// "-116:59:54.78" gives -116.998550.
        /// </summary>
        private double dms2degrees(string dms) {
            string[] parts = dms.Split(new char[] { ':', ' ', '°', '\'', '"' }, StringSplitOptions.RemoveEmptyEntries);
            double degrees = 0;
            for (int i = parts.Length - 1; i >= 0; i--) {
                degrees = Math.Abs(Double.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture)) + degrees / 60;
            }
            return dms.Trim().StartsWith("-") ? -degrees : degrees;
        }
        #endregion

        #region BEARING CALCULATIONS

        /// <summary>
        /// This functions calculates the bearings between the GPS
        /// benchmarks, from the perspective of each benchmark, both
        /// forward and backward.
        /// 
        /// The bearing is stored with a key string like "12" 
        /// representing the bearing from benchmark 1 to 2.
        /// </summary>
        public void calculateGPSBearings() {
            ILine2 line = new LineClass();
            // from benchmark 1's perspective
            if (gpsBenchmarks[1] != null && gpsBenchmarks[2] != null) {
                line.PutCoords(gpsBenchmarks[1], gpsBenchmarks[2]);
                // Line.Angle is in radians from the positive x axis. It is turned into degrees and
                // then into a compass bearing, and the reverse key gets the opposite direction.
                gpsBearings["12"] = trig2geo(radians2degrees(line.Angle));
                gpsBearings["21"] = getReverseBearing(gpsBearings["12"]);
            }
            if (gpsBenchmarks[1] != null && gpsBenchmarks[3] != null) {
                line.PutCoords(gpsBenchmarks[1], gpsBenchmarks[3]);
                gpsBearings["13"] = trig2geo(radians2degrees(line.Angle));
                gpsBearings["31"] = getReverseBearing(gpsBearings["13"]);
            }
            // from benchmark 2's perspective
            if (gpsBenchmarks[2] != null && gpsBenchmarks[3] != null) {
                line.PutCoords(gpsBenchmarks[2], gpsBenchmarks[3]);
                gpsBearings["23"] = trig2geo(radians2degrees(line.Angle));
                gpsBearings["32"] = getReverseBearing(gpsBearings["23"]);
            }
        }

        /// <summary>
        /// Returns the angle in radians, counterclockwise, that turns the survey line from one
        /// benchmark to another onto the given bearing. The survey bearing is worked out the way
        /// calculateGPSBearings does for the GPS points. Example: a survey bearing of 30.5 and a
        /// bearing of 55.5 give -25 degrees, a turn of 25 degrees clockwise.
        /// </summary>
        private double getRotationAngle(int fromIndex, int toIndex, double bearing) {
            ILine2 line = new LineClass();
            line.PutCoords(tsBenchmarks[fromIndex], tsBenchmarks[toIndex]);
            return degrees2radians(trig2geo(radians2degrees(line.Angle)) - bearing);
        }

        private double radians2degrees(double radians) {
            return (radians * 180 / Math.PI);
        }

        private double degrees2radians(double degrees) {
            return (degrees * Math.PI / 180);
        }

        /// <summary>
        /// Turns an angle counterclockwise from east into a bearing clockwise from north. Example:
        /// 90° (north) gives 360 and 0° (east) gives 450. The result is not wrapped to 0-360, so a
        /// line angle between -180 and 180 maps to 270 to 630.
        /// </summary>
        private double trig2geo(double degrees) {
            return (450 - degrees);
        }

        /// <summary>
        /// Adds 180 and takes 360 off once if the sum is over 360. Example: 350 gives 170 and 100
        /// gives 280. An input over 540 still comes back above 360.
        /// </summary>
        private double getReverseBearing(double bearing) {
            double reverse = bearing + 180;
            if (reverse > 360)
                reverse -= 360;
            return reverse;
        }

        /// <summary>
        /// Setting one direction also overwrites the reverse direction, so if both directions of a
        /// pair are entered, the last call decides both.
        /// </summary>
        public void setCompassBearing(int fromIndex, int toIndex, double bearing) {
            if (fromIndex == 1 && toIndex == 2) {
                compassBearings["12"] = bearing;
                compassBearings["21"] = getReverseBearing(compassBearings["12"]);
            }
            else if (fromIndex == 1 && toIndex == 3) {
                compassBearings["13"] = bearing;
                compassBearings["31"] = getReverseBearing(compassBearings["13"]);
            }
            else if (fromIndex == 2 && toIndex == 1) {
                compassBearings["21"] = bearing;
                compassBearings["12"] = getReverseBearing(compassBearings["21"]);
            }
            else if (fromIndex == 2 && toIndex == 3) {
                compassBearings["23"] = bearing;
                compassBearings["32"] = getReverseBearing(compassBearings["23"]);
            }
            else if (fromIndex == 3 && toIndex == 1) {
                compassBearings["31"] = bearing;
                compassBearings["13"] = getReverseBearing(compassBearings["31"]);
            }
            else if (fromIndex == 3 && toIndex == 2) {
                compassBearings["32"] = bearing;
                compassBearings["23"] = getReverseBearing(compassBearings["32"]);
            }
            else
                throw new Exception("Invalid indices");
        }
        #endregion

        #region DATA SETTER METHODS
        /// <summary>
        /// This function sets the control point feature class to use for the 
        /// transformation.
        /// </summary>
        /// <param name="dsName">The dataset name of the feature class</param>
        public void setControlPoints(IDatasetName dsName) {
            controlPts = (dsName as IName).Open() as IFeatureClass;
            if (controlPts.ShapeType != esriGeometryType.esriGeometryPoint)
                throw new Exception(dsName.Name + " is not a point feature class");
        }

        /// <summary>
        /// This function sets the current point shapefile to transform.
        /// </summary>
        /// <param name="filename">The path to the shapefile</param>
        public void setTopoPoints(string filename) {
            topoPts = getFeatureClass(filename);
            if (topoPts.ShapeType != esriGeometryType.esriGeometryPoint)
                throw new Exception(filename + " is not a point feature class");
        }

        /// <summary>
        /// This function sets the current point shapefile to transform.
        /// </summary>
        /// <param name="filename">The path to the shapefile</param>
        public void setWaterEdgePoints(string filename) {
            waterEdgePts = getFeatureClass(filename);
            if (waterEdgePts.ShapeType != esriGeometryType.esriGeometryPoint)
                throw new Exception(filename + " is not a point feature class");
        }

        /// <summary>
        /// This function sets the current polyline shapefile to transform.
        /// </summary>
        /// <param name="filename">The path to the shapefile</param>
        public void setHardBreaklines(string filename) {
            hardBreaklines = getFeatureClass(filename);
            if (hardBreaklines.ShapeType != esriGeometryType.esriGeometryPolyline)
                throw new Exception(filename + " is not a polyline feature class");
        }

        /// <summary>
        /// This function sets the current polyline shapefile to transform.
        /// </summary>
        /// <param name="filename">The path to the shapefile</param>
        public void setSoftBreaklines(string filename) {
            softBreaklines = getFeatureClass(filename);
            if (softBreaklines.ShapeType != esriGeometryType.esriGeometryPolyline)
                throw new Exception(filename + " is not a polyline feature class");
        }

        /// <summary>
        /// This function sets the current polygon shapefile to transform.
        /// </summary>
        /// <param name="filename">The path to the shapefile</param>
        public void setHabitatUnits(string filename) {
            habitatUnits = getFeatureClass(filename);
            if (habitatUnits.ShapeType != esriGeometryType.esriGeometryPolygon)
                throw new Exception(filename + " is not a polygon feature class");
        }

        public void setAttField(string name) {
            if (controlPts.FindField(name) > -1)
                attField = name;
            else
                throw new Exception("Field " + name + " does not exist");
        }

        public List<string> getAttFields() {
            List<string> names = new List<string>();
            IFields fields = controlPts.Fields;
            IField field;
            for (int i = 0; i < fields.FieldCount; i++) {
                field = fields.get_Field(i);
                if (field.Type == esriFieldType.esriFieldTypeString)
                    names.Add(field.Name);
            }
            // Only string fields are offered, since the benchmark query quotes the value as text.
            names.Sort();
            return names;
        }

        public List<string> getAttValues() {
            List<string> values = new List<string>();
            IFeatureCursor cursor = controlPts.Search(null, true);
            // Returns each distinct value once, sorted, as its string form. Needs attField to be
            // set already.
            int index = cursor.FindField(attField);
            IFeature feat = cursor.NextFeature();
            while (feat != null) {
                string val = feat.get_Value(index).ToString();
                if (!values.Contains(val))
                    values.Add(val);
                feat = cursor.NextFeature();
            }
            values.Sort();
            return values;
        }
        #endregion

        #region COORDINATE TRANSFORMATION

        /// <summary>
        /// This function transforms the geometry using the given
        /// hinge point, gps point, and angle. 
        /// 
        /// Note that this function returns a clone of the original point,
        /// so that the original function is not modified.
        /// </summary>
        /// <param name="shape">The shape to transform.</param>
        /// <param name="hingePoint">The hinge point for the transformation</param>
        /// <param name="gpsPoint">The GPS point for the transformation</param>
        /// <param name="bearing">The angle for the rotation in radians</param>
        /// <returns>The shape after it has been transformed.</returns>
        private IGeometry transformGeometry(IGeometry shape, IPoint hingePoint, IPoint gpsPoint, double bearing) {
            // Only points, polylines and polygons are handled. Any other shape becomes null.
            if (shape is IPoint)
                return transformPoint(shape as IPoint, hingePoint, gpsPoint, bearing);
            else if (shape is IPolyline)
                return transformPolyline(shape as IPolyline, hingePoint, gpsPoint, bearing);
            else if (shape is IPolygon)
                return transformPolygon(shape as IPolygon, hingePoint, gpsPoint, bearing);
            else
                return null;
        }

        /// <summary>
        /// This function transforms the point using the given
        /// hinge point, gps point, and angle. 
        /// 
        /// Note that this function returns a clone of the original point,
        /// so that the original function is not modified.
        /// </summary>
        /// <param name="oldPoint">The point to transform.</param>
        /// <param name="hingePoint">The hinge point for the transformation</param>
        /// <param name="gpsPoint">The GPS point for the transformation</param>
        /// <param name="bearing">The angle for the rotation in radians</param>
        /// <returns>The point after it has been transformed.</returns>
        private IPoint transformPoint(IPoint oldPoint, IPoint hingePoint, IPoint gpsPoint, double bearing) {
            // The clone keeps the spatial reference and Z/M awareness of the input, and the input
            // point is left unchanged.
            IPoint newPoint = (oldPoint as IClone).Clone() as IPoint;
            // Rotates the offset from the survey hinge by the angle and adds the GPS hinge
            // position. Math.Cos and Math.Sin read the angle as radians. Example: hinge (10,10),
            // GPS hinge (100,200), point (11,10), angle π/2 gives offset (1,0), which rotates to
            // (0,1) and lands at (100,201).
            newPoint.X = (oldPoint.X - hingePoint.X) * Math.Cos(bearing) - (oldPoint.Y - hingePoint.Y) * Math.Sin(bearing) + gpsPoint.X;
            newPoint.Y = (oldPoint.Y - hingePoint.Y) * Math.Cos(bearing) + (oldPoint.X - hingePoint.X) * Math.Sin(bearing) + gpsPoint.Y;
            // Z is shifted by the hinge height difference only; the rotation never touches it.
            newPoint.Z = oldPoint.Z + gpsPoint.Z - hingePoint.Z;
            return newPoint;
        }

        /// <summary>
        /// This function transforms the line using the given
        /// hinge point, gps point, and angle. 
        /// 
        /// Note that this function returns a clone of the original line,
        /// so that the original function is not modified.
        /// </summary>
        /// <param name="oldLine">The line to transform.</param>
        /// <param name="hingePoint">The hinge point for the transformation</param>
        /// <param name="gpsPoint">The GPS point for the transformation</param>
        /// <param name="bearing">The angle for the rotation in radians</param>
        /// <returns>The line after it has been transformed.</returns>
        private IPolyline transformPolyline(IPolyline oldLine, IPoint hingePoint, IPoint gpsPoint, double bearing) {
            IPointCollection oldCollection = oldLine as IPointCollection;
            IPointCollection newCollection = (oldLine as IClone).Clone() as IPointCollection;
            for (int j = 0; j < oldCollection.PointCount; j++) {
                    newCollection.UpdatePoint(j, transformPoint(oldCollection.get_Point(j), hingePoint, gpsPoint, bearing));
            }
            return (newCollection as IPolyline);
        }

        /// <summary>
        /// This function transforms the polygon using the given
        /// hinge point, gps point, and angle. 
        /// 
        /// Note that this function returns a clone of the original polygon,
        /// so that the original function is not modified.
        /// </summary>
        /// <param name="oldPolygon">The polygon to transform.</param>
        /// <param name="hingePoint">The hinge point for the transformation</param>
        /// <param name="gpsPoint">The GPS point for the transformation</param>
        /// <param name="bearing">The angle for the rotation in radians</param>
        /// <returns>The polygon after it has been transformed.</returns>
        private IPolygon transformPolygon(IPolygon oldPolygon, IPoint hingePoint, IPoint gpsPoint, double bearing) {
            IPointCollection oldCollection = oldPolygon as IPointCollection;
            IPointCollection newCollection = (oldPolygon as IClone).Clone() as IPointCollection;
            for (int j = 0; j < oldCollection.PointCount; j++) {
                newCollection.UpdatePoint(j, transformPoint(oldCollection.get_Point(j), hingePoint, gpsPoint, bearing));
            }
            return (newCollection as IPolygon);
        }

        /// <summary>
        /// Gets or creates a graphics layer with the specified name in the current map.
        /// </summary>
        /// <param name="map">The current map</param>
        /// <param name="name">The name of the graphics layer</param>
        /// <returns>The graphics layer</returns>
        private IGraphicsLayer getGraphicsLayer(IMap map, string name) {
            // Looks for a graphics sublayer with this name and creates one if none exists. If
            // several share the name, the last one found is used.
            ICompositeLayer composite = map.BasicGraphicsLayer as ICompositeLayer;
            IGraphicsLayer graphicsLayer = null;
            for (int i = 0; i < composite.Count; i++) {
                if (composite.get_Layer(i).Name == name)
                    graphicsLayer = composite.get_Layer(i) as IGraphicsLayer;
            }
            if (graphicsLayer == null) {
                graphicsLayer = (composite as ICompositeGraphicsLayer).AddLayer(name, null);
            }
            return graphicsLayer;
        }

        public void transformFeatures2Graphics(IFeatureClass fc, IPoint hingePoint, double bearing, IPoint gpsPoint, IActiveView view, string layerName, IColor color) {
            IMap map = view.FocusMap;
            IGraphicsLayer graphicsLayer = getGraphicsLayer(map, layerName);
            IGraphicsContainer container = graphicsLayer as IGraphicsContainer;
            IElement pElement;

            IFeatureCursor cursor = fc.Search(null, true);

            // Point, polyline and polygon classes are drawn. Any other shape type adds no graphics.
            if (fc.ShapeType == esriGeometryType.esriGeometryPoint) {
                ISimpleMarkerSymbol symbol = new SimpleMarkerSymbolClass();
                symbol.Size = 5;
                symbol.Color = color;

                IFeature feat = cursor.NextFeature();

                while (feat != null) {
                    pElement = new MarkerElementClass();
                    (pElement as IMarkerElement).Symbol = symbol;
                    pElement.Geometry = transformPoint(feat.Shape as IPoint, hingePoint, gpsPoint, bearing);
                    // Elements are added on top of what the layer already holds; transformData
                    // empties its layers before drawing into them.
                    container.AddElement(pElement, 0);
                    feat = cursor.NextFeature();
                }
            }
            else if (fc.ShapeType == esriGeometryType.esriGeometryPolyline) {
                ISimpleLineSymbol symbol = new SimpleLineSymbolClass();
                symbol.Color = color;

                IFeature feat = cursor.NextFeature();

                while (feat != null) {
                    pElement = new LineElementClass();
                    (pElement as ILineElement).Symbol = symbol;
                    pElement.Geometry = transformPolyline(feat.Shape as IPolyline, hingePoint, gpsPoint, bearing);
                    container.AddElement(pElement, 0);
                    feat = cursor.NextFeature();
                }

            }
            else if (fc.ShapeType == esriGeometryType.esriGeometryPolygon) {
                ISimpleFillSymbol symbol = new SimpleFillSymbolClass();
                symbol.Color = color;

                IFeature feat = cursor.NextFeature();

                while (feat != null) {
                    pElement = new PolygonElementClass();
                    (pElement as IFillShapeElement).Symbol = symbol;
                    pElement.Geometry = transformPolygon(feat.Shape as IPolygon, hingePoint, gpsPoint, bearing);
                    container.AddElement(pElement, 0);
                    feat = cursor.NextFeature();
                }
            }
            view.Refresh();
        }

        public void transformData(IActiveView view, int defaultHingeIndex, int defaultBearingIndex, bool isBearingGPS) {
            IPoint hingeGPSPoint, hingeTSPoint, bmGPSPoint, bmTransformedPoint;
            double gpsBearing, compassBearing;
            string key, gpsLayer, compassLayer;

            IMap map = view.FocusMap;

            // transform points around each hinge point, hinge index = i
            for (int i = 1; i <= 3; i++) {
                hingeGPSPoint = gpsBenchmarks[i];
                hingeTSPoint = tsBenchmarks[i]; 

                for (int j = 1; j <= 3; j++) {
                    if (j != i) {
                        key = i.ToString() + j.ToString();
                        gpsLayer = "gps" + key;
                        compassLayer = "compass" + key;
                        // Throws if calculateGPSBearings or setCompassBearing has not filled this
                        // key, so all six directions must be set before calling. Each bearing is
                        // turned into the rotation angle that transformPoint takes.
                        gpsBearing = getRotationAngle(i, j, gpsBearings[key]);
                        compassBearing = getRotationAngle(i, j, compassBearings[key]);

                        // empty both graphics layers, so a second run does not draw twice
                        (getGraphicsLayer(map, gpsLayer) as IGraphicsContainer).DeleteAllElements();
                        (getGraphicsLayer(map, compassLayer) as IGraphicsContainer).DeleteAllElements();

                        if (controlPts != null) {
                            transformFeatures2Graphics(controlPts, hingeTSPoint, gpsBearing, hingeGPSPoint, view, gpsLayer, red);
                            transformFeatures2Graphics(controlPts, hingeTSPoint, compassBearing, hingeGPSPoint, view, compassLayer, red);
                        }
                        if (topoPts != null) {
                            transformFeatures2Graphics(topoPts, hingeTSPoint, gpsBearing, hingeGPSPoint, view, gpsLayer, red);
                            transformFeatures2Graphics(topoPts, hingeTSPoint, compassBearing, hingeGPSPoint, view, compassLayer, red);
                        }
                        if (waterEdgePts != null) {
                            transformFeatures2Graphics(waterEdgePts, hingeTSPoint, gpsBearing, hingeGPSPoint, view, gpsLayer, red);
                            transformFeatures2Graphics(waterEdgePts, hingeTSPoint, compassBearing, hingeGPSPoint, view, compassLayer, red);
                        }
                        if (softBreaklines != null) {
                            transformFeatures2Graphics(softBreaklines, hingeTSPoint, gpsBearing, hingeGPSPoint, view, gpsLayer, red);
                            transformFeatures2Graphics(softBreaklines, hingeTSPoint, compassBearing, hingeGPSPoint, view, compassLayer, red);
                        }
                        if (hardBreaklines != null) {
                            transformFeatures2Graphics(hardBreaklines, hingeTSPoint, gpsBearing, hingeGPSPoint, view, gpsLayer, blue);
                            transformFeatures2Graphics(hardBreaklines, hingeTSPoint, compassBearing, hingeGPSPoint, view, compassLayer, blue);
                        }
                        if (habitatUnits != null) {
                            transformFeatures2Graphics(habitatUnits, hingeTSPoint, gpsBearing, hingeGPSPoint, view, gpsLayer, red);
                            transformFeatures2Graphics(habitatUnits, hingeTSPoint, compassBearing, hingeGPSPoint, view, compassLayer, red);
                        }

                        // turn off both graphics layers
                        (getGraphicsLayer(map, gpsLayer) as ILayer).Visible = false;
                        (getGraphicsLayer(map, compassLayer) as ILayer).Visible = false;

                        // project remaining benchmark and calculate errors
                        for (int k = 1; k <= 3; k++) {
                            if (k != i) {
                                key = i.ToString() + j.ToString() + k.ToString();
                                bmGPSPoint = gpsBenchmarks[k];
                                bmTransformedPoint = transformPoint(tsBenchmarks[k], hingeTSPoint, hingeGPSPoint, gpsBearing);
                                // The "H" entry stores the horizontal distance and the "Z" entry the
                                // height difference, transformed minus GPS, in map units.
                                errors["HGPS" + key] = Math.Sqrt(Math.Pow(bmTransformedPoint.X - bmGPSPoint.X, 2) + Math.Pow(bmTransformedPoint.Y - bmGPSPoint.Y, 2));
                                errors["ZGPS" + key] = bmTransformedPoint.Z - bmGPSPoint.Z;
                                bmTransformedPoint = transformPoint(tsBenchmarks[k], hingeTSPoint, hingeGPSPoint, compassBearing);
                                errors["HCompass" + key] = Math.Sqrt(Math.Pow(bmTransformedPoint.X - bmGPSPoint.X, 2) + Math.Pow(bmTransformedPoint.Y - bmGPSPoint.Y, 2));
                                errors["ZCompass" + key] = bmTransformedPoint.Z - bmGPSPoint.Z;
                            }
                        }
                    }
                }
            }
            // The default layer is keyed hinge, then bearing benchmark, as the layers are named.
            key = defaultHingeIndex.ToString() + defaultBearingIndex.ToString();
            if (isBearingGPS)
                (getGraphicsLayer(map, "gps" + key) as ILayer).Visible = true;
            else
                (getGraphicsLayer(map, "compass" + key) as ILayer).Visible = true;
        }
        #endregion

        #region SAVING DATA

        private string createFGDFeatureClassName(IFeatureClass fc) {
            IWorkspace2 ws2 = dataWorkspace as IWorkspace2;
            string name = (fc as IDataset).BrowseName;
            string origName = name;
            int i = 1;
            // Adds 1, 2 and so on after the browse name until no feature class in the workspace
            // has that name, so earlier saves are kept.
            while (ws2.get_NameExists(esriDatasetType.esriDTFeatureClass, name)) {
                name = origName + (i++).ToString();
            }
            return name;
        }

        private string createShapefileFeatureClassName(IFeatureClass fc) {
            return "";
        }


        private IFeatureClass createFGDFeatureClass(IFeatureClass inFc, string outName, ISpatialReference sr, IPoint hingePoint, double bearing, IPoint gpsPoint) {
            IFeatureDataset featDataset;

            // open the dataset or create it if it doesn't exist
            try {
                // All saved classes go into the "Projected" feature dataset. It is created with
                // the given spatial reference when opening fails, and any open error is treated as
                // missing.
                featDataset = dataWorkspace.OpenFeatureDataset("Projected");
            }
            catch {
                featDataset = dataWorkspace.CreateFeatureDataset("Projected", sr);
            }
            
            IFields fields = (inFc.Fields as IClone).Clone() as IFields;
            
            // create the feature class with the desired fields and spatial reference
            IFeatureClass outFc = featDataset.CreateFeatureClass(outName, fields, inFc.CLSID, inFc.EXTCLSID, inFc.FeatureType, inFc.ShapeFieldName, "");

            IFeatureCursor inCursor = inFc.Search(null, true);

            IFeatureCursor outCursor = outFc.Insert(false);
            IFeatureBuffer outBuffer = outFc.CreateFeatureBuffer();
            IFields inFields = inFc.Fields;
            IFields outFields = outBuffer.Fields;
            // Copies values by position, which relies on the cloned fields keeping the input
            // order. The shape field is transformed and fields that cannot be edited, such as the
            // object id, are skipped.
            int outShapeIndex = outCursor.FindField(outFc.ShapeFieldName); 
            IFeature inFeature = inCursor.NextFeature();
            while (inFeature != null) {
                for (int i = 0; i < inFields.FieldCount; i++) {
                    if (i == outShapeIndex)
                        outBuffer.Shape = transformGeometry(inFeature.Shape, hingePoint, gpsPoint, bearing);
                    else if (outFields.get_Field(i).Editable)
                        outBuffer.set_Value(i, inFeature.get_Value(i));
                }
                // One buffer is refilled for every feature. Each insert copies its current values.
                outCursor.InsertFeature(outBuffer);
                inFeature = inCursor.NextFeature();
            }
            return outFc;
        }


        private void transformFeatures(IFeatureClass fc, IPoint hingePoint, double bearing, IPoint gpsPoint) {
            IFeature feature;
            // Edits rows in place in the source class, storing each feature on its own.
            IFeatureCursor cursor = fc.Update(null, false);
            int shapeIndex = cursor.FindField(fc.ShapeFieldName);
            if (fc.ShapeType == esriGeometryType.esriGeometryPoint) {
                feature = cursor.NextFeature();
                while (feature != null) {
                    IPoint oldPoint = feature.Shape as IPoint;
                    IPoint newPoint = transformPoint(oldPoint, hingePoint, gpsPoint, bearing);
                    // Puts back the original Z, so this in-place update moves points only in plan.
                    newPoint.Z = oldPoint.Z;
                    feature.set_Value(shapeIndex, newPoint);
                    feature.Store();
                    feature = cursor.NextFeature();
                }
            }
            else if (fc.ShapeType == esriGeometryType.esriGeometryPolyline) {
                feature = cursor.NextFeature();
                while (feature != null) {
                    IPolyline oldLine = feature.Shape as IPolyline;
                    IPolyline newLine = transformPolyline(oldLine, hingePoint, gpsPoint, bearing);
                    feature.set_Value(shapeIndex, newLine);
                    feature.Store();
                    feature = cursor.NextFeature();
                }

            }
        }

        public void saveData(int hingeIndex, int fromBenchmarkIndex, int toBenchmarkIndex, bool isBearingGPS) {
            IPoint hingeGPSPoint = gpsBenchmarks[hingeIndex];
            IPoint hingeTSPoint = tsBenchmarks[hingeIndex];
            double bearing;
            // The bearing is looked up by the from and to indices, not by the hinge. Throws if
            // that direction was never set.
            if (isBearingGPS)
                bearing = gpsBearings[fromBenchmarkIndex.ToString() + toBenchmarkIndex.ToString()];
            else
                bearing = compassBearings[fromBenchmarkIndex.ToString() + toBenchmarkIndex.ToString()];
            bearing = getRotationAngle(fromBenchmarkIndex, toBenchmarkIndex, bearing);

            string fcName;
            // The same hinge and bearing are applied to every loaded class, and each one becomes a
            // new class in the workspace.
            if (controlPts != null) {
                fcName = createShapefileFeatureClassName(controlPts);
                fcName = createFGDFeatureClassName(controlPts);
                createFGDFeatureClass(controlPts, fcName, spatialRef, hingeTSPoint, bearing, hingeGPSPoint);
            }
            if (topoPts != null) {
                fcName = createFGDFeatureClassName(topoPts);
                createFGDFeatureClass(topoPts, fcName, spatialRef, hingeTSPoint, bearing, hingeGPSPoint);
            }
            if (waterEdgePts != null) {
                fcName = createFGDFeatureClassName(waterEdgePts);
                createFGDFeatureClass(waterEdgePts, fcName, spatialRef, hingeTSPoint, bearing, hingeGPSPoint);
            }
            if (softBreaklines != null) {
                fcName = createFGDFeatureClassName(softBreaklines);
                createFGDFeatureClass(softBreaklines, fcName, spatialRef, hingeTSPoint, bearing, hingeGPSPoint);
            }
            if (hardBreaklines != null) {
                fcName = createFGDFeatureClassName(hardBreaklines);
                createFGDFeatureClass(hardBreaklines, fcName, spatialRef, hingeTSPoint, bearing, hingeGPSPoint);
            }
            if (habitatUnits != null) {
                fcName = createFGDFeatureClassName(habitatUnits);
                createFGDFeatureClass(habitatUnits, fcName, spatialRef, hingeTSPoint, bearing, hingeGPSPoint);
            }

        }
        #endregion
        /// <summary>
        /// Returns false and sets error to -999 when the key has not been computed.
        /// </summary>
        public bool getError(string id, out double error) {
            if (errors.ContainsKey(id)) {
                error = errors[id];
                return true;
            }
            else {
                error = -999;
                return false;
            }
        }
    }
}
