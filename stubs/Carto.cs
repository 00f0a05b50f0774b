// Stand-in for the ArcObjects Carto and Display namespaces, not the library: only the members that
// this program calls. The map holds its graphics layers, elements, symbols and colors in memory
// and is never drawn.
using System.Collections.Generic;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Display {
    public interface IColor { }

    public interface IRgbColor : IColor {
        int Red { get; set; }
        int Green { get; set; }
        int Blue { get; set; }
    }

    public interface ISimpleMarkerSymbol {
        double Size { get; set; }
        IColor Color { get; set; }
    }

    public interface ISimpleLineSymbol {
        IColor Color { get; set; }
    }

    public interface ISimpleFillSymbol {
        IColor Color { get; set; }
    }

    public class RgbColorClass : IRgbColor {
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
    }

    public class SimpleMarkerSymbolClass : ISimpleMarkerSymbol {
        public double Size { get; set; }
        public IColor Color { get; set; }
    }

    public class SimpleLineSymbolClass : ISimpleLineSymbol {
        public IColor Color { get; set; }
    }

    public class SimpleFillSymbolClass : ISimpleFillSymbol {
        public IColor Color { get; set; }
    }
}

namespace ESRI.ArcGIS.Carto {
    public interface IActiveView {
        IMap FocusMap { get; }
        void Refresh();
    }

    public interface IMap {
        IGraphicsLayer BasicGraphicsLayer { get; }
    }

    public interface ILayer {
        string Name { get; set; }
        bool Visible { get; set; }
    }

    public interface IGraphicsLayer { }

    public interface ICompositeLayer {
        int Count { get; }
        ILayer get_Layer(int index);
    }

    public interface ICompositeGraphicsLayer {
        IGraphicsLayer AddLayer(string name, object extension);
    }

    public interface IGraphicsContainer {
        void AddElement(IElement element, int zorder);
        void DeleteAllElements();
        void Reset();
        IElement Next();
    }

    public interface IElement {
        IGeometry Geometry { get; set; }
    }

    public interface IMarkerElement {
        ISimpleMarkerSymbol Symbol { get; set; }
    }

    public interface ILineElement {
        ISimpleLineSymbol Symbol { get; set; }
    }

    public interface IFillShapeElement {
        ISimpleFillSymbol Symbol { get; set; }
    }

    public class MarkerElementClass : IElement, IMarkerElement {
        public IGeometry Geometry { get; set; }
        public ISimpleMarkerSymbol Symbol { get; set; }
    }

    public class LineElementClass : IElement, ILineElement {
        public IGeometry Geometry { get; set; }
        public ISimpleLineSymbol Symbol { get; set; }
    }

    public class PolygonElementClass : IElement, IFillShapeElement {
        public IGeometry Geometry { get; set; }
        public ISimpleFillSymbol Symbol { get; set; }
    }

    /// <summary>A named graphics sublayer; Reset and Next walk its elements.</summary>
    public class GraphicsLayer : ILayer, IGraphicsLayer, IGraphicsContainer {
        private readonly List<IElement> elements = new List<IElement>();
        private int next;

        public string Name { get; set; }
        public bool Visible { get; set; } = true;

        public void AddElement(IElement element, int zorder) {
            elements.Add(element);
        }

        public void DeleteAllElements() {
            elements.Clear();
        }

        public void Reset() {
            next = 0;
        }

        public IElement Next() {
            return next < elements.Count ? elements[next++] : null;
        }
    }

    /// <summary>The map's basic graphics layer, which holds the named sublayers.</summary>
    public class CompositeGraphicsLayer : IGraphicsLayer, ICompositeLayer, ICompositeGraphicsLayer {
        private readonly List<GraphicsLayer> layers = new List<GraphicsLayer>();

        public int Count {
            get { return layers.Count; }
        }

        public ILayer get_Layer(int index) {
            return layers[index];
        }

        public IGraphicsLayer AddLayer(string name, object extension) {
            GraphicsLayer layer = new GraphicsLayer { Name = name };
            layers.Add(layer);
            return layer;
        }
    }

    public class MapClass : IMap, IActiveView {
        public IGraphicsLayer BasicGraphicsLayer { get; } = new CompositeGraphicsLayer();

        public IMap FocusMap {
            get { return this; }
        }

        /// <summary>Draws nothing: the map is not rendered here.</summary>
        public void Refresh() { }
    }
}
