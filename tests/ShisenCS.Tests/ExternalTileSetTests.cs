/*
 * Writes a list file beside the test binaries, reads its entries by ordinal, and deletes it in
 * finally so later runs start without it.
 */
using System;
using System.IO;
using ShisenCS;
using Xunit;

// SHISENTS.LST in the program's folder, as messages 43 to 49 describe it.
public class ExternalTileSetTests
{
    [Fact]
    public void ListEntriesAreReadByOrdinal() {
        string list = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SHISENTS.LST");
        // The entry under COMMENTS must be skipped, so ordinal 1 is the first line under
        // BITMAPLIST.
        File.WriteAllText(list,
            "[COMMENTS]\n!not:an:entry:\n[BITMAPNUMBER]\n!2:\n[BITMAPLIST]\n"
            + "!mytiles.bmp:478:310:48:60:My tiles:Me:216:188:148:\n"
            + "!other.bmp:370:280:40:55:Other set:You:1:2:3:\n[END]\n");
        try {
            ExternalTileSet first = ManageTilesetDlg.GetExternalTSdata(1);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mytiles.bmp"), first.FileName);
            Assert.Equal(48, first.TileWidth);
            Assert.Equal(60, first.TileHeight);
            // The three numbers after the author pack as red, green and blue bytes: 216, 188 and
            // 148 are D8, BC and 94.
            Assert.Equal(0xD8BC94, first.RightColor);
            Assert.Equal("My tiles", first.Name);

            ExternalTileSet second = ManageTilesetDlg.GetExternalTSdata(2);
            Assert.Equal(40, second.TileWidth);
            Assert.Equal(55, second.TileHeight);
            Assert.Equal(0x010203, second.RightColor);
            Assert.Equal("Other set", second.Name);

            // Ordinals are 1-based; 0 and any number past the last entry give null.
            Assert.Null(ManageTilesetDlg.GetExternalTSdata(3));
            Assert.Null(ManageTilesetDlg.GetExternalTSdata(0));
        } finally {
            File.Delete(list);
        }
        // Once the file is gone, the lookup returns null instead of throwing.
        Assert.Null(ManageTilesetDlg.GetExternalTSdata(1));
    }
}
