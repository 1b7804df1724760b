// Stand-in for the CAD host's plug-in interface (namespace X3g.Plugin). The host itself is not to
// be had here and is not rebuilt: this file holds only the members that the plug-in calls, and the
// host's state (its one open document, its geometry, its project settings) as plain in-memory data
// that a host program or a test fills. Its licence query always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace X3g.Plugin
{
    /// <summary>Base class of every plug-in that the host loads.</summary>
    public abstract class Plugin
    {
        public abstract string X3gGetGlobalIdentifier();
        public abstract string X3gGetName();
        public abstract string X3gGetVendor();
        public abstract string X3gGetDescription();
        public abstract string X3gGetVersion();
        public abstract bool X3gInitialize(string pPluginPath);
        public abstract void X3gAction(string pActionKey, string pArguments);
    }

    /// <summary>The host's action registry.</summary>
    public static class X3gActions
    {
        private static readonly List<string> registered = new List<string>();

        public static IReadOnlyList<string> RegisteredActions => registered;

        public static void RegisterAction(string key)
        {
            registered.Add(key);
        }
    }

    public static class X3gApp
    {
        /// <summary>The host shows the text to the user; here it goes to standard output.</summary>
        public static void PopUpNotification(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>The host's licence query. This stand-in has no licence: it always refuses.</summary>
        public static bool IsFeatureEnabled(string feature)
        {
            return false;
        }
    }

    public class ProjectSettings
    {
        public string CustomerNumber { get; set; }
        public string CustomerCompany { get; set; }
        public string CustomerSalutation { get; set; }
        public string CustomerFirstName { get; set; }
        public string CustomerLastName { get; set; }
        public string CustomerStreet { get; set; }
        public string CustomerPostalCode { get; set; }
        public string CustomerCity { get; set; }
        public string ContactName { get; set; }
        public string ContactPhone { get; set; }
    }

    public static class X3gArticles
    {
        /// <summary>The open document's customer and contact settings; null when it has none.</summary>
        public static ProjectSettings ProjectSettings { get; set; }

        public static ProjectSettings GetProjectSettings()
        {
            return ProjectSettings;
        }
    }

    public enum LengthUnit { LU_NONE, LU_MILLIMETER, LU_CENTIMETER, LU_METER, LU_INCH, LU_FOOT }

    /// <summary>The host's one open document.</summary>
    public static class Document
    {
        public static LengthUnit DocumentLengthUnit { get; set; }
        public static LayerTable Layers { get; set; } = new LayerTable();
        public static DocumentSummary Summary { get; set; } = new DocumentSummary();
        public static MaterialTable Materials { get; set; } = new MaterialTable();
    }

    public class LayerTable
    {
        public List<string> Names { get; } = new List<string>();

        public IList<string> GetAllLayerNames()
        {
            return new List<string>(Names);
        }
    }

    public class DocumentSummary
    {
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Author { get; set; }
        public string Keywords { get; set; }
        public string Comments { get; set; }
    }

    public class SoundAbsorption
    {
        public float Frequency { get; set; }
        public float Value { get; set; }
    }

    public class Material
    {
        public string Label { get; set; }
        /// <summary>Id of a .matz material; null for a material that is none.</summary>
        public string MatzId { get; set; }
        public List<SoundAbsorption> SoundAbsorption { get; } = new List<SoundAbsorption>();

        public IList<SoundAbsorption> GetSoundAbsorption()
        {
            return SoundAbsorption;
        }
    }

    public class MaterialTable
    {
        public Dictionary<string, Material> ByName { get; } = new Dictionary<string, Material>();

        public Material GetMaterial2(string name)
        {
            return ByName.TryGetValue(name, out Material material) ? material : null;
        }

        /// <summary>Writes the material's .matz archive, a zip holding id.txt, into the stream.</summary>
        public void ExportMatz(string name, Stream stream)
        {
            string id = GetMaterial2(name)?.MatzId;
            if (string.IsNullOrEmpty(id))
                throw new InvalidOperationException("Material '" + name + "' is no .matz material.");
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("id.txt").Open(), new UTF8Encoding(false)))
                writer.Write(id);
        }
    }

    [Flags]
    public enum GeometryCollectFlags { GCF_POLYGONMESH = 1, GCF_SOLIDS = 2, GCF_ATTACHPROPERTIES = 4 }

    /// <summary>A polygon mesh: a flat triangle list, three vertices to a triangle.</summary>
    public class GeMesh
    {
        public string Layer { get; set; }
        public string Material { get; set; }
        public GeVec3f[] Vertices { get; set; } = new GeVec3f[0];
    }

    public class GeComponent
    {
        public IList<GeMesh> Meshes { get; set; }
    }

    /// <summary>The open document's geometry.</summary>
    public static class Geometry
    {
        public static List<GeMesh> Meshes { get; set; } = new List<GeMesh>();

        /// <summary>The meshes on one of the layers; every mesh here is a polygon mesh, so the flags
        /// select nothing more.</summary>
        public static GeComponent GetGeometryOnLayers(IList<string> layers, GeometryCollectFlags flags, Predicate<GeMesh> filter)
        {
            return new GeComponent
            {
                Meshes = Meshes.Where(m => layers.Contains(m.Layer) && (filter == null || filter(m))).ToList()
            };
        }
    }

    public struct GeVec2f
    {
        public float x, y;

        public GeVec2f(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct GeVec3f
    {
        public float x, y, z;

        public GeVec3f(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float Length => (float)Math.Sqrt(x * x + y * y + z * z);

        public bool IsSame(GeVec3f other, float tol)
        {
            return Math.Abs(x - other.x) <= tol && Math.Abs(y - other.y) <= tol && Math.Abs(z - other.z) <= tol;
        }

        public static GeVec3f operator *(GeVec3f v, float factor)
        {
            return new GeVec3f(v.x * factor, v.y * factor, v.z * factor);
        }
    }
}
