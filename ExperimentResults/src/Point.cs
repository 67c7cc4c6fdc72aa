/*
 * Mutable integer coordinate pair; the parameterless constructor gives (0, 0), which
 * GetCenterFromFile keeps for any axis its file lacks.
 */
namespace ExperimentResults
{
	public class Point
	{
		#region Constructors
		public Point()
		{
			X = 0;
			Y = 0;
		}
		public Point(int x, int y)
		{
			X = x;
			Y = y;
		}
		#endregion

		#region Public properties

		public int X { get; set; }
		public int Y { get; set; }

		#endregion
	}
}
