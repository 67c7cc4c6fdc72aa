/*
 * Gathers candidate tray folders through the base DirSorter, using NameChecker as the criterion.
 * It then orders SelectedFolders by the integer value of each folder name.
 */
namespace ExperimentResults
{
    using System.Globalization;
    using System.IO;

    public class TrayDirSorter : DirSorter
    {
        /// <summary>
        /// Create new instace of DirSorter.
        /// </summary>
        /// <param name="folderToSearch">Path to start sorting</param>
        public TrayDirSorter(string folderToSearch) : base(folderToSearch)
        {
            Sort(NameChecker);
            // The order is numeric, so "2" comes before "10". It would be "10" before "2" with
            // string order. int.Parse throws if any selected name is not an integer.
            SelectedFolders.Sort((a, b) => int.Parse(a.Name, CultureInfo.InvariantCulture).CompareTo(int.Parse(b.Name, CultureInfo.InvariantCulture)));
        }
        // Проверка на удовлетворение критерию сортировки.
        private bool NameChecker(DirectoryInfo dirInfo)
        {
            try
            {
                // Names such as "007" or "-3" pass. Non-numeric names, or values beyond the int
                // range, throw and are rejected.
                int.Parse(dirInfo.Name, CultureInfo.InvariantCulture);

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

    }
}
