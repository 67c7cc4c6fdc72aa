/*
 * Loads an experiment's metadata from plain text files in its folder as soon as it is constructed,
 * and derives the path of its rounds subdirectory. Setting Folder later does not reload anything.
 */
using System;
using System.Globalization;
using System.IO;

namespace ExperimentResults
{
	public class Experiment
	{
		#region Constructor

		public Experiment(string folder)
		{
			Folder = folder;
			Load();
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Each file is read whole and kept verbatim, so a trailing newline stays in Name or
		/// Protocol. A missing file or an unparsable date throws out of the constructor. Dates use
		/// invariant culture, so month and day order does not depend on machine settings.
		/// </summary>
		private void Load()
		{
			Name = File.ReadAllText(Path.Combine(Folder, "name.txt"));
			Protocol = File.ReadAllText(Path.Combine(Folder, "protocol.txt"));
			Description = File.ReadAllText(Path.Combine(Folder, "description.txt"));
			Responsible = File.ReadAllText(Path.Combine(Folder, "responsible.txt"));
			EndFlag = File.ReadAllText(Path.Combine(Folder, "end-flag.txt"));

			var startDateString = File.ReadAllText(Path.Combine(Folder, "start-date.txt"));
			StartDate = DateTime.Parse(startDateString, CultureInfo.InvariantCulture);

			var stopDateString = File.ReadAllText(Path.Combine(Folder, "stop-date.txt"));
			StopDate = DateTime.Parse(stopDateString, CultureInfo.InvariantCulture);
		}

		#endregion

		#region Public properties

		public string Folder
		{ get; set; }
		public string Name
		{ get; set; }

		public string Protocol
		{ get; set; }

		public string Description
		{ get; set; }

		public string Responsible
		{ get; set; }

		public string EndFlag
		{ get; set; }

		public DateTime StartDate
		{ get; set; }

		public DateTime StopDate
		{ get; set; }

		public string RoundsDir
		{ get { return Path.Combine(Folder, "rounds"); } }

		#endregion
	}
}
