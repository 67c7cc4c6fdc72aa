/*
 * Loads one camera's rgb measure when the folder exists: the start timestamp and the full bytes of
 * image.png, along with that image's path. A missing folder leaves Exists false, StartDate at
 * DateTime.MinValue and both image properties null.
 */
using System;
using System.Globalization;
using System.IO;

namespace ExperimentResults
{
	public class RgbFolder : ResultFolder
	{
		#region Constructor

		/// <param name="folder">this.Folder has to be: .../measures/rgb/ds/0</param>
		public RgbFolder(string folder)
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

			ImagePath = Path.Combine(Folder, "image.png");
			Image = File.ReadAllBytes(ImagePath);
		}

		#endregion

		#region Public properties

		public DateTime StartDate { get; private set; }
		public byte[] Image { get; protected set; }
		public string ImagePath { get; protected set; }

		#endregion
	}
}
