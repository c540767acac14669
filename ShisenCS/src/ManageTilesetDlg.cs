using System;
using System.IO;

namespace ShisenCS
{
    /// <summary>
    /// One external tile set, as an entry of SHISENTS.LST gives it.
    /// </summary>
    public class ExternalTileSet
    {
        public string FileName;     // full path of the bitmap, in the program's folder
        public int TileWidth;
        public int TileHeight;
        public int RightColor;      // tile side colour, 0xRRGGBB
        public string Name;         // the set's name in the tile set menu
    }

    /// <summary>
    /// Reads the external tile sets listed in SHISENTS.LST in the program's folder, in the form
    /// messages 43 to 49 describe. Nothing writes the list here: a user writes it.
    /// </summary>
    public class ManageTilesetDlg
    {
        /// <summary>
        /// Returns the n-th entry (1-based) of the [BITMAPLIST] section, or null when there is no
        /// such entry or no file. An entry is '!' then ten fields, each ended by ':': bitmap file,
        /// bitmap width, bitmap height, tile width, tile height, menu name, author or origin, red,
        /// green, blue.
        /// </summary>
        public static ExternalTileSet GetExternalTSdata(int n)
        {
            // The list's name, message 35, is the same in every language.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string list = Path.Combine(folder, Message.stringArray[35]);
            if (!File.Exists(list))
                return null;

            bool inList = false;
            foreach (string line in File.ReadAllLines(list))
            {
                string entry = line.Trim();
                if (entry.StartsWith("["))
                {
                    inList = entry.StartsWith("[BITMAPLIST]");
                }
                else if (inList && entry.StartsWith("!") && --n == 0)
                {
                    string[] field = entry.Substring(1).Split(':');
                    ExternalTileSet ts = new ExternalTileSet();
                    ts.FileName = Path.Combine(folder, field[0]);
                    ts.TileWidth = int.Parse(field[3]);
                    ts.TileHeight = int.Parse(field[4]);
                    ts.Name = field[5];
                    ts.RightColor = (int.Parse(field[7]) << 16) | (int.Parse(field[8]) << 8) | int.Parse(field[9]);
                    return ts;
                }
            }
            return null;
        }
    }
}
