/*
 * Registers an export action with the host when a license is present, and when the action runs,
 * writes a semicolon-separated acoustics file. The action argument arrives as a hex string, which
 * is decoded to bytes and read as a binary record: output path, ceiling height, room volume, room
 * outline and triangulated surfaces. Areas are summed per category and material pair. Furniture
 * triangles from acoustics layers that lie wholly inside the room's outline and height band are
 * added under "Furniture". Each summed pair is then written as one row with material metadata and
 * up to six absorption pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using X3g.Plugin;


namespace Acoustics
{
    public class PluginMain : X3g.Plugin.Plugin
	{
        //inofficial CSV format version
        private const int CSV_VERSION = 1;

        private readonly Regex AcousticLayerRegex = new Regex("72_*_ACOUSTICS*");

        //
        //
        // Plugin metadata ********************************************************************
        //
        //
        #region "Plugin metadata"

        public override string X3gGetGlobalIdentifier()
		{
			return "68FD9A629E023E3F454B63D92AB08339";
		}

		public override string X3gGetName()
		{
			return "Acoustics";
		}

		public override string X3gGetVendor()
		{
			return "PeltaVo GmbH";
		}

		public override string X3gGetDescription()
		{
			return "Processing of acoustics data.";
		}

		public override string X3gGetVersion()
		{
			return "1.3.4";
		}

		#endregion



        //
        //
        // Initialize plugin ******************************************************************
        //
        //
		#region "Plugin initialization"

        public override bool X3gInitialize(string pPluginPath)
		{
            // Without a license the host gets false and the export action is not registered.
            if (!checkLicense())
            {
                return false;
            }
            else
			{
				// This key must match the one compared in X3gAction.
				X3gActions.RegisterAction("x3g::brametra::acoustics::AcousticsExport");
			}

			return true;
		}

		#endregion



        //
        //
        // Callbacks **************************************************************************
        //
        //
		#region "Callbacks"

        public override void X3gAction(string pActionKey, string pArguments)
		{
            // on every action execution, check first the license
            if (!checkLicense())
            {
                X3gApp.PopUpNotification("No license for this action.");
                return;
            }

            // The hex argument is decoded to the binary record that AcousticsExport reads.
            if (pActionKey == "x3g::brametra::acoustics::AcousticsExport")
				AcousticsExport(HexStringToBytes(pArguments));
			
		}
		#endregion



        //
        //
        // LICENSE ****************************************************************************
        //
        //
		#region "License and Options"

        public bool checkLicense()
        {
            bool state = false;
            // Passes if the first feature is enabled, or if both the second feature and its
            // sub-feature are enabled.
            if (X3gApp.IsFeatureEnabled("license.safenet:4000:10"))
            {
                state = true;
            }
            else if (X3gApp.IsFeatureEnabled("license.el.X3G_Acoustics"))
            {
                if (X3gApp.IsFeatureEnabled("license.el.X3G_Acoustics:X3G_Acoustics.main"))
                {
                    state = true;
                }
            }

            if (!state)
            {
                // no license
                return false;
            }

            return true;
        }

		#endregion

        //
        //
        // IMPLEMENTATION *********************************************************************
        //
        //


        private GeVec3f ReadVec3f(BinaryReader reader)
        {
            // Reads 12 bytes, taken in x, y, z order.
            return new GeVec3f(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private String ReadUtf8String(BinaryReader reader)
        {
            // The string is stored as an Int32 byte count followed by that many UTF-8 bytes; for
            // example, 3 followed by 'a','b','c' gives "abc".
            int length = reader.ReadInt32();
            byte[] bytes = reader.ReadBytes(length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// A field of the CSV file in quotes, with each quote inside it doubled.
        /// </summary>
        private static string Quote(string field)
        {
            // A null field yields an empty quoted field. For example, He said "hi" becomes "He
            // said ""hi""".
            return "\"" + field?.Replace("\"", "\"\"") + "\"";
        }

        private byte[] HexStringToBytes(string pHexString)
        {
            // An odd-length string yields an empty array. An even one is read two digits per byte,
            // so "0A1F" gives {0x0A, 0x1F}.
            if ((pHexString.Length % 2) != 0)
            {
                return new byte[0];
            }
            byte[] array = new byte[pHexString.Length / 2];
            for (int i = 0; i < array.Length; i++)
            {
                string s = pHexString.Substring(i * 2, 2);
                array[i] = byte.Parse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            }
            return array;
        }

        private void AddArea(Dictionary<AreaDictKey, float> areas, string category, string material, float area)
        {
            AreaDictKey key;
            key.category = category;
            key.material = material;
            // Repeated category and material pairs accumulate into one total.
            if (!areas.ContainsKey(key))
                areas.Add(key, area);
            else
                areas[key] += area;
        }

        /// <summary>
        /// Document summary and project settings fields copied for the PROJECT_INFO block. Fields
        /// left null or empty are not written.
        /// </summary>
        private class ProjectInfo
        {
            public string title;
            public string subject;
            public string author;
            public string keywords;
            public string description;

            public string customer_number;
            public string customer_company;
            public string customer_salutation;
            public string customer_firstname;
            public string customer_lastname;
            public string customer_street;
            public string customer_postalcode;
            public string customer_city;

            public string contact_name;
            public string contact_phone;
        }

        private bool IsRoomAcousticLayer(string layerName)
        {
            // The name is upper-cased first, so the prefix match ignores case.
            string s = layerName.ToUpperInvariant();
            return s.StartsWith("72_BRAMETRA_ROOM5_ACOUSTICS_");
        }

        private bool IsAcousticLayer(string layerName) {
            string s = layerName.ToUpperInvariant();
            return AcousticLayerRegex.IsMatch(s);
        }

        /// <summary>
        /// Returns the factor that turns one document length unit into a meter. A foot gives
        /// 12/39.37 ≈ 0.3048, and LU_NONE or any other value gives 1.
        /// </summary>
        private float GetUnitScale()
        {
            switch (Document.DocumentLengthUnit)
            {
                case LengthUnit.LU_CENTIMETER:
                    return 1.0f / 100.0f;

                case LengthUnit.LU_FOOT:
                    return 12.0f / 39.3700787402f; // FT:INCH ; INCH:CM = 2.54CM

                case LengthUnit.LU_INCH:
                    return 1.0f / 39.3700787402f;

                case LengthUnit.LU_METER:
                    return 1.0f;

                case LengthUnit.LU_MILLIMETER:
                    return 1.0f / 1000.0f;

                case LengthUnit.LU_NONE:
                    break;
            }

            return 1.0f;
        }

        /// <summary>
        /// Default struct equality compares both string fields by value, so the same category and
        /// material always map to one dictionary entry.
        /// </summary>
        private struct AreaDictKey
        {
            public string category;
            public string material;
        }

        private string GetMatzId(string pMaterialName)
        {
            try
            {
                // The material is exported into memory as a zip archive, and its "id.txt" entry is
                // read as UTF-8. Any failure, including a missing entry, returns an empty string.
                MemoryStream memStream = new MemoryStream();
                Document.Materials.ExportMatz(pMaterialName, memStream);

                ZipArchive archive = new ZipArchive(memStream, ZipArchiveMode.Read);
                ZipArchiveEntry entry = archive.GetEntry("id.txt");
                StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8);
                return reader.ReadToEnd();
            } catch {
                // not a matz or metadata retrieval failed
            }
            return "";
        }

		private void AcousticsExport(byte[] parameter)
		{
			// collect layers

			IList<string> layers = Document.Layers.GetAllLayerNames();
			List<string> acoustic_layers = new List<string>();

			foreach (string layer in layers) 
			{
				// Takes layers whose upper-cased name contains "_ACOUSTICS" but excludes the room
				// acoustics layers. Only the remaining layers supply furniture geometry.
				if (layer.ToUpper().Contains("_ACOUSTICS") && !IsRoomAcousticLayer(layer)) {
					acoustic_layers.Add(layer);
				}
			}			

			// Collects meshes and solids from those layers as one component, with properties
			// attached so each mesh carries its material name.
			GeComponent furniture = Geometry.GetGeometryOnLayers(acoustic_layers.AsReadOnly(), GeometryCollectFlags.GCF_POLYGONMESH | GeometryCollectFlags.GCF_SOLIDS | GeometryCollectFlags.GCF_ATTACHPROPERTIES, null);

			Dictionary<AreaDictKey, float> areas = new Dictionary<AreaDictKey, float>();
            MemoryStream stream = new MemoryStream(parameter);
            BinaryReader reader = new BinaryReader(stream);


			//
			// Read stuff from the main X3G collect data program
			//

            var proj_info = new ProjectInfo();
            proj_info.title = Document.Summary.Title;
            proj_info.subject = Document.Summary.Subject;
            proj_info.author = Document.Summary.Author;
            proj_info.keywords = Document.Summary.Keywords;
            proj_info.description = Document.Summary.Comments;

            var proj_lib = X3gArticles.GetProjectSettings();
            if (proj_lib != null)
            {
                proj_info.customer_number = proj_lib.CustomerNumber;
                proj_info.customer_company = proj_lib.CustomerCompany;
                proj_info.customer_salutation = proj_lib.CustomerSalutation;
                proj_info.customer_firstname = proj_lib.CustomerFirstName;
                proj_info.customer_lastname = proj_lib.CustomerLastName;
                proj_info.customer_street = proj_lib.CustomerStreet;
                proj_info.customer_postalcode = proj_lib.CustomerPostalCode;
                proj_info.customer_city = proj_lib.CustomerCity;

                proj_info.contact_name = proj_lib.ContactName;
                proj_info.contact_phone = proj_lib.ContactPhone;
            }

            // The reads must follow the producer's field order exactly; a shift would misread
            // every later field.
            String filename = ReadUtf8String(reader);

            float ceilingHeight = reader.ReadSingle();
            float roomVolume = reader.ReadSingle();

            int layerVertexCount = reader.ReadInt32();
			var layerPolygon = new List<GeVec3f>();
            // Each vertex overwrites this value, so the last vertex's z becomes the floor height.
            // If there are no vertices, it stays at 0.
            float layerZ = 0f;
            for (int i = 0; i < layerVertexCount; i++)
            {
                GeVec3f vertex = ReadVec3f(reader);
				layerPolygon.Add(vertex);

				// layers will always be flat (!)
				layerZ = vertex.z;
            }

			// convert for triangle test
			var layerPolygon2 = new List<GeVec2f>();
			foreach (var vertex in layerPolygon) layerPolygon2.Add(new GeVec2f(vertex.x, vertex.y));
			// The outline is projected to x and y only, for the containment test in
			// Triangle.IsInside.
			GeVec2f[] roomPolygon = layerPolygon2.ToArray();

            int layerSurfaceCount = reader.ReadInt32();
            for (int i = 0; i < layerSurfaceCount; i++)
            {
                string category = ReadUtf8String(reader);
                string material = ReadUtf8String(reader);

                // These surface triangles are added as read and are not multiplied by the unit
                // factor, unlike the furniture triangles below.
                int triangleCount = reader.ReadInt32();

                for (int t = 0; t < triangleCount; t++) {
                    GeVec3f v1 = ReadVec3f(reader);
                    GeVec3f v2 = ReadVec3f(reader);
                    GeVec3f v3 = ReadVec3f(reader);
						
					var tri = new Triangle(v1, v2, v3);
					AddArea(areas, category, material, tri.GetArea());
				}
			}

            // scaling factor for geometry depending on the current CAD length unit
            float scale = GetUnitScale();

            if (furniture != null && furniture.Meshes != null)
            {
                foreach (var mesh in furniture.Meshes)
                {
					// Meshes with fewer than three vertices cannot form a triangle and are
					// skipped.
					if (mesh.Vertices.Length < 3) continue; 

					Triangle last_tri = null;

					int i = 0;
					int count = mesh.Vertices.Length;
					while (i < count)
					{
						// The vertex list is read as consecutive triples, so triangle n starts at
						// index 3n.
						var tri = new Triangle(mesh.Vertices, i);
						
						// convert to factor 1.0
						tri.Scale(scale);
						
						// do not process a triangle twice
						if (last_tri != null && last_tri.IsSame(tri)) {
							i += 3;
							continue;
						}

						// The whole triangle must lie between the floor and floor plus ceiling
						// height and inside the outline. The furniture coordinates have already
						// been scaled by the unit factor, so they are compared against the outline
						// and heights from the argument. Because areas grow with the square of the
						// factor, a millimeter triangle with 1000 mm legs gives an area of 0.5.
						if (tri.IsInside(layerZ, layerZ + ceilingHeight, roomPolygon)) {
							// ok
							AddArea(areas, "Furniture", mesh.Material, tri.GetArea());
						}

						last_tri = tri;
						i += 3;
					}
				}
            }

			// fill the lists
			int areas_count = areas.Count;
			// These parallel arrays share one row index, area_ptr. The six columns hold the
			// absorption frequency and value pairs.
			var categories = new string[areas_count];
			var materials = new string[areas_count];
			var matzes = new string[areas_count];
			var material_labels = new string[areas_count];
			var areaString = new string[areas_count];
			var frequencies = new string[areas_count, 6];
			var values = new string[areas_count, 6];

			// there is no direct way to access the dictionary keys/values in an array we can
			// process, so go over all and use the dark set index
			int area_ptr = 0;
			// Rows follow the dictionary's enumeration order, not the order in which the areas
			// were read.
			foreach (KeyValuePair<AreaDictKey, float> entry in areas)
			{
				categories[area_ptr] = entry.Key.category;
				materials[area_ptr] = entry.Key.material;
				// Current-culture output such as "12,5" becomes "12.5".
				areaString[area_ptr] = entry.Value.ToString().Replace(',', '.');	// insist on decimal point

				// An error for one material is swallowed and the loop moves on. That entry keeps
				// whatever defaults were set before the failure.
				try
				{
					// set default
					matzes[area_ptr] = "";
					material_labels[area_ptr] = "";

					// not very efficient, but fast to code :)
					Material m = Document.Materials.GetMaterial2(entry.Key.material);
					for (int i = 0; i < 6; i++)
					{
						frequencies[area_ptr, i] = "";
						values[area_ptr, i] = "";
					}

					if (m != null)
					{
						matzes[area_ptr] = this.GetMatzId(entry.Key.material);
						material_labels[area_ptr] = m.Label;

						// An empty label falls back to the material name.
						if (String.IsNullOrEmpty(material_labels[area_ptr]))
						{
							material_labels[area_ptr] = materials[area_ptr];
						}
						else 
						{
							// try to extract the actual material name from MATZ ID
							if (material_labels[area_ptr] == matzes[area_ptr] && material_labels[area_ptr].StartsWith("::"))
							{
								//   :: "vendor" :: "Path/To/Series:Name [id]"
								string matz_id = material_labels[area_ptr];
								// The name is taken from after the last colon up to the next
								// space, or to the end if there is none. For example, "::A::B:Oak
								// [7]" gives "Oak".
								int last_colon_offset = matz_id.LastIndexOf(':');
								int space_offset = matz_id.IndexOf(' ', last_colon_offset);
								if (space_offset < 0) space_offset = matz_id.Length;
								// substr
								material_labels[area_ptr] = matz_id.Substring(last_colon_offset + 1, space_offset - last_colon_offset - 1);
							}
						}
						
					
						// Only the first six absorption entries are kept. If the material has
						// fewer, the remaining columns stay empty.
						int sound_abs_idx = 0;
						foreach (SoundAbsorption sound_abs in m.GetSoundAbsorption())
						{
							// we only want 6 values, we cannot support
							// more than 6 so stop here
							if (sound_abs_idx == 6) {
								break;
							}

							frequencies[area_ptr, sound_abs_idx] = sound_abs.Frequency.ToString().Replace(',', '.');
							values[area_ptr, sound_abs_idx] = sound_abs.Value.ToString().Replace(',', '.');
							sound_abs_idx++;
						}
					}
				} catch { };

				area_ptr++;
			}

			// write CSV file
			try
			{
				// A bad path or I/O error is reported to the user by the catch below.
				using (StreamWriter writer = new StreamWriter(filename))
				{
					// The file consists of a version line, a PROJECT_INFO block of key;value lines
					// and a DATA block of header and numbered rows, with all fields separated by
					// semicolons.
					writer.WriteLine("VERSION;" + CSV_VERSION.ToString());
                    writer.WriteLine();

                    writer.WriteLine("PROJECT_INFO_BEGIN");
                    // Field values are quoted, embedded quotes doubled.
                    if (!String.IsNullOrEmpty(proj_info.title))        writer.WriteLine("X3G_DOCUMENT_TITLE;" + Quote(proj_info.title));
                    if (!String.IsNullOrEmpty(proj_info.subject))      writer.WriteLine("X3G_DOCUMENT_SUBJECT;" + Quote(proj_info.subject));
                    if (!String.IsNullOrEmpty(proj_info.author))       writer.WriteLine("X3G_DOCUMENT_AUTHOR;" + Quote(proj_info.author));
                    if (!String.IsNullOrEmpty(proj_info.keywords))     writer.WriteLine("X3G_DOCUMENT_KEYWORDS;" + Quote(proj_info.keywords));
                    if (!String.IsNullOrEmpty(proj_info.description))  writer.WriteLine("X3G_DOCUMENT_DESCRIPTION;" + Quote(proj_info.description));

                    if (!String.IsNullOrEmpty(proj_info.customer_number))       writer.WriteLine("X3G_CUSTOMER_NUMBER;" + Quote(proj_info.customer_number));
                    if (!String.IsNullOrEmpty(proj_info.customer_company))      writer.WriteLine("X3G_CUSTOMER_COMPANY;" + Quote(proj_info.customer_company));
                    if (!String.IsNullOrEmpty(proj_info.customer_salutation))   writer.WriteLine("X3G_CUSTOMER_SALUTATION;" + Quote(proj_info.customer_salutation));
                    if (!String.IsNullOrEmpty(proj_info.customer_firstname))    writer.WriteLine("X3G_CUSTOMER_FIRSTNAME;" + Quote(proj_info.customer_firstname));
                    if (!String.IsNullOrEmpty(proj_info.customer_lastname))     writer.WriteLine("X3G_CUSTOMER_LASTNAME;" + Quote(proj_info.customer_lastname));
                    if (!String.IsNullOrEmpty(proj_info.customer_street))       writer.WriteLine("X3G_CUSTOMER_STREET;" + Quote(proj_info.customer_street));
                    if (!String.IsNullOrEmpty(proj_info.customer_postalcode))   writer.WriteLine("X3G_CUSTOMER_POSTALCODE;" + Quote(proj_info.customer_postalcode));
                    if (!String.IsNullOrEmpty(proj_info.customer_city))         writer.WriteLine("X3G_CUSTOMER_CITY;" + Quote(proj_info.customer_city));

                    if (!String.IsNullOrEmpty(proj_info.contact_name))  writer.WriteLine("X3G_CONTACT_NAME;" + Quote(proj_info.contact_name));
                    if (!String.IsNullOrEmpty(proj_info.contact_phone)) writer.WriteLine("X3G_CONTACT_PHONE;" + Quote(proj_info.contact_phone));

                    writer.WriteLine("PROJECT_INFO_END");
                    writer.WriteLine();


					writer.WriteLine("DATA_BEGIN");
                    // Room volume is written as read from the argument, not scaled by the unit
                    // factor.
                    writer.WriteLine("DATA_ROOM_VOLUME;" + roomVolume.ToString().Replace(',', '.'));

					StringBuilder headline = new StringBuilder();
					// The header has five fixed columns followed by Freq1;Value1 through
					// Freq6;Value6, matching the six pairs in each row.
					headline.Append("DATA_COLUMNS;Category;Name;ID;Label;Area");
					for (int i = 0; i < 6; i++)
						headline.AppendFormat(";Freq{0};Value{0}", i + 1);
					writer.WriteLine(headline.ToString());

					for (int i = 0; i < areas_count; i++)
					{
						StringBuilder rowdata = new StringBuilder();
						// Rows are numbered from 1.
						rowdata.Append("DATA_ROW_" + (i + 1).ToString());
						rowdata.Append(";" + Quote(categories[i]));
						rowdata.Append(";" + Quote(materials[i]));
						rowdata.Append(";" + Quote(matzes[i]));
						rowdata.Append(";" + Quote(material_labels[i]));
						// Numeric columns are written unquoted; only the four text columns go
						// through Quote.
						rowdata.Append(";" + areaString[i]);
						for (int k = 0; k < 6; k++)
						{
							rowdata.AppendFormat(";" + frequencies[i, k]);
							rowdata.AppendFormat(";" + values[i, k]);
						}
						writer.WriteLine(rowdata.ToString());
					}
					writer.WriteLine("DATA_END");

					writer.Close();
				}
			}
			catch (Exception e)
			{
				// Failures while creating or writing the file, including a bad path, surface here
				// as a host notification.
				X3gApp.PopUpNotification("The acoustics file could not be written: " + e.Message);
			}
		}
	}
}
