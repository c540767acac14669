namespace ShisenCS
{
    /// <summary>
    /// One entry of the undo and redo lists: a removed pair, with its kind in tile, or a step
    /// marked by one of Board's negative codes (FROMTO, VATTRACT, HATTRACT). ord1 and ord2 are the
    /// cube ordinals of the two cells. BList chains entries through Next.
    /// </summary>
    public class Move
    {
        public int x1;
        public int y1;
        public int x2;
        public int y2;
        public int tile;
        public int ord1;
        public int ord2;
        public Move Next;

        public Move(int x1, int y1, int x2, int y2, int tile, int ord1, int ord2) {
            this.x1 = x1;
            this.y1 = y1;
            this.x2 = x2;
            this.y2 = y2;
            this.tile = tile;
            this.ord1 = ord1;
            this.ord2 = ord2;
            Next = null;
        }
    }
}
