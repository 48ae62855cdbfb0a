/*
 * Holds the result of a render map export: the paths of the depth, anisotropy, scratch and
 * metadata files, the map width and height, and the stock bounding box.
 */
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Rendering
{
    internal sealed class CncRenderMapExportResult
    {
        public string DepthFilePath { get; set; }
        public string AnisotropyFilePath { get; set; }
        public string ScratchFilePath { get; set; }
        public string MetadataFilePath { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public BoundingBox StockBounds { get; set; }
    }
}
