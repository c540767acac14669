using System;
using System.Drawing;
using System.Reflection;

namespace ShisenTS
{
	/// <summary>
	/// The tile sets shipped apart from the program. Ordinals are the program's: 0 is its own
	/// built-in set, and 1 to numberOfBitmap index the tables below. Each bitmap holds 9 x 5 tiles
	/// of tileX x tileY pixels, one pixel apart.
	/// </summary>
	public class TileSet
	{
		static public int numberOfBitmap = 1;

		// A, R, G, B of the tiles' left and bottom sides; row 0 stands for the program's own set
		// and is not read.
		static public byte[,] TileLeft = {
			{ 0, 0, 0, 0 },
			{ 255, 200, 200, 210 } };
		static public byte[,] bottomARGB = {
			{ 0, 0, 0, 0 },
			{ 255, 170, 170, 185 } };

		static public int[] tileX = { 0, 48 };
		static public int[] tileY = { 0, 60 };

		/// <summary>
		/// The set's bitmap, embedded in this assembly as Set{ordinal}.png.
		/// </summary>
		static public Bitmap getfromOrdinal(int ordinal)
		{
			return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Set" + ordinal + ".png"));
		}

		static public string getAssemblyVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}
	}
}
