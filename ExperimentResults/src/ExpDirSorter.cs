/*
 * Selects the subdirectories whose whole name parses exactly in the dashed
 * year-month-day--hour-minute-second format with invariant culture; any other name goes to
 * OtherFolders.
 */
using System;
using System.IO;
using System.Globalization;

namespace ExperimentResults
{
	public class ExpDirSorter : DirSorter
	{
		private const string DATE_STRING_FORMAT = "yyyy-MM-dd--HH-mm-ss";

		#region Constructor

		public ExpDirSorter(string folderToSearch)
			: base(folderToSearch)
		{
			Sort(NameChecker);
		}
		#endregion

		#region Private methods

		private bool NameChecker(DirectoryInfo dirInfo)
		{
			try
			{
				DateTime.ParseExact(dirInfo.Name, DATE_STRING_FORMAT, CultureInfo.InvariantCulture);
				return true;
			}
			catch { return false; }
		}

		#endregion
	}
}
