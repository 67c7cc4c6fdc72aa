/*
 * Selects the subdirectories whose names parse as integers and orders them by numeric value.
 */
using System.Globalization;
using System.IO;

namespace ExperimentResults
{
	public class RoundDirSorter : DirSorter
	{
		#region Constructor

		public RoundDirSorter(string folderToSearch)
			: base(folderToSearch)
		{
			Sort(NameChecker);
			// The base sort compares names as text, which puts 10 before 2; this re-sort compares
			// the parsed numbers so 2 comes before 10.
			SelectedFolders.Sort((a, b) => int.Parse(a.Name, CultureInfo.InvariantCulture).CompareTo(int.Parse(b.Name, CultureInfo.InvariantCulture)));
		}

		#endregion

		#region Private methods

		private bool NameChecker(DirectoryInfo dirInfo)
		{
			try
			{
				int.Parse(dirInfo.Name, CultureInfo.InvariantCulture);
				return true;
			}
			catch { return false; }
		}

		
		#endregion
	}
}
