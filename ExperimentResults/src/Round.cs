/*
 * Loads one round of an experiment from its directory when it is constructed. It reads the
 * protocol and end-flag text, the start and stop timestamps, the round number from the directory
 * name and the tab-separated id pairs from id.txt. TraysDir only derives a path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ExperimentResults
{
	public class Round
	{
		#region Constructors

		public Round(DirectoryInfo folder)
		{
			Folder = folder;
			Load();
		}

		#endregion

		#region Private methods

		private void Load()
		{
			Protocol = File.ReadAllText(Path.Combine(Folder.FullName, "protocol.txt"));
			EndFlag = File.ReadAllText(Path.Combine(Folder.FullName, "end-flag.txt"));

			var startDateString = File.ReadAllText(Path.Combine(Folder.FullName, "start-date.txt"));
			StartDate = DateTime.Parse(startDateString, CultureInfo.InvariantCulture);

			var stopDateString = File.ReadAllText(Path.Combine(Folder.FullName, "stop-date.txt"));
			StopDate = DateTime.Parse(stopDateString, CultureInfo.InvariantCulture);

			// The directory name as an integer, so folder 3 gives Order 3; a non-numeric name
			// throws from the constructor.
			Order = int.Parse(Folder.Name);

			IDs = new Dictionary<string, string>();
			var items = File.ReadLines(Path.Combine(Folder.FullName, "id.txt"));

			foreach (var line in items)
			{
				// Lines without a tab, or with a key already seen, are skipped; only the first two
				// fields are kept.
				try
				{
					var keys = line.Split(new char[] { '\t' });
					IDs.Add(keys[0], keys[1]);
				}
				catch
				{ }
			}
		} 
		#endregion

		#region Public properties

		public DirectoryInfo Folder
		{ get; set; }

		public Dictionary<string, string> IDs
		{ get; set; }

		public string Protocol
		{ get; set; }

		public string EndFlag
		{ get; set; }

		public DateTime StartDate
		{ get; set; }

		public DateTime StopDate
		{ get; set; }

		public int Order
		{ get; protected set; }

		public string TraysDir
		{ get { return Path.Combine(Folder.FullName, "trays"); } }
		#endregion
	}
}
