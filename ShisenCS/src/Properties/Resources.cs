namespace ShisenCS.Properties
{
    /// <summary>
    /// The program's embedded resources.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// The built-in tile set: 9 x 5 tiles of 48 x 60 pixels, one pixel apart. The art is a
        /// placeholder, one flat colour a tile.
        /// </summary>
        internal static System.Drawing.Bitmap B18_256W {
            get {
                return new System.Drawing.Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("B18_256W.png"));
            }
        }
    }
}
