/*
 * Reads the start date, protocol, elevation and end flag of an fc folder when it exists. If it
 * does not, Exists is false and the properties keep their defaults: DateTime.MinValue, null and 0.
 */
using System;
using System.Globalization;
using System.IO;

namespace ExperimentResults
{
	public class FcFolder : ResultFolder
	{
		#region Constructor

		/// <param name="folder">this.Folder has to be: .../analyses/fc</param>
		public FcFolder(string folder)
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

		/// <summary>
		/// Elevation comes from height.txt. short.Parse accepts surrounding whitespace such as a
		/// trailing newline, but it uses the current culture and throws on text that is not a
		/// number or on a value outside -32768 to 32767, which fails the constructor.
		/// </summary>
		private void Load()
		{
			var startDateString = File.ReadAllText(Path.Combine(Folder, "start-date.txt"));
			StartDate = DateTime.Parse(startDateString, CultureInfo.InvariantCulture);

			Protocol = File.ReadAllText(Path.Combine(Folder, "protocol.txt"));

			var elevationString = File.ReadAllText(Path.Combine(Folder, "height.txt"));
			Elevation = short.Parse(elevationString);

			var endFlagString = File.ReadAllText(Path.Combine(Folder, "end-flag.txt"));
			EndFlag = short.Parse(endFlagString);
		}

		#endregion

		#region Public properties

		public DateTime StartDate { get; private set; }
		public string Protocol { get; private set; }
		public short Elevation { get; private set; }
		public short EndFlag { get; private set; }

		#endregion
	}
}
