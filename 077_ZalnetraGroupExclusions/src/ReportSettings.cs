/*
 * Stores window size and a scope value as XML in the user's local application data, loading
 * defaults when the file is missing or unreadable, and saving through a temporary file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Zalnetra.GroupExclusions
{
	public sealed class ReportSettings
	{
		private static string PathName =>
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				@"ZALNETRA\GroupExclusions\settings.xml");

		/// <summary>
		/// These defaults remain when no saved file loads.
		/// </summary>
		public int Width = 1000, Height = 760;
		public int Scope;

		internal static ReportSettings Load()
		{
			try
			{
				using (var fs = File.OpenRead(PathName))
				{
					return (ReportSettings)new XmlSerializer(typeof(ReportSettings)).Deserialize(fs);
				}
			}
			catch
			{
				// Any open or parse failure falls back to defaults.
				return new ReportSettings();
			}
		}

		internal void Save()
		{
			var tmp = PathName + ".tmp";
			try
			{
				// Creates the settings folder on first save.
				Directory.CreateDirectory(Path.GetDirectoryName(PathName));
				using (var fs = File.Create(tmp))
				{
					new XmlSerializer(typeof(ReportSettings)).Serialize(fs, this);
				}
				// Swap the finished file in so a failed write never leaves a truncated settings file.
				if (File.Exists(PathName)) File.Replace(tmp, PathName, null);
				else File.Move(tmp, PathName);
			}
			catch { }
		}
	}
}
