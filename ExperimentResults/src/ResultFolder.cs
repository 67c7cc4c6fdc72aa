/*
 * Base for the result folder wrappers. It holds the folder path and the existence flag that each
 * derived constructor sets, and supplies static parsers for the tab-separated text files that the
 * derived Load methods read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ExperimentResults
{
	public class ResultFolder
	{
		public string Folder { get; set; }
		public bool Exists { get; protected set; }

		public ResultFolder()
		{ }

		#region Static helpers

		/// <summary>
		/// Builds one inner map per file in areasDir, keyed by the file name without extension, so
		/// areas/plant1.txt becomes the key plant1. Two files that differ only in extension give
		/// the same key, and Add throws. A missing directory throws too.
		/// </summary>
		public static Dictionary<string, Dictionary<string, double>> LoadAreasData(string areasDir)
		{
			var areasData = new Dictionary<string, Dictionary<string, double>>();
			var dirInfo = new DirectoryInfo(areasDir);
			var values = dirInfo.GetFiles();

			foreach (var value in values)
			{
				var areaName = Path.GetFileNameWithoutExtension(value.FullName);
				var keyValues = ParseKeyValueFromFile(value.FullName);
				areasData.Add(areaName, keyValues);
			}

			return areasData;
		}
		/// <summary>
		/// Each line is split on tabs: the first field is the key and the second is parsed as a
		/// double with invariant culture, so "leaf\t1.5" gives leaf = 1.5. Lines with no tab, a bad
		/// number or a repeated key are skipped silently, so the first occurrence of a key wins.
		/// Fields after the second are ignored.
		/// </summary>
		public static Dictionary<string, double> ParseKeyValueFromFile(string fileFullName)
		{
			var result = new Dictionary<string, double>();
			var lines = File.ReadLines(fileFullName);

			foreach (var line in lines)
			{
				try
				{
					var values = line.Split(new char[] { '\t' });
					var key = values[0];
					var value = double.Parse(values[1], CultureInfo.InvariantCulture);
					result.Add(key, value);
				}
				catch
				{ }
			}

			return result;
		}
		/// <summary>
		/// Same line rules as ParseKeyValueFromFile but with integer values, so a line like
		/// "a\t1.5" is skipped, not rounded.
		/// </summary>
		public static Dictionary<string, int> ParseKeyIntValueFromFile(string fileFullName)
		{
			var result = new Dictionary<string, int>();
			var lines = File.ReadLines(fileFullName);

			foreach (var line in lines)
			{
				try
				{
					var values = line.Split(new char[] { '\t' });
					var key = values[0];
					var value = int.Parse(values[1], CultureInfo.InvariantCulture);
					result.Add(key, value);
				}
				catch
				{ }
			}

			return result;
		}
		public static Dictionary<string, T> ParseKeyIntValueFromFile<T>(string fileFullName)
			where T:class
		{
			var result = new Dictionary<string, T>();
			var lines = File.ReadLines(fileFullName);

			foreach (var line in lines)
			{
				try
				{
					var values = line.Split(new char[] { '\t' });
					var key = values[0];
				}
				catch
				{ }
			}

			return result;
		}

		/// <summary>
		/// Only lines whose first field is exactly X or Y are used; a later line overwrites an
		/// earlier one for the same axis, and an absent axis stays 0. Nothing is caught here and
		/// int.Parse uses the current culture, so a bad number or a known key with no tab throws.
		/// </summary>
		public static Point GetCenterFromFile(string centerPointFile)
		{
			var center = new Point();
			var lines = File.ReadLines(centerPointFile);

			foreach (var line in lines)
			{
				var values = line.Split(new char[] { '\t' });

				switch (values[0])
				{
					case "X":
						center.X = int.Parse(values[1]);
						break;
					case "Y":
						center.Y = int.Parse(values[1]);
						break;
				}
			}
			return center;
		}

		#endregion
	}
}
