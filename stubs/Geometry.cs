// Stand-in for the ArcObjects Geometry namespace, not the library: only the members that this
// program calls. Polylines and polygons hold a NetTopologySuite geometry; spatial references and
// projection go through ProjNET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;

namespace ESRI.ArcGIS.Geometry {
    public enum esriGeometryType { esriGeometryNull, esriGeometryPoint, esriGeometryPolyline, esriGeometryPolygon }

    public enum esriSRGeoCSType { esriSRGeoCS_WGS1984 = 4326, esriSRGeoCS_NAD1983 = 4269 }

    public interface IGeometry { }

    public interface IPoint : IGeometry {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
        ISpatialReference SpatialReference { get; set; }
        void Project(ISpatialReference newReferenceSystem);
    }

    public interface IPolyline : IGeometry { }

    public interface IPolygon : IGeometry { }

    public interface IPointCollection {
        int PointCount { get; }
        IPoint get_Point(int index);
        void UpdatePoint(int index, IPoint point);
    }

    public interface ILine2 {
        /// <summary>The angle in radians from the positive x axis, counterclockwise.</summary>
        double Angle { get; }
        void PutCoords(IPoint from, IPoint to);
    }

    public interface ISpatialReference {
        CoordinateSystem CoordinateSystem { get; }
    }

    public interface ISpatialReferenceFactory3 {
        ISpatialReference CreateGeographicCoordinateSystem(int gcsType);
        ISpatialReference CreateProjectedCoordinateSystem(int pcsType);
    }

    public class PointClass : IPoint, IClone {
        /// <summary>
        /// A new point starts at 0, 0, 0 here, whereas a new ArcObjects point is empty with NaN
        /// coordinates, so reading an unset coordinate gives 0 instead of NaN.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public ISpatialReference SpatialReference { get; set; }

        public IClone Clone() {
            return (IClone)MemberwiseClone();
        }

        /// <summary>Moves X and Y from the point's own spatial reference into the given one.</summary>
        public void Project(ISpatialReference newReferenceSystem) {
            ICoordinateTransformation transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(SpatialReference.CoordinateSystem, newReferenceSystem.CoordinateSystem);
            (X, Y) = transform.MathTransform.Transform(X, Y);
            SpatialReference = newReferenceSystem;
        }
    }

    public class LineClass : ILine2 {
        private double dx, dy;

        public double Angle {
            get { return Math.Atan2(dy, dx); }
        }

        public void PutCoords(IPoint from, IPoint to) {
            dx = to.X - from.X;
            dy = to.Y - from.Y;
        }
    }

    /// <summary>
    /// A polyline or polygon. Its points are the vertices of all its parts (rings, holes
    /// included) in order, a closed ring's last point included.
    /// </summary>
    public abstract class PointCollection : IPointCollection, IClone {
        public NtsGeometry Shape;

        private IEnumerable<CoordinateSequence> parts() {
            for (int i = 0; i < Shape.NumGeometries; i++) {
                if (Shape.GetGeometryN(i) is Polygon polygon) {
                    yield return polygon.Shell.CoordinateSequence;
                    foreach (LinearRing hole in polygon.Holes)
                        yield return hole.CoordinateSequence;
                }
                else
                    yield return ((LineString)Shape.GetGeometryN(i)).CoordinateSequence;
            }
        }

        private CoordinateSequence find(ref int index) {
            foreach (CoordinateSequence part in parts()) {
                if (index < part.Count)
                    return part;
                index -= part.Count;
            }
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        public int PointCount {
            get { return parts().Sum(part => part.Count); }
        }

        public IPoint get_Point(int index) {
            CoordinateSequence part = find(ref index);
            return new PointClass { X = part.GetX(index), Y = part.GetY(index), Z = part.GetZ(index) };
        }

        public void UpdatePoint(int index, IPoint point) {
            CoordinateSequence part = find(ref index);
            part.SetX(index, point.X);
            part.SetY(index, point.Y);
            part.SetZ(index, point.Z);
            Shape.GeometryChanged();
        }

        public IClone Clone() {
            PointCollection copy = (PointCollection)MemberwiseClone();
            copy.Shape = Shape.Copy();
            return copy;
        }

        /// <summary>Wraps a shape read from a shapefile.</summary>
        public static IGeometry FromShape(NtsGeometry shape) {
            if (shape is Point point)
                return new PointClass { X = point.X, Y = point.Y, Z = point.Z };
            if (shape is IPolygonal)
                return new PolygonClass { Shape = shape };
            return new PolylineClass { Shape = shape };
        }

        /// <summary>The shape to write into a shapefile.</summary>
        public static NtsGeometry ToShape(IGeometry geometry) {
            if (geometry is IPoint point)
                return new GeometryFactory().CreatePoint(new CoordinateZ(point.X, point.Y, point.Z));
            return ((PointCollection)geometry).Shape;
        }
    }

    public class PolylineClass : PointCollection, IPolyline { }

    public class PolygonClass : PointCollection, IPolygon { }

    public class SpatialReference : ISpatialReference {
        public SpatialReference(CoordinateSystem coordinateSystem) {
            CoordinateSystem = coordinateSystem;
        }

        public CoordinateSystem CoordinateSystem { get; }
    }

    /// <summary>
    /// Makes WGS 84 (4326) and NAD 83 (4269), and UTM on them: 326zz and 327zz (north and south on
    /// WGS 84), 269zz (north on NAD 83). NAD 83 has no datum shift to WGS 84.
    /// </summary>
    public class SpatialReferenceEnvironmentClass : ISpatialReferenceFactory3 {
        private const string nad83 = "GEOGCS[\"NAD83\",DATUM[\"North_American_Datum_1983\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";
        private const string nad83Utm = "PROJCS[\"NAD83 / UTM zone {0}N\",{1},PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",{2}],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";

        public ISpatialReference CreateGeographicCoordinateSystem(int gcsType) {
            if (gcsType == 4326)
                return new SpatialReference(GeographicCoordinateSystem.WGS84);
            if (gcsType == 4269)
                return new SpatialReference(new CoordinateSystemFactory().CreateFromWkt(nad83));
            // Any other code throws here, while the ArcObjects factory accepts many more
            // geographic coordinate systems.
            throw new ArgumentException("Unknown geographic coordinate system " + gcsType);
        }

        public ISpatialReference CreateProjectedCoordinateSystem(int pcsType) {
            int zone = pcsType % 100;
            if (zone < 1 || zone > 60)
                throw new ArgumentException("Unknown projected coordinate system " + pcsType);
            switch (pcsType / 100) {
                case 326:
                    return new SpatialReference(ProjectedCoordinateSystem.WGS84_UTM(zone, true));
                case 327:
                    return new SpatialReference(ProjectedCoordinateSystem.WGS84_UTM(zone, false));
                case 269:
                    return new SpatialReference(new CoordinateSystemFactory().CreateFromWkt(String.Format(CultureInfo.InvariantCulture, nad83Utm, zone, nad83, zone * 6 - 183)));
                default:
                    // Codes outside the three UTM families throw here, while the ArcObjects
                    // factory knows many other projected coordinate systems.
                    throw new ArgumentException("Unknown projected coordinate system " + pcsType);
            }
        }
    }
}
