/*
 * Checks BList's count, append, take, insert and removeFirst using moves that differ only in their
 * tile, so each list is compared as its sequence of tiles.
 */
using ShisenCS;
using Xunit;

// The undo and redo lists: undo takes from the end, redo inserts at the front, SaveBoard takes and
// puts back at the same index.
public class BListTests
{
    private static BList listOf(params int[] tiles) {
        BList list = new BList();
        foreach (int t in tiles)
            list.append(new Move(0, 0, 1, 1, t, 0, 1));
        return list;
    }

    private static int[] tilesOf(BList list) {
        int[] tiles = new int[list.count()];
        for (int i = 0; i < tiles.Length; i++) {
            // take removes the move, so it is put straight back at the same index. The helper
            // therefore leaves the list as it found it only if take and insert are exact inverses.
            Move m = list.take(i);
            list.insert(i, m);
            tiles[i] = m.tile;
        }
        return tiles;
    }

    [Fact]
    public void UndoToRedoKeepsPlayOrder() {
        BList undo = listOf(1, 2, 3);
        BList redo = new BList();

        // Example: undo 1,2,3 gives redo 3, then 2,3, then 1,2,3. Taking from the end and
        // inserting at the front keeps the play order.
        while (undo.count() > 0)
            redo.insert(0, undo.take(undo.count() - 1));

        Assert.Equal(new[] { 1, 2, 3 }, tilesOf(redo));
        Assert.Equal(1, redo.take(0).tile);
        Assert.Equal(new[] { 2, 3 }, tilesOf(redo));
    }

    [Fact]
    public void TakeAndInsertInTheMiddleLeaveTheListWhole() {
        BList list = listOf(1, 2, 3, 4);

        Move m = list.take(2);
        Assert.Equal(3, m.tile);
        Assert.Equal(new[] { 1, 2, 4 }, tilesOf(list));

        Assert.True(list.insert(1, m));
        Assert.Equal(new[] { 1, 3, 2, 4 }, tilesOf(list));
    }

    [Fact]
    public void OutOfRangeAndEmptyCallsChangeNothing() {
        BList list = listOf(1, 2);

        Assert.Null(list.take(2));
        Assert.Null(list.take(-1));
        // A refused insert returns false and adds nothing; a null move is refused the same way.
        Assert.False(list.insert(3, new Move(0, 0, 0, 0, 9, 0, 0)));
        Assert.False(list.insert(0, null));
        Assert.Equal(new[] { 1, 2 }, tilesOf(list));

        Assert.True(list.removeFirst());
        Assert.True(list.removeFirst());
        Assert.False(list.removeFirst());
        Assert.Equal(0, list.count());
    }
}
