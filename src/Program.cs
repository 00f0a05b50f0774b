/*
 * Drives a TransformClass from a text script and prints results to a TextWriter. Run splits each
 * line on whitespace and passes the first word, the remaining words and the untouched rest of the
 * line to runCommand. runCommand maps each command to TransformClass calls or to reads of the
 * map's graphics sublayers. State carries across commands within one run: transform fills the map
 * that show walks, and every layer name show displays is collected and later handed to
 * createReport. The small helpers parse numbers in the invariant culture and turn layers and
 * geometries into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Carto;

namespace CHAMP {
    /// <summary>
    /// The start: reads commands, one a line, from standard input and runs each through
    /// TransformClass. Blank lines and lines starting with # are skipped, and an exception prints
    /// "Error: message" and the loop goes on. The README lists the commands.
    /// </summary>
    class Program {
        static void Main() {
            Run(Console.In, Console.Out);
        }

        /// <summary>
        /// The TransformClass, the MapClass and the list of shown layer names live for one whole
        /// call, so each command sees what earlier lines set, and a new call to Run starts from
        /// nothing. Reading stops when ReadLine returns null at the end of input.
        /// </summary>
        public static void Run(TextReader input, TextWriter output) {
            TransformClass transform = new TransformClass();
            MapClass map = new MapClass();
            List<string> viewed = new List<string>();
            string line;
            while ((line = input.ReadLine()) != null) {
                // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps
                // between repeated spaces. For example, "topo  data/my points" gives args ["topo",
                // "data/my", "points"], which is why path and name commands read rest instead of
                // args.
                string[] args = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length == 0 || args[0].StartsWith("#"))
                    continue;
                try {
                    // args[0] is the first run of non-whitespace, so the trimmed line always
                    // begins with it. Cutting off its length and trimming again leaves rest with
                    // its inner spaces intact, "data/my points" in the example above.
                    runCommand(transform, map, viewed, args, line.Trim().Substring(args[0].Length).Trim(), output);
                }
                catch (Exception e) {
                    // Any failure lands here and the loop goes on to the next line. That includes
                    // a missing argument (an IndexOutOfRangeException from args[n]), bad numbers
                    // and unknown enum names.
                    output.WriteLine("Error: " + e.Message);
                }
            }
        }

        /// <summary>Runs one command; rest is the line after the command word, for a path or name.</summary>
        private static void runCommand(TransformClass transform, MapClass map, List<string> viewed, string[] args, string rest, TextWriter output) {
            switch (args[0]) {
                case "workspace":
                    // The factory is chosen only by a case-sensitive ".gdb" ending on the path;
                    // every other path is opened as a shapefile folder.
                    IWorkspaceFactory2 factory = rest.EndsWith(".gdb") ? new FileGDBWorkspaceFactoryClass() : new ShapefileWorkspaceFactoryClass();
                    transform.setWorkspace(factory.OpenFromFile(rest, 0) as IFeatureWorkspace);
                    output.WriteLine(transform.getWorkspacePath());
                    break;
                case "classes":
                    // Parsing ignores case, so "point" or "Polyline" becomes esriGeometryPoint or
                    // esriGeometryPolyline; an unknown name throws.
                    esriGeometryType shapeType = Enum.Parse<esriGeometryType>("esriGeometry" + args[1], true);
                    foreach (IDatasetName name in transform.getFeatureClassNames(shapeType))
                        output.WriteLine(name.Name);
                    break;
                case "control":
                    // Asks getFeatureClassNames for every esriGeometryType value and keeps the
                    // first class whose name equals rest exactly. No match throws before
                    // setControlPoints is called.
                    IDatasetName control = Enum.GetValues<esriGeometryType>().SelectMany(transform.getFeatureClassNames).FirstOrDefault(name => name.Name == rest);
                    transform.setControlPoints(control ?? throw new Exception("No feature class " + rest));
                    break;
                case "fields":
                    transform.getAttFields().ForEach(output.WriteLine);
                    break;
                case "field":
                    transform.setAttField(rest);
                    break;
                case "values":
                    transform.getAttValues().ForEach(output.WriteLine);
                    break;
                case "benchmark":
                    // The same benchmark number and name go both to setTSBenchmark and to
                    // SetAttId.
                    transform.setTSBenchmark(integer(args[1]), args[2]);
                    transform.SetAttId(integer(args[1]), args[2]);
                    break;
                case "sr":
                    // args[1] is a projected coordinate system code such as 32610, built through
                    // the spatial reference factory.
                    transform.setSpatialReference(new SpatialReferenceEnvironmentClass().CreateProjectedCoordinateSystem(integer(args[1])));
                    break;
                case "gps":
                    transform.setBenchmarkProj(integer(args[1]), number(args[2]), number(args[3]), number(args[4]));
                    break;
                case "dd":
                    transform.setBenchmarkDD(integer(args[1]), number(args[2]), number(args[3]), number(args[4]), datum(args[5]));
                    break;
                case "dms":
                    transform.setBenchmarkDMS(integer(args[1]), args[2], args[3], number(args[4]), datum(args[5]));
                    break;
                case "compass":
                    transform.setCompassBearing(integer(args[1]), integer(args[2]), number(args[3]));
                    break;
                case "topo":
                    transform.setTopoPoints(rest);
                    break;
                case "wateredge":
                    transform.setWaterEdgePoints(rest);
                    break;
                case "hard":
                    transform.setHardBreaklines(rest);
                    break;
                case "soft":
                    transform.setSoftBreaklines(rest);
                    break;
                case "habitat":
                    transform.setHabitatUnits(rest);
                    break;
                case "transform":
                    transform.calculateGPSBearings();
                    // Only the exact word "gps" selects true; any other fourth word selects false.
                    transform.transformData(map, integer(args[1]), integer(args[2]), args[3] == "gps");
                    // After the transform, lists every graphics sublayer of the map with its
                    // visibility.
                    foreach (ILayer layer in layers(map))
                        output.WriteLine(layer.Name + (layer.Visible ? " visible" : " hidden"));
                    break;
                case "show":
                    IGraphicsContainer shown = null;
                    foreach (ILayer layer in layers(map)) {
                        // Hides every sublayer except those named exactly args[1]. If several
                        // share that name, the last one becomes the layer whose elements are
                        // printed.
                        layer.Visible = layer.Name == args[1];
                        if (layer.Visible)
                            shown = layer as IGraphicsContainer;
                    }
                    if (shown == null)
                        throw new Exception("No graphics layer " + args[1]);
                    // The name is recorded only once a matching layer was found, repeats included,
                    // and the whole list later goes to createReport.
                    viewed.Add(args[1]);
                    // Reset rewinds the container, so Next starts from the first element even if
                    // the layer was walked before.
                    shown.Reset();
                    for (IElement element = shown.Next(); element != null; element = shown.Next())
                        output.WriteLine(points(element.Geometry));
                    break;
                case "error":
                    transform.getError(args[1], out double error);
                    // The error prints with three decimals and a point in every locale; for
                    // example, 1.23456 gives "1.235".
                    output.WriteLine(args[1] + " " + error.ToString("0.000", CultureInfo.InvariantCulture));
                    break;
                case "report":
                    transform.createReport(integer(args[1]), integer(args[2]), integer(args[3]), args[4] == "gps", viewed);
                    break;
                case "save":
                    transform.saveData(integer(args[1]), integer(args[2]), integer(args[3]), args[4] == "gps");
                    break;
                default:
                    throw new Exception("Unknown command " + args[0]);
            }
        }

        private static int integer(string text) {
            // Uses the invariant culture so a script reads the same on any machine. Text that is
            // not an integer, or lies outside the Int32 range, throws and Run prints it as an
            // error.
            return Int32.Parse(text, CultureInfo.InvariantCulture);
        }

        private static double number(string text) {
            // Uses the invariant culture, so "2.5" always means two and a half.
            return Double.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>WGS1984 or NAD1983.</summary>
        private static esriSRGeoCSType datum(string name) {
            // Parsing is case-sensitive, so "WGS1984" works and "wgs1984" throws.
            return Enum.Parse<esriSRGeoCSType>("esriSRGeoCS_" + name);
        }

        private static IEnumerable<ILayer> layers(MapClass map) {
            // If BasicGraphicsLayer is not an ICompositeLayer, the as cast gives null and
            // composite.Count throws a NullReferenceException.
            ICompositeLayer composite = map.BasicGraphicsLayer as ICompositeLayer;
            // The sublayers are read by index lazily: the count is taken now, and each get_Layer
            // runs while the caller enumerates.
            return Enumerable.Range(0, composite.Count).Select(composite.get_Layer);
        }

        /// <summary>A point, or every point of a polyline or polygon, as "x y z", comma-separated.</summary>
        private static string points(IGeometry geometry) {
            IPointCollection collection = geometry as IPointCollection;
            // A geometry without a point collection is taken as a single point, and the cast
            // throws for anything else. A polygon yields every vertex of every ring, so a closed
            // ring's first point appears again at its end.
            IEnumerable<IPoint> all = collection == null ? new[] { (IPoint)geometry } : Enumerable.Range(0, collection.PointCount).Select(collection.get_Point);
            return String.Join(", ", all.Select(point => String.Format(CultureInfo.InvariantCulture, "{0:0.000} {1:0.000} {2:0.000}", point.X, point.Y, point.Z)));
        }
    }
}
