/*
 * Reads the start timestamp of an hs folder when it exists; otherwise Exists is false and
 * StartDate stays DateTime.MinValue. The timestamp is parsed with invariant culture, so its format
 * does not depend on machine settings.
 */
using System;
using System.Globalization;
using System.IO;

namespace ExperimentResults
{
	public class HsFolder : ResultFolder
	{
		#region Constructor

		/// <param name="folder">this.Folder has to be: .../measures/hs</param>
		public HsFolder(string folder)
		{
			Folder = folder;
			Exists = Directory.Exists(Folder);

			if (Exists)
			{
				Load();
			}
		}

		#endregion

		#region Private methods

		private void Load()
		{
			var startDateString = File.ReadAllText(Path.Combine(Folder, "start-date.txt"));
			StartDate = DateTime.Parse(startDateString, CultureInfo.InvariantCulture);
		}

		#endregion

		#region Public properties

		public DateTime StartDate { get; protected set; }

		#endregion
	}
}
