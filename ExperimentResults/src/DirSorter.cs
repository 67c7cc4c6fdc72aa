/*
 * Splits the immediate subdirectories of one folder into two lists using a predicate, keeping them
 * in name order. Derived sorters pass their name test to Sort from their own constructors. Until
 * Sort runs, both lists are null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExperimentResults
{
    public abstract class DirSorter
    {
        #region Constructor

        public DirSorter(string folderToSearch)
        {
            FolderToSearch = new DirectoryInfo(folderToSearch);
        }

        #endregion Constructor

        #region Protected methods

        /// <summary>
        /// Each call replaces both lists, so earlier results are dropped. A predicate that throws
        /// counts as a rejection, so every directory lands in exactly one list. If FolderToSearch
        /// does not exist, GetDirectories throws and both lists stay empty.
        /// </summary>
        protected void Sort(SortConditionCheck conditionCheck)
        {
            SelectedFolders = new List<DirectoryInfo>();
            OtherFolders = new List<DirectoryInfo>();

            // This compares names as text, not numbers, so "10" sorts before "9"; RoundDirSorter
            // re-sorts its selection numerically for that reason.
            var dirs = FolderToSearch.GetDirectories().OrderBy(f => f.Name);

            foreach (var dir in dirs)
            {
                try
                {
                    if (conditionCheck(dir))
                    {
                        SelectedFolders.Add(dir);
                    }
                    else
                    {
                        OtherFolders.Add(dir);
                    }
                }
                catch
                {
                    OtherFolders.Add(dir);
                }
            }
        }

        #endregion Protected methods

        #region Public properties and delegate

        public delegate bool SortConditionCheck(DirectoryInfo dirInfo);

        public DirectoryInfo FolderToSearch
        { get; set; }

        public List<DirectoryInfo> SelectedFolders
        { get; set; }

        public List<DirectoryInfo> OtherFolders
        { get; set; }

        #endregion Public properties and delegate
    }
}
