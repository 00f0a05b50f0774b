/*
 * Checks TransformClass and Program.Run against a copy of the sample site. Each test copies
 * sample/ into its own temporary directory and opens Site.gdb there. site() then sets control
 * points, benchmarks and bearings before the test calls transformData, getError, createReport or
 * saveData. turn() makes every benchmark's GPS position from its survey coordinates, so an exact
 * fit should leave no misfit and a deliberate shift gives a known error. Because no two tests
 * share a directory, the reports and Projected shapefiles one test writes cannot change another
 * test's free-name numbering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.IO.Esri;
using Xunit;

namespace CHAMP.Tests {
    public class TransformTests {
        /// <summary>
        /// Resolved four directories above the folder holding the test binaries.
        /// </summary>
        private static readonly string sample = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../sample"));
        /// <summary>
        /// Index 0 is null so survey[i] is benchmark i (1 to 3), each as x, y, z in the survey
        /// frame; BM1 at (1000, 1000, 100) is the pivot used by turn().
        /// </summary>
        private static readonly double[][] survey = { null, new[] { 1000.0, 1000, 100 }, new[] { 1042.3, 1071.8, 101.25 }, new[] { 962.5, 1058.4, 99.87 } };

        /// <summary>A fresh copy of sample/, without what a run of the start wrote into it.</summary>
        private static string CopySample() {
            // CreateTempSubdirectory gives a new unique folder on every call, so tests never see
            // each other's output.
            string dir = Directory.CreateTempSubdirectory("champ").FullName;
            // Any path containing "Projected" or "champ_report" is skipped, so saves and reports
            // start their name numbering from scratch in the copy.
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories).Where(f => !f.Contains("Projected") && !f.Contains("champ_report"))) {
                // Keeping the path relative to sample/ keeps files nested inside Site.gdb and its
                // subfolders in place.
                string copy = Path.Combine(dir, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return dir;
        }

        /// <summary>A survey point in the GPS frame: turned 25 degrees clockwise about BM1 and moved onto BM1's GPS position.</summary>
        private static double[] turn(double[] point) {
            // A negative angle in the standard rotation formula turns clockwise; dx and dy are
            // offsets from BM1.
            double angle = -25 * Math.PI / 180, dx = point[0] - 1000, dy = point[1] - 1000;
            // For BM2, dx 42.3 and dy 71.8 with cos 0.906308 and sin -0.422618 give x 500123.45 +
            // 38.337 + 30.344 = 500192.131, y 4987654.32 - 17.877 + 65.073 = 4987701.516 and z
            // 101.25 + 1103.5 = 1204.75, the line the session test expects. BM1 maps onto
            // (500123.45, 4987654.32, 1203.5).
            return new[] { 500123.45 + dx * Math.Cos(angle) - dy * Math.Sin(angle), 4987654.32 + dx * Math.Sin(angle) + dy * Math.Cos(angle), point[2] + 1103.5 };
        }

        /// <summary>
        /// Sets only the workspace, so tests that need unset control points or fields start here.
        /// </summary>
        private static TransformClass open(string dir) {
            TransformClass transform = new TransformClass();
            transform.setWorkspace(new FileGDBWorkspaceFactoryClass().OpenFromFile(Path.Combine(dir, "Site.gdb"), 0) as IFeatureWorkspace);
            return transform;
        }

        /// <summary>The sample site with benchmarks BM1-BM3, their GPS positions an exact turn of the survey, and the sample's compass bearings.</summary>
        private static TransformClass site(string dir) {
            TransformClass transform = open(dir);
            // The first point class listed is ControlPoints, as the workspace test shows.
            transform.setControlPoints(transform.getFeatureClassNames(esriGeometryType.esriGeometryPoint)[0]);
            transform.setAttField("PointID");
            transform.setSpatialReference(new SpatialReferenceEnvironmentClass().CreateProjectedCoordinateSystem(32611));
            // Each benchmark gets the same id "BM" + i as its attribute value and as its survey
            // benchmark, and the exact GPS position turn() gives it.
            for (int i = 1; i <= 3; i++) {
                transform.SetAttId(i, "BM" + i);
                transform.setTSBenchmark(i, "BM" + i);
                double[] gps = turn(survey[i]);
                transform.setBenchmarkProj(i, gps[0], gps[1], gps[2]);
            }
            // Bearings are given once per pair, in degrees; the compass test relies on the reverse
            // directions being filled in.
            transform.setCompassBearing(1, 2, 57.0);
            transform.setCompassBearing(1, 3, 351.5);
            transform.setCompassBearing(2, 3, 286.0);
            // Called after all three GPS positions are set; the DD/DMS test calls it again after
            // changing them.
            transform.calculateGPSBearings();
            return transform;
        }

        private static string thrown(Action action) {
            // Assert.Throws matches the exact type, so a subclass of Exception would fail these
            // tests.
            return Assert.Throws<Exception>(action).Message;
        }

        [Fact]
        public void Start_RunsTheSampleSessionAndGoesOnAfterAnError() {
            string dir = CopySample();
            // Paths in the saved session point at sample/, so they are rewritten to point into the
            // copy.
            string session = File.ReadAllText(Path.Combine(dir, "session.txt")).Replace("sample/", dir + "/");
            StringWriter output = new StringWriter();
            // The two extra commands run after the whole session: an id with no control point,
            // then a misfit key that is never computed.
            Program.Run(new StringReader(session + "benchmark 1 BM9\nerror HGPS111\n"), output);
            string[] lines = output.ToString().Split(Environment.NewLine);
            Assert.Equal("Error: Invalid attribute", Assert.Single(lines, line => line.StartsWith("Error:")));
            // The output ends with a newline, so the last split element is empty and the key's
            // line is second to last.
            Assert.Equal("HGPS111 -999.000", lines[lines.Length - 2]);
            // show gps12 prints BM2 at its GPS position.
            Assert.Contains("500192.131 4987701.516 1204.750", lines);
            Assert.True(File.Exists(Path.Combine(dir, "champ_report.txt")));
            string[] saved = { "ControlPoints1.shp", "HabitatUnits.shp", "HardBreaklines1.shp", "SoftBreaklines1.shp", "TopoPoints1.shp", "WaterEdge1.shp" };
            // Order() sorts the names so the check does not depend on the order the directory
            // lists files.
            Assert.Equal(saved, Directory.GetFiles(Path.Combine(dir, "Site.gdb", "Projected"), "*.shp").Select(Path.GetFileName).Order());
        }

        [Fact]
        public void Workspace_ListsClassesOfOneShapeInsideFeatureDatasetsToo() {
            string dir = CopySample();
            TransformClass transform = open(dir);
            Assert.Equal(Path.Combine(dir, "Site.gdb"), transform.getWorkspacePath());
            // TopoPoints sits in the Survey feature dataset (the path in the shapefile test), so
            // its listing shows that nested classes are found.
            Assert.Equal(new[] { "ControlPoints", "TopoPoints", "WaterEdge" }, transform.getFeatureClassNames(esriGeometryType.esriGeometryPoint).Select(name => name.Name));
            Assert.Equal(new[] { "HardBreaklines", "SoftBreaklines" }, transform.getFeatureClassNames(esriGeometryType.esriGeometryPolyline).Select(name => name.Name));
        }

        [Fact]
        public void ControlPoints_OfferTextFieldsAndTheirDistinctValues() {
            TransformClass transform = open(CopySample());
            IDatasetName lines = transform.getFeatureClassNames(esriGeometryType.esriGeometryPolyline)[0];
            // The first polyline class is HardBreaklines, and it must be refused as a
            // control-point source.
            Assert.Equal("HardBreaklines is not a point feature class", thrown(() => transform.setControlPoints(lines)));
            transform.setControlPoints(transform.getFeatureClassNames(esriGeometryType.esriGeometryPoint)[0]);
            // Only the text fields are offered.
            Assert.Equal(new[] { "Desc", "PointID" }, transform.getAttFields());
            Assert.Equal("Field Nope does not exist", thrown(() => transform.setAttField("Nope")));
            transform.setAttField("Desc");
            // The values are distinct and sorted: the five control points share four Desc values,
            // so "Control point" appears once.
            Assert.Equal(new[] { "Benchmark 1, rebar", "Benchmark 2, rebar", "Benchmark 3, rebar", "Control point" }, transform.getAttValues());
        }

        [Fact]
        public void Benchmark_IdWithNoControlPointIsInvalid() {
            TransformClass transform = site(CopySample());
            // No control point has PointID BM'1, so the id is refused.
            Assert.Equal("Invalid attribute", thrown(() => transform.setTSBenchmark(1, "BM'1")));
        }

        [Fact]
        public void SurveyClasses_LoadFromShapefileOrPathInsideGeodatabase() {
            string dir = CopySample();
            TransformClass transform = new TransformClass();
            string topo = Path.Combine(dir, "Site.gdb", "Survey", "TopoPoints");
            // A path inside the geodatabase loads as well as a shapefile.
            transform.setTopoPoints(topo);
            transform.setHabitatUnits(Path.Combine(dir, "HabitatUnits.shp"));
            Assert.Equal(topo + " is not a polyline feature class", thrown(() => transform.setHardBreaklines(topo)));
            // Without Site.gdb in it, this path names nothing.
            string nowhere = Path.Combine(dir, "Survey", "TopoPoints");
            Assert.Equal("Invalid data path: " + nowhere, thrown(() => transform.setSoftBreaklines(nowhere)));
        }

        [Fact]
        public void GpsBenchmarks_InDecimalDegreesOrDmsLandOnTheirUtmPoints() {
            TransformClass transform = site(CopySample());
            // BM2 and BM3 from the sample's DD and DMS alone, within millimetres of site()'s exact turn.
            transform.setBenchmarkProj(2, 0, 0, 0);
            transform.setBenchmarkProj(3, 0, 0, 0);
            transform.setBenchmarkDD(2, -116.99756045, 45.04276901, 1204.75, esriSRGeoCSType.esriSRGeoCS_WGS1984);
            // Longitude with degree, minute and second signs and latitude with colons are both
            // accepted.
            transform.setBenchmarkDMS(3, "-116°59'54.7824\"", "45:2:34.6679", 1203.37, esriSRGeoCSType.esriSRGeoCS_WGS1984);
            transform.calculateGPSBearings();
            transform.transformData(new MapClass(), 1, 2, true);
            foreach (string key in new[] { "HGPS123", "ZGPS123", "HGPS132", "ZGPS132" }) {
                transform.getError(key, out double error);
                // Each misfit must stay within 5 cm either way.
                Assert.InRange(error, -0.05, 0.05);
            }
            // A latitude of 95 is beyond 90 degrees and is refused.
            Assert.Equal("Invalid coordinate", thrown(() => transform.setBenchmarkDD(2, -117, 95, 0, esriSRGeoCSType.esriSRGeoCS_WGS1984)));
        }

        [Fact]
        public void CompassBearing_FillsTheReverseAndRejectsOtherIndices() {
            TransformClass transform = site(CopySample());
            // A bearing from a benchmark to itself is refused.
            Assert.Equal("Invalid indices", thrown(() => transform.setCompassBearing(1, 1, 10)));
            // site() sets 1-2, 1-3 and 2-3 only; the preview needs all six directions.
            transform.transformData(new MapClass(), 1, 2, false);
            // The key follows the same three-digit pattern as the GPS keys; it exists only if
            // bearings that site() never set were filled in.
            Assert.True(transform.getError("HCompass213", out _));
        }

        private static List<IElement> elements(IGraphicsContainer layer) {
            List<IElement> all = new List<IElement>();
            // Reset lets a second walk over the same layer, as at the redraw check, start again
            // from the first element.
            layer.Reset();
            for (IElement element = layer.Next(); element != null; element = layer.Next())
                all.Add(element);
            return all;
        }

        [Fact]
        public void Preview_DrawsHabitatUnitsShowsTheChosenLayerAndRedrawsOnce() {
            string dir = CopySample();
            TransformClass transform = site(dir);
            transform.setHabitatUnits(Path.Combine(dir, "HabitatUnits.shp"));
            MapClass map = new MapClass();
            // With 2, 1 and true, the one visible layer must be gps21.
            transform.transformData(map, 2, 1, true);
            ICompositeLayer composite = map.BasicGraphicsLayer as ICompositeLayer;
            List<ILayer> layers = Enumerable.Range(0, composite.Count).Select(composite.get_Layer).ToList();
            Assert.Equal(new[] { "gps21" }, layers.Where(layer => layer.Visible).Select(layer => layer.Name));
            // The Pool unit's first corner (995, 1020, 99.3), turned onto the GPS frame.
            IPolygon pool = elements(layers.Single(layer => layer.Visible) as IGraphicsContainer).OfType<PolygonElementClass>().First().Geometry as IPolygon;
            IPoint corner = (pool as IPointCollection).get_Point(0);
            double[] gps = turn(new[] { 995, 1020, 99.3 });
            Assert.InRange(Math.Abs(corner.X - gps[0]) + Math.Abs(corner.Y - gps[1]) + Math.Abs(corner.Z - gps[2]), 0, 1e-6);
            int[] counts = layers.Select(layer => elements(layer as IGraphicsContainer).Count).ToArray();
            // Every preview layer must hold seven elements.
            Assert.All(counts, count => Assert.Equal(7, count));
            // After a second identical call the counts must not change, so the drawing is replaced
            // rather than added to.
            transform.transformData(map, 2, 1, true);
            Assert.Equal(counts, layers.Select(layer => elements(layer as IGraphicsContainer).Count));
        }

        [Fact]
        public void Error_KeyNeverComputedGivesFalseAndMinus999() {
            TransformClass transform = site(CopySample());
            transform.transformData(new MapClass(), 1, 2, true);
            // A hinge equal to the benchmark is skipped in the transform test's loops, so this key
            // has no value.
            Assert.False(transform.getError("HGPS111", out double error));
            Assert.Equal(-999, error);
        }

        [Fact]
        public void Report_MarksViewedAndChosenRowsUnderAFreeName() {
            string dir = CopySample();
            TransformClass transform = site(dir);
            transform.transformData(new MapClass(), 1, 2, true);
            // The first report has gps12 and compass21 viewed and GPS 1-2 chosen; the second finds
            // champ_report.txt taken and becomes champ_report1.txt.
            transform.createReport(1, 1, 2, true, new List<string> { "gps12", "compass21" });
            transform.createReport(1, 1, 3, false, new List<string>());
            string[] rows = File.ReadAllLines(Path.Combine(dir, "champ_report.txt")).Where(row => row.StartsWith("BM ")).ToArray();
            // Twelve benchmark rows are expected, and the two columns mark viewed and chosen.
            Assert.Equal(12, rows.Length);
            // gps12 is both viewed and chosen, so both columns are marked.
            Assert.EndsWith("  x\t\t  x", rows.Single(row => row.StartsWith("BM 1\tGPS BM 2\t")));
            // compass21 was only viewed.
            Assert.EndsWith("  x\t\t   ", rows.Single(row => row.StartsWith("BM 2\tCompass BM 1\t")));
            Assert.Equal(10, rows.Count(row => row.EndsWith("   \t\t   ")));
            // The second report chose compass 1-3 with nothing viewed.
            Assert.EndsWith("   \t\t  x", File.ReadAllLines(Path.Combine(dir, "champ_report1.txt")).Single(row => row.StartsWith("BM 1\tCompass BM 3\t")));
            // Inside a folder workspace rather than beside it.
            transform.setWorkspace(new ShapefileWorkspaceFactoryClass().OpenFromFile(dir, 0) as IFeatureWorkspace);
            transform.createReport(1, 1, 2, true, new List<string>());
            Assert.True(File.Exists(Path.Combine(dir, "champ_report2.txt")));
        }

        [Fact]
        public void Transform_FitsAnExactTurnAndReportsPlanAndHeightMisfits() {
            string dir = CopySample();
            TransformClass transform = site(dir);
            transform.transformData(new MapClass(), 1, 2, true);
            // Every hinge is paired with every two benchmarks other than the hinge, including the
            // same benchmark twice; an exact turn leaves all of them within 1e-6.
            for (int hinge = 1; hinge <= 3; hinge++) {
                for (int bm = 1; bm <= 3; bm++) {
                    for (int other = 1; other <= 3; other++) {
                        if (bm != hinge && other != hinge) {
                            Assert.True(transform.getError("HGPS" + hinge + bm + other, out double dH));
                            transform.getError("ZGPS" + hinge + bm + other, out double dZ);
                            Assert.InRange(Math.Abs(dH) + Math.Abs(dZ), 0, 1e-6);
                        }
                    }
                }
            }
            // Compass 1 to 2 (57.0, the GPS gives 55.5) under hinge 1 misses BM2 by about 2.2 m.
            transform.getError("HCompass122", out double miss);
            Assert.InRange(miss, 2.1, 2.3);
            // The first three saved control points must be the benchmarks at their GPS positions.
            transform.saveData(2, 2, 3, true);
            NetTopologySuite.Geometries.Geometry[] saved = Shapefile.ReadAllGeometries(Path.Combine(dir, "Site.gdb", "Projected", "ControlPoints1.shp"));
            for (int i = 1; i <= 3; i++) {
                double[] gps = turn(survey[i]);
                NetTopologySuite.Geometries.Coordinate point = saved[i - 1].Coordinate;
                Assert.InRange(Math.Abs(point.X - gps[0]) + Math.Abs(point.Y - gps[1]) + Math.Abs(point.Z - gps[2]), 0, 1e-6);
            }
            // BM3's GPS position 0.3 m east, 0.4 m north and 0.25 m higher: dH 0.5, dZ -0.25.
            double[] bm3 = turn(survey[3]);
            // The plan shift of 0.3 east and 0.4 north is a 3-4-5 triangle, so the distance is
            // 0.5; dZ turns negative when the GPS height sits above the fitted height.
            transform.setBenchmarkProj(3, bm3[0] + 0.3, bm3[1] + 0.4, bm3[2] + 0.25);
            transform.transformData(new MapClass(), 1, 2, true);
            transform.getError("HGPS123", out double dH3);
            transform.getError("ZGPS123", out double dZ3);
            Assert.Equal(0.5, dH3, 6);
            Assert.Equal(-0.25, dZ3, 6);
        }

        [Fact]
        public void Save_WritesACopyOfEveryLoadedClassUnderAFreeName() {
            string dir = CopySample();
            TransformClass transform = site(dir);
            transform.setHabitatUnits(Path.Combine(dir, "HabitatUnits.shp"));
            // Out.gdb starts as an empty directory opened as a file geodatabase.
            string output = Directory.CreateDirectory(Path.Combine(dir, "Out.gdb")).FullName;
            transform.setWorkspace(new FileGDBWorkspaceFactoryClass().OpenFromFile(output, 0) as IFeatureWorkspace);
            transform.saveData(1, 1, 2, true);
            // The second save finds the first names taken and writes under names ending in 1.
            transform.saveData(2, 2, 3, false);
            string projected = Path.Combine(output, "Projected");
            Assert.Equal(new[] { "ControlPoints.shp", "ControlPoints1.shp", "HabitatUnits.shp", "HabitatUnits1.shp" }, Directory.GetFiles(projected, "*.shp").Select(Path.GetFileName).Order());
            // Five control points and two habitat units are copied.
            Assert.Equal(5, Shapefile.ReadAllGeometries(Path.Combine(projected, "ControlPoints1.shp")).Length);
            Assert.Equal(2, Shapefile.ReadAllGeometries(Path.Combine(projected, "HabitatUnits1.shp")).Length);
        }
    }
}
