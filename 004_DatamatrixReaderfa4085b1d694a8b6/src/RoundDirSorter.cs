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
