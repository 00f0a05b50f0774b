// Stand-in for the ArcObjects esriSystem namespace, not the library: only the members that this
// program calls.
namespace ESRI.ArcGIS.esriSystem {
    /// <summary>Makes a deep copy of an object.</summary>
    public interface IClone {
        IClone Clone();
    }

    /// <summary>A name that opens the object it names.</summary>
    public interface IName {
        object Open();
    }
}
