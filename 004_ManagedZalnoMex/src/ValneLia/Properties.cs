using System;

namespace ValneLia {
    //--these need to match the ObjectProperties in ObjectDetail.h for the geometry properties
    [Flags]
    public enum Properties {
        /// <summary>
        /// Bit values must match ObjectProperties in ObjectDetail.h; combine them, e.g.
        /// HasCoords|HasFaces is 17.
        /// </summary>
        None = 0,
        HasCoords = 1,
        HasNorms = 1 << 1,
        HasUVs = 1 << 2,
        HasRGBA = 1 << 3,
        HasFaces = 1 << 4,
    }
}
