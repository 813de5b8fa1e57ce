/*
 * Keeps the application's persistent settings (a most-recently-used file list and two update
 * timestamps) in a data class that XmlSerializer reads from and writes to config.xml, in a folder
 * under the path in the appdata environment variable. The settings class wraps one data instance.
 * Reload replaces that instance from disk and then drops MRU entries whose files no longer exist.
 * Save writes it back, and adding an MRU entry saves at once. A separate value converter turns
 * XAML text into objects and back.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Welralix.Cayra
{
	[Serializable]
	public class CayraSettingsData
	{
		/// <summary>
		/// The cap is enforced only when a new URL is added, because moving an existing URL to the
		/// front cannot make the list longer.
		/// </summary>
		private const int MRUListMaxLength = 10;

		private System.Collections.Generic.List<string> mruList = new System.Collections.Generic.List<string>();
		public System.Collections.Generic.List<string> MRUList
		{
			get { return mruList; }
			set { mruList = value; }
		}

		private string lastUpdate = String.Empty;
		public string LastUpdate
		{
			get { return lastUpdate; }
			set { lastUpdate = value; }
		}

		private string lastUpdateCheck = String.Empty;
		public string LastUpdateCheck
		{
			get { return lastUpdateCheck; }
			set { lastUpdateCheck = value; }
		}

		public void AddMRUFileUrl(string url)
		{
			// An existing URL is removed wherever it occurs and put back at index 0, so duplicates
			// collapse to one entry. A new URL goes first and the last entries are dropped: adding
			// to a full list of 10 gives 11, and the 11th is removed.
			if (mruList.Contains(url))
			{
				while (mruList.Contains(url))
					mruList.Remove(url);
				mruList.Insert(0, url);
			}
			else
			{
				mruList.Insert(0, url);
				while (mruList.Count > MRUListMaxLength)
					mruList.RemoveAt(mruList.Count - 1);
			}
		}
	}

	//--- XamlConverter ---

	public class XamlConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Throws if value is not a string. The text is read as a whole XML document with DTDs
			// prohibited.
			string v = (string)value;
			XmlTextReader reader = new XmlTextReader(v, XmlNodeType.Document, null);
			reader.DtdProcessing = DtdProcessing.Prohibit;
			return System.Windows.Markup.XamlReader.Load(reader);
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			StringWriter str = new StringWriter();
			System.Windows.Markup.XamlWriter.Save(value, str);
			return str.ToString();
		}
	}

	//--- Settings ---
	public class CayraSettings
	{
		private const string company = @"\Welralix";
		private const string product = @"\Welralix\Cayra";
		private const string config = @"\Welralix\Cayra\config.xml";

		private CayraSettingsData data = new CayraSettingsData();
		XmlSerializer serializer = new XmlSerializer(typeof(CayraSettingsData));

		public DateTime LastUpdateDate
		{
			get
			{
				// An empty stored value reads as DateTime's default. Dates are stored with
				// ToString and read back with Parse, so both use the current culture's format.
				if (String.IsNullOrEmpty(data.LastUpdate))
					data.LastUpdate = default(DateTime).ToString();

				return DateTime.Parse(data.LastUpdate);
			}
			set
			{
				data.LastUpdate = value.ToString();
			}
		}

		public DateTime LastUpdateCheckDate
		{
			get
			{
				if (String.IsNullOrEmpty(data.LastUpdateCheck))
					data.LastUpdateCheck = default(DateTime).ToString();

				return DateTime.Parse(data.LastUpdateCheck);
			}
			set
			{
				data.LastUpdateCheck = value.ToString();
			}
		}			

		public void Reload()
		{
			string appData = Environment.GetEnvironmentVariable("appdata");
			StreamReader stream = null;
			XmlTextReader textReader = null;

			try
			{
				// With no config file the current data is kept, and the return also skips the MRU
				// pruning below.
				if (!(File.Exists(appData + config)))
					return;

				stream = new StreamReader(appData + config);
				textReader = new XmlTextReader(stream);
				textReader.DtdProcessing = DtdProcessing.Prohibit;
				// A root element the serializer does not accept, or an XML or deserialization
				// error, leaves the previous data in place.
				if (serializer.CanDeserialize(textReader))
					data = (CayraSettingsData)serializer.Deserialize(textReader);
			}
			catch (XmlException) { }
			catch (InvalidOperationException) { }
			finally
			{
				if (stream != null)
					stream.Close();
				if (textReader != null)
					textReader.Close();
			}

			bool removeLast;
			// Removing an item inside foreach would break the enumerator, so each pass removes at
			// most one missing file, breaks and rescans until a pass removes nothing.
			do
			{
				removeLast = false;
				foreach (string file in data.MRUList)
				{
					if (!File.Exists(file))
					{
						data.MRUList.Remove(file);
						removeLast = true;
						break;
					}
				}
			} while (removeLast);
		}

		public void Save()
		{
			string appData = Environment.GetEnvironmentVariable("appdata");

			if (!Directory.Exists(appData + product))
				Directory.CreateDirectory(appData + product);

			StreamWriter stream = new StreamWriter(appData + config);
			XmlTextWriter textWriter = new XmlTextWriter(stream);
			serializer.Serialize(textWriter, data);
			stream.Close();
		}

		public System.Collections.Generic.List<string> MRUList
		{
			get { return data.MRUList; }
		}

		public void AddMRUFileUrl(string url)
		{
			data.AddMRUFileUrl(url);
			Save();
		}
	}
}
