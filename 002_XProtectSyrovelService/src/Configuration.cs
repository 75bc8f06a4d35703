/*
 * Keeps the list of per-server settings in memory and stores it as XML in a file in a folder under
 * the machine-wide common application data folder. Load reads the whole file, deserializes it with
 * DTDs prohibited and no resolver, and replaces the static PropertySets list. Save serializes the
 * current list back to the same file, creating the folder first. Neither method throws: failures
 * are traced and reported as a false or as the caught exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace XProtectSyrovelService
{
	/// <summary>
	/// XProtectSyrovelConfiguration
	/// </summary>
	public static class Configuration
	{
		private const string COMPANY = "Contoso";
		private const string PRODUCT = "XProtect System Watch";
		private const string CONFIGFILE = "config.xml";

		public static List<PropertySet> PropertySets = new List<PropertySet>();

		public static bool Load()
		{
			try
			{
				string xmlin = File.ReadAllText(ConfigFileName);
				XmlSerializer x = new XmlSerializer(PropertySets.GetType());
				var reader = new StringReader(xmlin);
				XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
				// The list is replaced only when deserialization succeeds, so a missing or broken
				// file leaves the previous list in place.
				PropertySets = (List<PropertySet>)x.Deserialize(XmlReader.Create(reader, settings));
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("MiAS: Load config error: " + ex);
				return false;
			}
		}

		/// <summary>
		/// Returns null when the file was written, otherwise the caught exception, which has
		/// already been traced.
		/// </summary>
		public static Exception Save()
		{
			try
			{
				XmlSerializer x = new XmlSerializer(PropertySets.GetType());
				StringBuilder sb = new StringBuilder();
				var writer = new StringWriter(sb);
				x.Serialize(writer, PropertySets);
				string xmlout = sb.ToString();
				// Needed on the first save, when the folder does not exist yet; an existing folder
				// is left as is.
				Directory.CreateDirectory(ConfigDir);
				File.WriteAllText(ConfigFileName, xmlout);
				return null;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("MiAS: Save config error: " + ex);
				return ex;
			}
		}

		private static string ConfigDir
		{
			get
			{
				string dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				dir = Path.Combine(dir, COMPANY);
				dir = Path.Combine(dir, PRODUCT);
				return dir;
			}
		}

		private static string ConfigFileName
		{
			get
			{
				return Path.Combine(ConfigDir, CONFIGFILE);
			}
		}

	}
}
