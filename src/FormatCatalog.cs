/*
 * Loads the list of file formats and the viewer address from a JSON catalog deserialized into
 * Catalog and CatalogFormat. Load tries the network endpoint, then the raw JSON last cached in
 * Config, then the embedded snapshot. TryFetch refreshes that cache only when the fetched text
 * parses. Parse is the single gate for all three sources and rejects catalogs and formats that
 * lack the fields the rest of the code reads. ViewerUrl reads only the cache, so it never waits on
 * the network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;   // System.Web.Extensions

// The supported formats come from the catalog the viewer website publishes, cached locally,
// with a built-in snapshot as the last resort.
namespace Zalvavia.ViewerStub
{
    /// <summary>
    /// Property names are lowercase so they match the JSON keys, which JavaScriptSerializer maps by
    /// name.
    /// </summary>
    public sealed class CatalogFormat
    {
        public string id { get; set; }
        public string name { get; set; }
        public string category { get; set; }
        public List<string> extensions { get; set; }
    }

    public sealed class Catalog
    {
        public string viewerUrl { get; set; }
        public List<CatalogFormat> formats { get; set; }

        /// <summary>
        /// Depends on Parse having removed formats without extensions. An extension listed by two
        /// formats appears twice here.
        /// </summary>
        public IEnumerable<string> AllExtensions()
        {
            return formats.SelectMany(f => f.extensions).Select(e => e.ToLowerInvariant());
        }
    }

    internal static class FormatCatalog
    {
        public const string DefaultViewerUrl = "https://www.zalvavia.com/tools/3d-viewer";
        private const string DefaultEndpoint = "https://www.zalvavia.com/api/viewer-formats";

        // Snapshot used when neither the live nor a cached catalog is available.
        private const string BuiltinJson =
@"{
  ""viewerUrl"": ""https://www.zalvavia.com/tools/3d-viewer"",
  ""formats"": [
    { ""id"": ""skp"",  ""name"": ""SketchUp Model"",      ""category"": ""cad"",        ""extensions"": [""skp""] },
    { ""id"": ""dwg"",  ""name"": ""AutoCAD Drawing"",     ""category"": ""drawing"",    ""extensions"": [""dwg""] },
    { ""id"": ""step"", ""name"": ""STEP (ISO-10303-21)"", ""category"": ""cad"",        ""extensions"": [""step"", ""stp""] },
    { ""id"": ""iges"", ""name"": ""IGES"",                ""category"": ""cad"",        ""extensions"": [""iges"", ""igs""] },
    { ""id"": ""glb"",  ""name"": ""glTF Binary"",         ""category"": ""mesh"",       ""extensions"": [""glb""] },
    { ""id"": ""gltf"", ""name"": ""glTF JSON"",           ""category"": ""mesh"",       ""extensions"": [""gltf""] },
    { ""id"": ""obj"",  ""name"": ""Wavefront OBJ"",       ""category"": ""mesh"",       ""extensions"": [""obj""] },
    { ""id"": ""stl"",  ""name"": ""Stereolithography"",   ""category"": ""mesh"",       ""extensions"": [""stl""] },
    { ""id"": ""dxf"",  ""name"": ""AutoCAD DXF"",         ""category"": ""drawing"",    ""extensions"": [""dxf""] },
    { ""id"": ""ifc"",  ""name"": ""IFC (Building)"",      ""category"": ""cad"",        ""extensions"": [""ifc""] },
    { ""id"": ""ply"",  ""name"": ""Polygon File Format"", ""category"": ""mesh"",       ""extensions"": [""ply""] },
    { ""id"": ""las"",  ""name"": ""LAS / LAZ Point Cloud"", ""category"": ""pointcloud"", ""extensions"": [""las"", ""laz""] },
    { ""id"": ""3ds"",  ""name"": ""3D Studio"",           ""category"": ""mesh"",       ""extensions"": [""3ds""] },
    { ""id"": ""fbx"",  ""name"": ""Autodesk FBX"",        ""category"": ""mesh"",       ""extensions"": [""fbx""] },
    { ""id"": ""3mf"",  ""name"": ""3D Manufacturing"",    ""category"": ""mesh"",       ""extensions"": [""3mf""] },
    { ""id"": ""dae"",  ""name"": ""COLLADA"",             ""category"": ""mesh"",       ""extensions"": [""dae""] },
    { ""id"": ""wrl"",  ""name"": ""VRML"",                ""category"": ""mesh"",       ""extensions"": [""wrl"", ""vrml""] },
    { ""id"": ""x3d"",  ""name"": ""X3D"",                 ""category"": ""mesh"",       ""extensions"": [""x3d""] },
    { ""id"": ""3dm"",  ""name"": ""Rhino 3D Model"",      ""category"": ""cad"",        ""extensions"": [""3dm""] },
    { ""id"": ""dwf"",  ""name"": ""Autodesk DWF / DWFx"", ""category"": ""drawing"",    ""extensions"": [""dwf"", ""dwfx""] }
  ]
}";

        private static string Endpoint
        {
            // When the environment variable is set, it replaces the default endpoint, so the
            // catalog can come from another server without rebuilding.
            get { return Environment.GetEnvironmentVariable("ZALVAVIA_FORMATS_URL") ?? DefaultEndpoint; }
        }

        public static Catalog TryFetch()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint);
                // The request and each read are bounded at 10 seconds, so an unreachable server
                // fails rather than hangs.
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                request.UserAgent = "PelvaTia-stub/1.0";
                using (WebResponse response = request.GetResponse())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    Catalog catalog = Parse(json);
                    // Only JSON that passes Parse is cached, so a bad response never replaces a
                    // good cache.
                    if (catalog != null) Config.Set("CachedCatalog", json);
                    return catalog;
                }
            }
            catch
            {
                // Any network, HTTP status or read error yields null, which Load treats as
                // offline.
                return null;
            }
        }

        // Live catalog when reachable, otherwise the last cached one, otherwise the floor.
        public static Catalog Load()
        {
            return TryFetch() ?? Parse(Config.Get("CachedCatalog")) ?? Parse(BuiltinJson);
        }

        public static string ViewerUrl()
        {
            // Uses only the cache, so until a fetch has succeeded this returns DefaultViewerUrl.
            Catalog catalog = Parse(Config.Get("CachedCatalog"));
            return catalog != null && !string.IsNullOrEmpty(catalog.viewerUrl) ? catalog.viewerUrl : DefaultViewerUrl;
        }

        private static Catalog Parse(string json)
        {
            // A null or empty string means nothing is cached; returning null lets the ?? chain in
            // Load move on.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var catalog = new JavaScriptSerializer().Deserialize<Catalog>(json);
                // A catalog with no formats counts as unusable rather than empty, so the next
                // source is tried.
                if (catalog == null || catalog.formats == null || catalog.formats.Count == 0) return null;
                // A format that has a name but an empty extension list is dropped; when every
                // format is dropped, the whole catalog is rejected.
                catalog.formats = catalog.formats.Where(f => f != null && !string.IsNullOrEmpty(f.name) &&
                    f.extensions != null && f.extensions.Count > 0).ToList();
                return catalog.formats.Count == 0 ? null : catalog;
            }
            catch
            {
                // Malformed JSON yields null instead of throwing.
                return null;
            }
        }
    }
}
