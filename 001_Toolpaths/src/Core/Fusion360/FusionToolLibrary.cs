/*
 * Data classes that Newtonsoft.Json fills when it deserializes a tool-library JSON document. The
 * root object holds a list of tools, and each tool has geometry, a holder built from stacked
 * segments, and a post-process number. Each JsonProperty attribute maps a short or hyphenated JSON
 * key onto a C# property. Renaming a property is therefore harmless, but editing an attribute
 * string changes which key is read. A key missing from the JSON leaves its number at zero or its
 * reference null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Toolpaths.Core.Fusion360
{
    public class FusionToolLibrary
    {
        [JsonProperty("data")]
        public List<FusionTool> Data { get; set; }
    }

    public class FusionTool
    {
        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("geometry")]
        public Geometry Geometry { get; set; }

        [JsonProperty("holder")]
        public Holder Holder { get; set; }

        /// <summary>
        /// The hyphenated key is not a valid C# identifier, so this attribute is what connects it
        /// to the property.
        /// </summary>
        [JsonProperty("post-process")]
        public PostProcess PostProcess { get; set; }
    }

    public class Geometry
    {
        /// <summary>
        /// The JSON key "DC" fills Diameter; the other abbreviated keys below map the same way, so
        /// the attribute string, not the property name, must match the file.
        /// </summary>
        [JsonProperty("DC")]
        public double Diameter { get; set; }

        [JsonProperty("LCF")]
        public double FluteLength { get; set; }

        [JsonProperty("LB")]
        public double BodyLength { get; set; }

        [JsonProperty("OAL")]
        public double OverallLength { get; set; }

        [JsonProperty("SFDM")]
        public double ShaftDiameter { get; set; }

        [JsonProperty("shoulder-length")]
        public double ShoulderLength { get; set; }
    }

    public class Holder
    {
        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("segments")]
        public List<HolderSegment> Segments { get; set; }
    }

    public class HolderSegment
    {
        [JsonProperty("height")]
        public double Height { get; set; }

        [JsonProperty("lower-diameter")]
        public double LowerDiameter { get; set; }

        [JsonProperty("upper-diameter")]
        public double UpperDiameter { get; set; }
    }

    public class PostProcess
    {
        [JsonProperty("number")]
        public int Number { get; set; }
    }
}
