using System.Drawing;
using ShisenTS;
using Xunit;

// Tile.createBrush cuts 9 x 5 tiles from a set's bitmap, tile (c, r) at x = 1 + c * (w + 1),
// y = r * (h + 1), and reads the set's side colours by its ordinal.
public class TileSetTests
{
    private static void assertCut(Bitmap bitmap, int tileWidth, int tileHeight) {
        Assert.True(bitmap.Width >= 1 + 8 * (tileWidth + 1) + tileWidth);
        Assert.True(bitmap.Height >= 4 * (tileHeight + 1) + tileHeight);
    }

    [Fact]
    public void LibrarySetsHoldTheCutAndTheirSideColours() {
        Assert.True(TileSet.numberOfBitmap >= 1);
        for (int ordinal = 1; ordinal <= TileSet.numberOfBitmap; ordinal++) {
            assertCut(TileSet.getfromOrdinal(ordinal), TileSet.tileX[ordinal], TileSet.tileY[ordinal]);
            Assert.Equal(255, TileSet.TileLeft[ordinal, 0]);
            Assert.Equal(255, TileSet.bottomARGB[ordinal, 0]);
        }
    }

    [Fact]
    public void BuiltInSetHoldsTheCut() {
        assertCut(ShisenCS.Properties.Resources.B18_256W, 48, 60);
    }
}
