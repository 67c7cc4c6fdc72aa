using System.Collections.Generic;
using System.IO;

namespace ExperimentResults
{
	public class RgbsFolder : ResultFolder
	{
		#region Constructor

		/// <param name="folder">this.Folder has to be: .../measures/rgb/ds</param>
		public RgbsFolder(string folder)
		{
			Folder = folder;
			Exists = Directory.Exists(Folder);
			// Created before the existence check, so CamResults is empty rather than null when the
			// folder is missing.
			CamResults = new Dictionary<int, RgbFolder>();

			if (Exists)
			{
				Load();
			}
		}

		#endregion

		#region Private methods

		private void Load()
		{
			CamResults.Clear();
			var values = Directory.GetDirectories(Folder);

			foreach (var value in values)
			{
				var dirInfo = new DirectoryInfo(value);
				// Every subdirectory name must be an integer camera number such as 0 or 1. Any
				// other name throws from the constructor, and so does "01" next to "1", because
				// both parse to the key 1.
				var key = int.Parse(dirInfo.Name);
				var camResult = new RgbFolder(value);
				CamResults.Add(key, camResult);
			}
		}

		#endregion

		#region Public properties

		public Dictionary<int, RgbFolder> CamResults { get; protected set; }

		#endregion
	}
}
