/*
 * Keeps the grid of tile kinds for a pair-matching game and applies its rules. newGame deals four
 * of each kind, optionally reshuffling until a greedy solve clears the board; marked removes two
 * equal tiles that findPath joins with at most two bends; gravity, fallTile and attraction then
 * shift tiles when their flags are set. Removals, falls and attractions become Move records on the
 * undo list, which undo, redo and SaveBoard replay or write. Drawing goes through
 * MyShisenWindow.myTile, from other threads via its Dispatcher. The grid and its size are static,
 * and setSize or LoadBoard must allocate field before newGame runs.
 */
using System;
using System.Windows;
using System.IO;
using System.Windows.Media.Media3D;
using System.Threading;

namespace ShisenCS {

    public class Board {

        /// <summary>
        /// Worker threads started for link animations by marked, getHint_R and getHint_A;
        /// myThreadCtr is the slot the next one goes into. The counter is static while the array
        /// belongs to the instance.
        /// </summary>
        private Thread[] myThread;
        private static int myThreadCtr;

        /// <summary>
        /// Links played by the demo, one new Link per tick, stored at demoLinkCtr in the 25 slots
        /// that demo allocates.
        /// </summary>
        private Link[] demoLink;
        private int demoLinkCtr;

        /// <summary>
        /// Copies of the demo links handed to the animation; demoLinkCtr2 is set equal to
        /// demoLinkCtr on each tick.
        /// </summary>
        private Link[] demoLink2;
        private int demoLinkCtr2;

        /// <summary>
        /// Set by demo and finish, cleared by newGame and stopDemoTimer. While true, attraction
        /// sets pauseDemo, markedLinkThread shortens its wait, marked leaves cube removal to
        /// unMarkLink, and unMarkLink always tells the tile view to remove the pair.
        /// </summary>
        public bool DemoRunning;
        /// <summary>
        /// Cell of the tile selected first, or -1 in both when nothing is selected; updateField
        /// draws the selection marker only at this cell.
        /// </summary>
        public int mark_x;
        public int mark_y;

        /// <summary>
        /// Board width and height in cells. They are static, so every Board instance sees the same
        /// size, and the cell at (x, y) lives at field[y * _x_tiles + x].
        /// </summary>
        private static int _x_tiles;
        private static int _y_tiles;
        /// <summary>
        /// Link animation time in ms, set from the speed setting and read through getDelay.
        /// </summary>
        private static int _delay;
        public bool LoadGame;
        /// <summary>
        /// Cell coordinates that the constructor, setSize and LoadBoard put at the board centre.
        /// </summary>
        public POINT DisCurs;
        /// <summary>
        /// Kind highlighted by rightMouseClicked, or -1 for none; leftMouseClicked redraws the
        /// cells of that kind and resets it.
        /// </summary>
        private static int highlighted_tile;
        /// <summary>
        /// Start wait in ms that markedLinkThread2 sleeps before drawing a hint link; getHint_R
        /// sets it to 0 and getHint_A raises it after each pair.
        /// </summary>
        private int delay;

        /// <summary>
        /// Multiplier for the number of random swaps newGame makes: width * height * _shuffle.
        /// </summary>
        private static int _shuffle;
        /// <summary>
        /// Seconds played, raised by updateGameDuration, shown by updateScore and written by
        /// SaveBoard.
        /// </summary>
        private static int timeForGame;
        public bool DemoUsed;
        /// <summary>
        /// While true, clock ticks are ignored and timeForGame holds still.
        /// </summary>
        public bool PauseTimer;
        /// <summary>
        /// Number of demo ticks that finish skips. The values 1000 and 999 also make finish deal a
        /// new game after the demo runs out of pairs.
        /// </summary>
        public int pauseDemo;

        /// <summary>
        /// Rule switches, each set through its setter. gravity compacts the columns that lost tiles
        /// and runs when either of the first two flags is set; fall also moves one tile between
        /// neighbouring columns per move; attract closes empty rows and columns. The constructor
        /// clears the first two.
        /// </summary>
        private bool gravity_flag;
        private bool fall_flag;
        private bool attract_flag;

        /// <summary>
        /// Negative markers stored in Move.tile that tell undo and redo what a record holds:
        /// VATTRACT and HATTRACT for a row or column closed by attraction, FROMTO for one tile
        /// moved by fallTile. Pair records store the positive kind instead, and dealt kinds run
        /// from 1 to 39, so the two never clash.
        /// </summary>
        public int VATTRACT = -4;
        public int HATTRACT = -5;
        public int FROMTO = -3;
        /// <summary>
        /// Mark value that fallTile gives the tile it moves while that cell is redrawn.
        /// </summary>
        public int GREEN = 254;
        public int TOOFAR = -45;
        public int TOONEAR = 15;

        /// <summary>
        /// Nothing assigns EMPTY, so it keeps the default 0, the kind of a cell without a tile.
        /// </summary>
        public int EMPTY;
        /// <summary>
        /// The grid, stored row by row at index y * x_tiles() + x. Each BdPos holds a kind, a mark
        /// and the ordinal of the cube shown there. It is null until setSize or LoadBoard allocates
        /// it.
        /// </summary>
        private static BdPos[] field;

        /// <summary>
        /// Per-cell cube data read by LoadBoard (tile, placement and Z offset), kept in these
        /// arrays rather than applied by Board itself.
        /// </summary>
        public int[] loadedTileForCubes;
        public int[] loadedPlacementForCubes;
        public int[] loadedZorderForCubes;

        /// <summary>
        /// Copied from the unsovableGame setting by newGame, which uses it to decide whether the
        /// solvability pass runs.
        /// </summary>
        private bool _solvable_flag;

        /// <summary>
        /// gameClock drives updateGameDuration, and newGame disposes the previous clock before
        /// starting another; demoTimer drives finish while the demo runs.
        /// </summary>
        public System.Threading.Timer gameClock;
        public System.Threading.Timer demoTimer;

        /// <summary>
        /// Records are appended to _undo, so its newest record is last. undo inserts into _redo at
        /// index 0 and redo takes from index 0, so the first record in _redo is the one undone most
        /// recently.
        /// </summary>
        private BList _undo;
        private BList _redo;
        private static CList _list;

        /// <summary>
        /// Bundles the arguments of one cube move, so moveTile2 and moveTileGreen2 can be queued on
        /// the dispatcher through MoveDelegate, which takes a single argument. nx is the board
        /// width, passed on to the tile view.
        /// </summary>
        public class moveStr {
            public int toX;
            public int toY;
            public int tileOrdinal;
            public int nx;

            public moveStr(int toX, int toY, int tileOrdinal, int nx) {
                this.toX = toX;
                this.toY = toY;
                this.tileOrdinal = tileOrdinal;
                this.nx = nx;
            }
        }

        /// <summary>
        /// Reads the size, level and speed settings into the static board size, shuffle factor and
        /// delay, and creates empty undo and redo lists. field is left null, so setSize or
        /// LoadBoard has to allocate the grid before newGame can deal.
        /// </summary>
        public Board() {
            _undo = new BList();
            _redo = new BList();
            _list = new CList();
            DemoUsed = false;
            Properties.Settings.Default.DemoUsed = false;
            LoadGame = false;

            // Size setting to width by height; setting 2 and any unknown value both give 18 by 8,
            // which is 144 cells.
            switch (Properties.Settings.Default.size) {
                case 1:
                    _x_tiles = 14;
                    _y_tiles = 6;
                    break;

                case 2:
                    _x_tiles = 18;
                    _y_tiles = 8;
                    break;

                case 3:
                    _x_tiles = 24;
                    _y_tiles = 12;
                    break;

                case 4:
                    _x_tiles = 26;
                    _y_tiles = 14;
                    break;

                case 5:
                    _x_tiles = 30;
                    _y_tiles = 16;
                    break;

                default:
                    _x_tiles = 18;
                    _y_tiles = 8;
                    break;
            }
            // One slot per cell at the size read just above; the array keeps this length for the
            // life of the object.
            myThread = new Thread[_x_tiles * _y_tiles];
            myThreadCtr = 0;

            // Board centre by integer division; 18 by 8 gives (9, 4).
            DisCurs.x = _x_tiles / 2;
            DisCurs.y = _y_tiles / 2;
            _solvable_flag = true;
            setGravityFlag(false);
            setFallFlag(false);
            // Level to shuffle factor. A level outside 1 to 3 leaves the static _shuffle with
            // whatever value it already had.
            switch (Properties.Settings.Default.level) {
                case 1: // Easy
                    setShuffle(1);
                    break;

                case 2: // Normal
                    setShuffle(5);
                    break;

                case 3: // Hard
                    setShuffle(9);
                    break;
            }
            this.clearTimeForGame();
            // Speed setting to link animation time in ms; unknown values fall back to 500.
            switch (Properties.Settings.Default.speed) {
                case 1:
                    this.setDelay(125);
                    break;

                case 2:
                    this.setDelay(250);
                    break;

                case 3:
                    this.setDelay(500);
                    break;

                case 4:
                    this.setDelay(750);
                    break;

                case 5:
                    this.setDelay(1000);
                    break;

                default:
                    this.setDelay(500);
                    break;
            }
            _redo.setAutoDelete(true);
            _undo.setAutoDelete(true);
            field = null;
            // No kind is highlighted yet; -1 can never equal a dealt kind.
            highlighted_tile = -1;
        }

        /// <summary>
        /// Points cell Ordinal at the cube with the same index, the pairing newGame sets up for
        /// every cell after shuffling.
        /// </summary>
        public void setTileOrdinal(int Ordinal) {
            field[Ordinal].tileOrdinal = Ordinal;
        }

      #region Board
        /// <summary>
        /// Deals a new board. Selection, undo, redo and cells are cleared, four tiles of each drawn
        /// kind are placed, the board is shuffled and, at level 2, equal neighbours are split up.
        /// When the unsovableGame setting is true, the tiles a greedy solve leaves are reshuffled
        /// until the board can be cleared or 30 tries are used. It ends by starting a one-second
        /// gameClock and refreshing the menu. field must already hold x_tiles() * y_tiles() cells.
        /// </summary>
        public void newGame() {
            // The clock of the last deal stops before the new one starts.
            if (gameClock != null)
                gameClock.Dispose();
            this.DemoRunning = false;
            // clearMark zeroes every mark here. The dealing loop below depends on that, because it
            // treats m == 1 as a cell already dealt.
            this.clearMark();
            this.mark_x = -1;
            this.mark_y = -1;
            while (_undo.count() != 0) _undo.removeFirst();
            while (_redo.count() != 0) _redo.removeFirst();
            int x, y;
            for (x = 0; x < this.x_tiles(); x++) {
                for (y = 0; y < this.y_tiles(); y++) {
                    // Only the kinds are cleared; ordinals are set again after shuffling.
                    this.setField(x, y, this.EMPTY);
                }
            }
            // Generating new board
            int kind;
            var rnd = new System.Random();
            // tile_num maps the 36 draw slots to the kinds dealt. Slots 0 to 30 give kinds 1 to 31
            // and slots 31 to 35 take the values in the cases, so 32, 34 and 36 are never dealt.
            var tile_num = new int[36];
            var bd_num = this.x_tiles() * this.y_tiles();

            for (x = 0; x < 36; x++) {
                switch (x) {
                    case 31:
                        tile_num[x] = 33;
                        break;
                    case 32:
                        tile_num[x] = 35;
                        break;
                    case 33:
                        tile_num[x] = 37;
                        break;
                    case 34:
                        tile_num[x] = 38;
                        break;
                    case 35:
                        tile_num[x] = 39;
                        break;
                    default:
                        tile_num[x] = x + 1;
                        break;
                }
            }
            var count = 0;
            var remain_kind = 36;
            // usedTable flags the slots already drawn in the current round. Once all 36 are drawn
            // it is reset, so larger boards repeat kinds: 288 cells need 72 groups of four,
            // exactly two rounds.
            var usedTable = new int[36];
            for (x = 0; x < 36; x++) {
                usedTable[x] = 0;
            }
            int dealtTile;
            var remain_num = bd_num;
            // Each pass deals one group of four. Every board size the constructor knows is a
            // multiple of 4, so count lands exactly on bd_num. 84 cells take only 21 groups, so
            // that board holds 21 of the 36 kinds.
            while (count < bd_num) {
                if (remain_kind == 0) {
                    for (x = 0; x < 36; x++) {
                        usedTable[x] = 0;
                    }
                    remain_kind = 36;
                }
                // Put 4 of one kind
                dealtTile = 0;
                // Picks the y-th unused slot. With slot 0 used and y = 1, the while loop passes
                // slot 0, counts slot 1 and stops with kind = 2; the for loop then leaves kind at
                // 2, the second unused slot. With y = 0 the while loop does nothing and the for
                // loop steps past used slots to the first unused one.
                y = rnd.Next(remain_kind);
                x = 0;
                kind = 0;
                while (x < y) {
                    if (usedTable[kind] == 1) {
                        kind++;
                    } else {
                        x++;
                        kind++;
                    }
                }
                for (; usedTable[kind] == 1; kind++) {
                    if (kind >= 36) break;
                }
                dealtTile = tile_num[kind];
                usedTable[kind] = 1;
                remain_kind--;
                // Places the four tiles on random free cells. y picks the y-th cell whose mark is
                // not 1, and that cell is then marked so later picks skip it; remain_num counts
                // the free cells, so rnd.Next(remain_num) always lands on one.
                for (x = 0; x < 4; x++) {
                    y = rnd.Next(remain_num);
                    int z;
                    for (z = 0, kind = 0; kind < bd_num; kind++) {
                        if (field[kind].m == 1) continue;
                        if (z == y) break;
                        z++;
                    }
                    field[kind].t = dealtTile;
                    remain_num--;
                    field[kind].m = 1;
                    count++;
                }
            }

            // Drops the dealt flags so every mark is back at 0 for play.
            for (x = 0; x < bd_num; x++) {
                field[x].m = 0;
            }
            var nx = this.x_tiles();
            var ny = this.y_tiles();

            // The number of random swaps is width * height * getShuffle(): 144 * 5 = 720 for 18 by
            // 8 at the middle level. Whatever the variable names, swap reads the four values as
            // x1, y1, x2, y2, and each is drawn from the range of its position, so every swap
            // stays on the board.
            for (x = 0; x < this.x_tiles() * this.y_tiles() * this.getShuffle(); x++) {
                var r1x = rnd.Next(nx);
                var r2x = rnd.Next(ny);
                var r1y = rnd.Next(nx);
                var r2y = rnd.Next(ny);
                this.swap(r1x, r2x, r1y, r2y);
            }
            if (Properties.Settings.Default.level == 2)
                this.noDouble();

            // Every cell now shows the cube with its own index, so ordinals and cube indexes start
            // out equal.
            for (x = 0; x < bd_num; x++)
                field[x].tileOrdinal = x;

            // The solvability pass runs only when the unsovableGame setting is true; otherwise the
            // clock starts and the shuffled deal stands as it is.
            this._solvable_flag = Properties.Settings.Default.unsovableGame;
            if (!this._solvable_flag) {
                this.clearTimeForGame();
                // The timer fires at once and then every 1000 ms, so timeForGame counts seconds.
                gameClock = new System.Threading.Timer(
                                new System.Threading.TimerCallback(updateGameDuration),
                                MyShisenWindow.label1, 0, 1000);
                MyShisenWindow.EnableMenu();
                return;
            }

            // Shuffling to make safe game board
            kind = this.x_tiles() * this.y_tiles();
            // field2 holds the candidate board. BdPos is a struct, so assigning its elements
            // copies their values, and the solve below can empty field without touching field2.
            BdPos[] field2 = new BdPos[this.x_tiles() * this.y_tiles()];

            var ordinal = new int[this.x_tiles() * this.y_tiles()];
            var tlc = new int[this.x_tiles() * this.y_tiles()];

            for (x = 0; x < kind; x++) {
                field2[x] = Board.field[x];
            }
            // Each test plays the board out with solvable(true), leaving in field only the tiles
            // the greedy solve could not remove. Their cells and kinds are collected, field is put
            // back to the candidate, and the collected kinds are scattered at random over the
            // collected cells. The loop ends when a test clears the board or after 30 reshuffles.
            for (int counter = 0; !this.solvable(true) && counter < 30; ++counter) {
                var max = 0;
                for (x = 0; x < this.x_tiles() * this.y_tiles(); x++) {
                    if (Board.field[x].t != this.EMPTY) {
                        tlc[max] = x;
                        ordinal[max] = Board.field[x].t;
                        max++;
                    }
                }
                for (y = 0; y < kind; y++) {
                    Board.field[y] = field2[y];
                }
                // Draws a kind and a cell at random, moves the last entry of each list into the
                // slot just used and shortens both lists by one, so each collected kind lands on
                // exactly one collected cell.
                while (max > 0) {
                    var s = rnd.Next(max);
                    var p = rnd.Next(max);
                    var o = ordinal[s];
                    var l = tlc[p];
                    ordinal[s] = ordinal[max - 1];
                    tlc[p] = tlc[max - 1];
                    --max;
                    Board.field[l].t = o;
                }
                // In attract mode the records the solve appended to _undo are taken newest first
                // until the list is empty. Attraction records are reversed with unAttract without
                // drawing, and any other record writes its kind back into both of its cells.
                if (this.attractFlag()) {
                    while (this.canUndo()) {
                        var m2 = _undo.take(_undo.count() - 1);
                        if (m2.tile == this.VATTRACT ||
                             m2.tile == this.HATTRACT)
                            this.unAttract(m2, true);
                        else {
                            this.setField(m2.x1, m2.y1, m2.tile);
                            this.setField(m2.x2, m2.y2, m2.tile);
                        }
                    }
                }
                // In gravity and fall modes the records are unwound the same way: a FROMTO record
                // swaps its two cells back, and a pair record goes through unGravity before its
                // kind is written back. When attract is set as well, the loop above has already
                // emptied _undo.
                if (this.gravityFlag() ||
                    this.fallFlag()) {
                    while (this.canUndo()) {
                        var m2 = _undo.take(_undo.count() - 1);
                        if (m2.tile == FROMTO) {
                            int to_tile = this.getField(m2.x2, m2.y2);
                            int from_tile = this.getField(m2.x1, m2.y1);
                            this.setField(m2.x1, m2.y1, to_tile);
                            this.setField(m2.x2, m2.y2, from_tile);
                        } else {
                            this.unGravity(m2, false);
                            this.setField(m2.x1, m2.y1, m2.tile);
                            this.setField(m2.x2, m2.y2, m2.tile);
                        }
                    }

                }
                // The reshuffled board becomes the next candidate.
                for (y = 0; y < kind; y++) {
                    field2[y] = Board.field[y];
                }
            }

            // The final test appended records in these modes; they are dropped so the new game
            // starts with an empty undo list.
            if (gravityFlag() || fallFlag() || attractFlag()) {
                while (this._undo.count() != 0) {
                    _undo.removeFirst();
                }
            }
            // The final test emptied all or part of field, so it is reset to the candidate. If no
            // reshuffle passed, this is the last one made.
            for (y = 0; y < kind; y++) {
                Board.field[y] = field2[y];
            }
            this.clearTimeForGame();
            gameClock = new System.Threading.Timer(
                            new System.Threading.TimerCallback(updateGameDuration),
                            MyShisenWindow.label1, 0, 1000);
            MyShisenWindow.EnableMenu();
        }  // NewGame

        /// <summary>
        /// Resets every non-zero mark to 0 and redraws that cell.
        /// </summary>
        private void clearMark() {
            for (int x = 0; x < this.x_tiles(); x++) {
                for (int y = 0; y < this.y_tiles(); y++) {
                    if (this.getMark(x, y) != 0) {
                        this.setMark(x, y, 0);
                        this.updateField(x, y);
                    }
                }
            }
        }  // ClearMark

        // clear tile selected for comparison
        private void clearMark(int MarkToClear) {
            // Only marks equal to MarkToClear are reset, and the square marker of each such cell
            // is removed. The callers shown pass -2, the mark used for hints and right-click
            // highlights.
            for (int x = 0; x < this.x_tiles(); x++) {
                for (int y = 0; y < this.y_tiles(); y++) {
                    if (this.getMark(x, y) == MarkToClear) {
                        this.setMark(x, y, 0);
                        MyShisenWindow.myTile.firstMarker = MyShisenWindow.myTile.resetSquareMarker(
                                                              MyShisenWindow.myTile.firstMarker,
                                                              (y * this.x_tiles() + x));
                    }
                }
            }
        }  // clearMark

      #region undo
        /// <summary>
        /// Reverts records from the end of _undo and moves each to the front of _redo. FROMTO and
        /// attraction records set flg to false so the loop continues, while a pair record sets it
        /// to true; since falls and attractions are appended after the move that caused them, one
        /// call undoes a move together with its follow-up shifts. With an empty _undo nothing
        /// happens.
        /// </summary>
        public void undo() {
            var flg = true;

            do {
                if (this.canUndo()) {
                    var mov = _undo.take(_undo.count() - 1);
                    // FROMTO: the kinds of the two cells are swapped back, and the cube now at
                    // (x2, y2) slides to (x1, y1) and has its ordinal copied there.
                    if (mov.tile == FROMTO) {
                        int to_tile = this.getField(mov.x2, mov.y2);
                        int from_tile = this.getField(mov.x1, mov.y1);
                        this.setField(mov.x1, mov.y1, to_tile);
                        this.setField(mov.x2, mov.y2, from_tile);
                        MyShisenWindow.myTile.moveTileGreen(mov.x1, mov.y1,
                                                           this.getOrdinal(mov.x2, mov.y2),
                                                           x_tiles());
                        this.setFieldOrdinal(mov.x1, mov.y1, this.getOrdinal(mov.x2, mov.y2));
                        this.updateField(mov.x1, mov.y1);
                        this.updateField(mov.x2, mov.y2);
                        flg = false;
                    } else if (mov.tile == VATTRACT || mov.tile == HATTRACT) {
                        unAttract(mov, false);
                        flg = false;
                    } else {
                        // Pair record: unGravity first lifts the column contents back above the
                        // two cells, then both cells get back their kind and their original
                        // ordinals.
                        this.unGravity(mov, true);
                        this.setField(mov.x1, mov.y1, mov.tile);
                        this.setFieldOrdinal(mov.x1, mov.y1, mov.ord1);
                        this.setField(mov.x2, mov.y2, mov.tile);
                        this.setFieldOrdinal(mov.x2, mov.y2, mov.ord2);
                        // In attract mode, and in plain mode below, both cubes are restored at
                        // their cells and their placement points at the index y * x_tiles() + x
                        // again. In gravity and fall modes unGravity has already done this.
                        if (attract_flag) {
                            MyShisenWindow.myTile.restoreTile((mov.y1 * x_tiles() + mov.x1), mov.ord1);
                            this.setFieldOrdinal(mov.x1, mov.y1, mov.ord1);
                            MyShisenWindow.myTile.myCubes[mov.ord1].placement = (mov.y1 * x_tiles() + mov.x1);
                            MyShisenWindow.myTile.restoreTile((mov.y2 * x_tiles() + mov.x2), mov.ord2);
                            this.setFieldOrdinal(mov.x2, mov.y2, mov.ord2);
                            MyShisenWindow.myTile.myCubes[mov.ord2].placement = (mov.y2 * x_tiles() + mov.x2);
                        }
                        if (!attract_flag && !gravity_flag && !fall_flag) {
                            MyShisenWindow.myTile.restoreTile((mov.y1 * x_tiles() + mov.x1), mov.ord1);
                            this.setFieldOrdinal(mov.x1, mov.y1, mov.ord1);
                            MyShisenWindow.myTile.myCubes[mov.ord1].placement = (mov.y1 * x_tiles() + mov.x1);
                            MyShisenWindow.myTile.restoreTile((mov.y2 * x_tiles() + mov.x2), mov.ord2);
                            this.setFieldOrdinal(mov.x2, mov.y2, mov.ord2);
                            MyShisenWindow.myTile.myCubes[mov.ord2].placement = (mov.y2 * x_tiles() + mov.x2);
                        }
                        this.updateField(mov.x1, mov.y1);
                        this.updateField(mov.x2, mov.y2);
                        flg = true;
                    }
                    // Inserted at the front, so redo replays the most recently undone record
                    // first.
                    _redo.insert(0, mov);
                    MyShisenWindow.EnableMenu();
                }
            } while (!flg);
        }  // undo

        public bool canRedo() {
            return _redo.count() > 0;
        }  // canRedo

        /// <summary>
        /// Replays records from the front of _redo and appends them to _undo. A FROMTO record is
        /// replayed on its own. Attraction records at the front are discarded rather than replayed,
        /// because replaying a pair in attract mode reruns attraction, which appends new records. A
        /// pair record clears both cells, removes their cubes and applies gravity; then fall mode
        /// replays one FROMTO record that follows, and attract mode reruns attraction.
        /// </summary>
        public void redo() {
            var done = true;

            if (this.canRedo()) {
                var mov = _redo.take(0);
                // Same swap as in undo, with the cube moved the other way, to (x2, y2).
                if (mov.tile == FROMTO) {
                    int to_tile = this.getField(mov.x2, mov.y2);
                    int from_tile = this.getField(mov.x1, mov.y1);
                    this.setField(mov.x1, mov.y1, to_tile);
                    this.setField(mov.x2, mov.y2, from_tile);
                    MyShisenWindow.myTile.moveTileGreen(mov.x2, mov.y2,
                                                       this.getOrdinal(mov.x1, mov.y1),
                                                       x_tiles());
                    this.setFieldOrdinal(mov.x2, mov.y2, this.getOrdinal(mov.x1, mov.y1));
                    this.updateField(mov.x1, mov.y1);
                    this.updateField(mov.x2, mov.y2);
                    _undo.append(mov);
                    MyShisenWindow.EnableMenu();
                    return;
                } else if (mov.tile == VATTRACT || mov.tile == HATTRACT) {
                    do {
                        if (this.canRedo()) {
                            mov = _redo.take(0);
                            if (mov.tile == VATTRACT || mov.tile == HATTRACT)
                                done = false;
                            else {
                                _redo.insert(0, mov);
                                done = true;
                            }
                        } else
                            done = true;
                    } while (!done);
                    return;
                }
                // The ordinals are read after the kinds are cleared; setField changes only t, so
                // they still name the two cubes.
                this.setField(mov.x1, mov.y1, EMPTY);
                this.setField(mov.x2, mov.y2, EMPTY);
                MyShisenWindow.myTile.removeTile(this.getOrdinal(mov.x1, mov.y1));
                MyShisenWindow.myTile.removeTile(this.getOrdinal(mov.x2, mov.y2));
                this.updateField(mov.x1, mov.y1);
                this.updateField(mov.x2, mov.y2);
                // gravity does nothing unless the gravity or fall flag is set.
                this.gravity(mov.x1, mov.x2, true);
                _undo.append(mov);
                MyShisenWindow.EnableMenu();
                // Peeks at the next record by taking it and putting it back. Only a FROMTO record
                // directly after the pair is replayed, through one recursive call.
                if (fall_flag && canRedo()) {
                    mov = _redo.take(0);
                    _redo.insert(0, mov);
                    if (mov.tile == FROMTO)
                        redo();
                }
                // attraction(false) appends new attraction records to _undo, so the old ones at
                // the front of _redo are dropped to keep the two lists matching.
                if (this.attract_flag) {
                    this.attraction(false);
                    do {
                        if (this.canRedo()) {
                            mov = _redo.take(0);
                            if (mov.tile == VATTRACT || mov.tile == HATTRACT)
                                done = false;
                            else {
                                _redo.insert(0, mov);
                                done = true;
                            }
                        } else
                            done = true;
                    } while (!done);
                }
            }
        }  // redo

        public int x_tiles() {
            return _x_tiles;
        }

        public int y_tiles() {
            return _y_tiles;
        }

        public void x_tiles(int x) {
            _x_tiles = x;
        }

        public void y_tiles(int y) {
            _y_tiles = y;
        }

        /// <summary>
        /// Only the upper bounds are tested, so a write at x == x_tiles() or y == y_tiles(), the
        /// fringe that getField reads as empty, is dropped.
        /// </summary>
        public void setFieldOrdinal(int x, int y, int value) {
            if (x < this.x_tiles() && y < this.y_tiles()) {
                field[y * x_tiles() + x].tileOrdinal = value;
            }
        }  // setFieldOrdinal

        /// <summary>
        /// Same bounds rule as setFieldOrdinal.
        /// </summary>
        public void setField(int x, int y, int value) {
            if (x < this.x_tiles() && y < this.y_tiles()) {
                field[y * x_tiles() + x].t = value;
            }
        }  // setField

        /// <summary>
        /// Splits a row-major cell index; on an 18-wide board, 40 gives x = 4 and y = 2.
        /// </summary>
        public int getField(int ordinal) {
            int x;
            var y = ordinal / this.x_tiles();
            x = ordinal % this.x_tiles();
            return this.getField(x, y);
        } // getField

        // -1 returned here if fringe due to if statements checking for -1

        public int getField(int x, int y) {
            // Cells just outside the board, at -1 or at x_tiles() or y_tiles(), read as EMPTY, so
            // paths can run around the edge; cells further out read as EMPTY too. On 18 by 8,
            // getField(18, 3) and getField(-1, 0) both give EMPTY.
            if (x == this.x_tiles()) return this.EMPTY;
            if (y == this.y_tiles()) return this.EMPTY;
            if (x == -1) return this.EMPTY;
            if (y == -1) return this.EMPTY;
            if (x < -1 || x > this.x_tiles() || y < -1 || y > this.y_tiles()) return this.EMPTY;
            return field[y * x_tiles() + x].t;
        }  // getField

        /// <summary>
        /// There is no bounds check, so x and y must be on the board.
        /// </summary>
        public int getOrdinal(int x, int y) {
            return field[y * x_tiles() + x].tileOrdinal;
        }  // getOrdinal

        // -1 returned here if fringe due to if statements checking for -1

        public int getMark(int x, int y) {
            // Off-board cells read as EMPTY, as in getField.
            if (x == this.x_tiles()) return this.EMPTY;
            if (y == this.y_tiles()) return this.EMPTY;
            if (x == -1) return this.EMPTY;
            if (y == -1) return this.EMPTY;
            if (x < -1 || x > this.x_tiles() || y < -1 || y > this.y_tiles())
                return this.EMPTY;
            return field[y * x_tiles() + x].m;
        }  // getMark

        public int getShuffle() {
            return _shuffle;
        }  // getShuffle

        /// <summary>
        /// Exchanges the kinds of two cells and leaves their marks and ordinals in place. Returns
        /// 1, or 0 with no change if any coordinate is off the board.
        /// </summary>
        public int swap(int x1, int y1, int x2, int y2) {
            if (x1 >= 0 && y1 >= 0 && x2 >= 0 && y2 >= 0 && x1 < this.x_tiles() && x2 < this.x_tiles() &&
                      y1 < this.y_tiles() && y2 < this.y_tiles()) {
                var f1 = this.getField(x1, y1);
                var f2 = this.getField(x2, y2);
                this.setField(x1, y1, f2);
                this.setField(x2, y2, f1);
                return 1;
            } else
                return 0;
        }  // Swap

        /// <summary>
        /// Makes up to 10 passes that split up equal neighbours. A right neighbour of the same kind
        /// is swapped with the cell below it, or on the last row with row 0 of its column; a lower
        /// neighbour of the same kind is swapped with the cell to its right, or in the last column
        /// with column 0 of its row. A swap can make a new pair, which a later pass may split.
        /// Passes stop early once one finds no pair, and the result is always 0.
        /// </summary>
        public int noDouble() {

            var y = 0;
            int x;
            var notdouble = false;

            for (int countr = 0; !notdouble && countr < 10; countr++) {
                notdouble = true;
                for (y = 0; y < this.y_tiles(); y++) {
                    for (x = 0; x < (this.x_tiles() - 1); x++) {
                        var f = this.getField(x, y);

                        if (y < this.y_tiles() - 1)
                            if (f == this.getField(x + 1, y)) {
                                // Example: kind 7 at both (4, 3) and (5, 3) makes (5, 3) trade
                                // kinds with (5, 4).
                                this.swap(x + 1, y, x + 1, y + 1);
                                notdouble = false;
                            }

                        if (y == (this.y_tiles() - 1))
                            if (f == this.getField(x + 1, y)) {
                                this.swap(x + 1, y, x + 1, 0);
                                notdouble = false;
                            }

                    }
                }

                for (y = 0; y < (this.y_tiles() - 1); y++) {
                    for (x = 0; x < this.x_tiles(); x++) {
                        var f = this.getField(x, y);

                        if (x < this.x_tiles() - 1)
                            if (f == this.getField(x, y + 1)) {
                                this.swap(x, y + 1, x + 1, y + 1);
                                notdouble = false;
                            }

                        if (x == (this.x_tiles() - 1))
                            if (f == this.getField(x, y + 1)) {
                                this.swap(x, y + 1, 0, y + 1);
                                notdouble = false;
                            }

                    }
                    // Yields the rest of the time slice between rows.
                    Thread.Sleep(0);
                }
            }
            return 0;
        }  // noDouble

        /// <summary>
        /// Resets the seconds count and the demo-used flag, both in the object and in the settings.
        /// </summary>
        public void clearTimeForGame() {
            timeForGame = 0;
            DemoUsed = false;
            Properties.Settings.Default.DemoUsed = false;
        }  // clearTimeForGame

        /// <summary>
        /// Called by gameClock once a second. PauseTimer stops the count, but the timer keeps
        /// firing.
        /// </summary>
        public void updateGameDuration(Object obj) {
            if (PauseTimer)
                return;
            // timeForGame is static, so counting through myBoard reaches the same value this
            // instance reads.
            MyShisenWindow.myBoard.updateTimeForGame();
            this.updateScore();
        }  // updateGameDuration

        private void updateTimeForGame() {
            timeForGame++;
        }  // updateTimeForGame

        /// <summary>
        /// Formats message 102 with hours, minutes, seconds, tiles left and total cells; 3725
        /// seconds gives 1, 2 and 5. Any exception is caught, and that tick then shows nothing new.
        /// </summary>
        public void updateScore() {
            try {
                String txt = Message.get_String(102);
                Object[] txt_parm = new Object[5];
                txt_parm[0] = MyShisenWindow.myBoard.getTimeForGame() / 3600;
                txt_parm[1] = (MyShisenWindow.myBoard.getTimeForGame()) / 60 % 60;
                txt_parm[2] = (MyShisenWindow.myBoard.getTimeForGame()) % 60;
                txt_parm[3] = MyShisenWindow.myBoard.tilesLeft();
                txt_parm[4] = MyShisenWindow.myBoard.x_tiles() * MyShisenWindow.myBoard.y_tiles();
                this.updateStatusTimer(String.Format(txt, txt_parm));
            } catch {
                ;
            }
        }  // updateScore

        /// <summary>
        /// gameClock calls this on a thread-pool thread. When the active form reports
        /// InvokeRequired, the text is handed to that form's thread with Invoke and the method runs
        /// again there to set label1.
        /// </summary>
        public void updateStatusTimer(string Text) {
            if (System.Windows.Forms.Form.ActiveForm.InvokeRequired) {
                MyShisenWindow.SetTextCallback SetText = new MyShisenWindow.SetTextCallback(this.updateStatusTimer);
                System.Windows.Forms.Form.ActiveForm.Invoke(SetText, new object[] { Text });
            } else {
                MyShisenWindow.label1.Text = Text;
            }
        }

        public bool canUndo() {
            return _undo.count() > 0;
        }  // canUndo

        /// <summary>
        /// Plays the board greedily: getHint_S finds the first linkable pair in scan order, the
        /// pair is removed, and gravity, fall and attraction run as in play, until no pair is left.
        /// It returns true only when no tile remains, so false means this order of removals got
        /// stuck. None of the calls draws or changes ordinals. With norestore false the kinds and
        /// both lists are saved and put back afterwards; with norestore true the board stays played
        /// out.
        /// </summary>
        public bool solvable(bool norestore) {

            int[] savedField = null;
            Move mov;
            Link plnk = new Link();
            BList saveUndo = new BList();
            BList saveRedo = new BList();

            if (!norestore) {
                while (_undo.count() != 0) {
                    mov = _undo.take(0);
                    saveUndo.append(mov);
                }

                while (_redo.count() != 0) {
                    mov = _redo.take(0);
                    saveRedo.append(mov);
                }

                savedField = new int[this.x_tiles() * this.y_tiles()];
                for (int counter = 0; counter < (this.x_tiles() * this.y_tiles()); counter++) {
                    savedField[counter] = Board.field[counter].t;
                }
            }
            this.clearLinkPath(plnk);
            while (this.getHint_S(plnk)) {

                if (norestore) {
                    if (this.gravity_flag || this.fall_flag || this.attract_flag) {
                        // Kind and cells of the removed pair, with -1 ordinals since nothing is
                        // drawn; newGame unwinds these records.
                        mov = new Move(plnk.x1, plnk.y1, plnk.x2, plnk.y2, plnk.tile, -1, -1);
                        _undo.append(mov);
                    }
                }
                this.setField(plnk.x1, plnk.y1, EMPTY);
                this.setField(plnk.x2, plnk.y2, EMPTY);

                if (this.gravity_flag || this.fall_flag) {
                    this.gravity(plnk.x1, plnk.x2, false);
                }
                // fallTile and attraction append their own records to _undo whatever norestore is;
                // with norestore false they vanish when _undo is refilled from saveUndo below.
                if (this.fall_flag)
                    fallTile(true, false);
                if (this.attractFlag()) {
                    attraction(true);
                }
            }
            var left = this.tilesLeft();
            // The kinds are restored first, then both lists are emptied and refilled in their
            // saved order.
            if (!norestore) {
                for (int counter = 0; counter < this.x_tiles() * this.y_tiles(); counter++) {
                    Board.field[counter].t = savedField[counter];
                }

                while (_undo.count() != 0) {
                    _undo.removeFirst();
                }
                while (saveUndo.count() != 0) {
                    mov = saveUndo.take(0);
                    _undo.append(mov);
                }
                while (_redo.count() != 0) {
                    _redo.removeFirst();
                }
                while (saveRedo.count() != 0) {
                    mov = saveRedo.take(0);
                    _redo.append(mov);
                }

            }

            return (left == 0);
        }  // Solvable()

        public bool gravityFlag() {
            return this.gravity_flag;
        }  // gravityFlag

        public bool fallFlag() {
            return this.fall_flag;
        }  // fallFlag

        public bool attractFlag() {
            return this.attract_flag;
        }  // attractFlag

        /// <summary>
        /// Reverses one attraction record. For VATTRACT, y1 is the row that was closed: in the top
        /// half, rows 1 to y1 move up one and row y1 empties; otherwise rows y1 to the second-last
        /// move down one and row y1 empties. HATTRACT does the same with columns and x1. With
        /// NoDisplay true only the kinds move.
        /// </summary>
        public void unAttract(Move m, bool NoDisplay) {
            int x, y;

            if (m.tile == VATTRACT) {
                y = m.y1;
                // The same half test that attraction uses, so the shift goes back the way it came;
                // with 8 rows, a record for row 3 moves rows 1 to 3 up.
                if (y < this.y_tiles() / 2) {
                    for (y = 0; y < m.y1; y++) {
                        for (x = 0; x < this.x_tiles(); x++) {
                            if (!NoDisplay && this.getField(x, y + 1) != this.EMPTY) {
                                MyShisenWindow.myTile.moveTile(x, y, this.getOrdinal(x, y + 1), x_tiles());
                                this.setFieldOrdinal(x, y, this.getOrdinal(x, y + 1));
                            }
                            this.setField(x, y, this.getField(x, y + 1));
                            if (y == m.y1 - 1)
                                this.setField(x, y + 1, this.EMPTY);
                        }
                    }
                    if (!NoDisplay)
                        this.updateBox(0, 0, x_tiles() - 1, m.y1);
                } else {
                    for (y = this.y_tiles() - 1; y > m.y1; y--) {
                        for (x = 0; x < this.x_tiles(); x++) {
                            if (!NoDisplay && this.getField(x, y - 1) != this.EMPTY) {
                                MyShisenWindow.myTile.moveTile(x, y, this.getOrdinal(x, y - 1), x_tiles());
                                this.setFieldOrdinal(x, y, this.getOrdinal(x, y - 1));
                            }
                            this.setField(x, y, this.getField(x, y - 1));
                            if (y == m.y1 + 1)
                                this.setField(x, y - 1, this.EMPTY);
                        }
                    }
                    if (!NoDisplay)
                        this.updateBox(0, m.y1, x_tiles() - 1, y_tiles() - 1);
                }
            } else {
                x = m.x1;
                if (x < this.x_tiles() / 2) {
                    for (x = 0; x < m.x1; x++) {
                        for (y = 0; y < this.y_tiles(); y++) {
                            if (!NoDisplay && this.getField(x + 1, y) != this.EMPTY) {
                                MyShisenWindow.myTile.moveTile(x, y, this.getOrdinal(x + 1, y), x_tiles());
                                this.setFieldOrdinal(x, y, this.getOrdinal(x + 1, y));
                            }
                            this.setField(x, y, this.getField(x + 1, y));
                            if (x == m.x1 - 1)
                                this.setField(x + 1, y, this.EMPTY);
                        }
                    }
                    if (!NoDisplay)
                        this.updateBox(0, 0, m.x1, y_tiles() - 1);
                } else {
                    for (x = this.x_tiles() - 1; x > m.x1; x--) {
                        for (y = 0; y < this.y_tiles(); y++) {
                            if (!NoDisplay && this.getField(x - 1, y) != this.EMPTY) {
                                MyShisenWindow.myTile.moveTile(x, y, this.getOrdinal(x - 1, y), x_tiles());
                                this.setFieldOrdinal(x, y, this.getOrdinal(x - 1, y));
                            }
                            this.setField(x, y, this.getField(x - 1, y));
                            if (x == m.x1 + 1)
                                this.setField(x - 1, y, this.EMPTY);
                        }
                    }
                    if (!NoDisplay)
                        this.updateBox(m.x1, 0, x_tiles() - 1, y_tiles() - 1);
                }
            }
        }   // unAttract

        /// <summary>
        /// Reverses gravity for a pair record before the caller writes the pair's kind back. The
        /// two cells are first ordered so (x1, y1) is the upper one, with the ordinals swapped
        /// along. Then, for the lower cell first and the upper one second, if the cell is occupied,
        /// rows 1 to y of its column move up one row. With Update the cubes follow, the affected
        /// bottom rows are redrawn and both removed cubes are restored. Nothing happens unless
        /// gravity or fall is set.
        /// </summary>
        public void unGravity(Move m, bool Update) {
            if (this.gravity_flag || this.fall_flag) {
                int y;
                bool fromRow;
                var NotEmpty = 0;
                if (m.x1 == m.x2) {
                    fromRow = true;
                } else {
                    fromRow = false;
                }
                if (m.y1 > m.y2) {
                    var tmp = m.x1;
                    m.x1 = m.x2;
                    m.x2 = tmp;
                    tmp = m.y1;
                    m.y1 = m.y2;
                    m.y2 = tmp;
                    tmp = m.ord1;
                    m.ord1 = m.ord2;
                    m.ord2 = tmp;
                }
                if (Update) {
                    // NotEmpty becomes the count of rows from column x2's top tile down to the
                    // bottom, plus 2 when both tiles share a column (fromRow) and 1 otherwise;
                    // updateCol repaints that many bottom rows. With 8 rows and the top tile at
                    // row 5 the count is 3, plus 1 or 2. Setting y to y_tiles() ends the loop at
                    // the first occupied row.
                    for (y = 0; y < this.y_tiles(); y++) {
                        if (this.getField(m.x2, y) != this.EMPTY) {
                            NotEmpty = this.y_tiles() - y;
                            y = this.y_tiles();
                        }
                    }
                    if (fromRow)
                        NotEmpty += 2;
                    else
                        NotEmpty++;
                }

                if (this.getField(m.x2, m.y2) != this.EMPTY) {
                    for (y = 0; y < m.y2; y++) {
                        if (MyShisenWindow.myTile != null) {
                            if (Update && this.getField(m.x2, y + 1) != this.EMPTY) {
                                MyShisenWindow.myTile.moveTile(m.x2, y, this.getOrdinal(m.x2, y + 1), x_tiles());
                                this.setFieldOrdinal(m.x2, y, this.getOrdinal(m.x2, y + 1));
                            }
                        }
                        this.setField(m.x2, y, this.getField(m.x2, y + 1));
                    }
                }
                if (Update && !fromRow) {
                    this.updateCol(m.x2, NotEmpty);
                    for (y = 0; y < this.y_tiles(); y++) {
                        if (this.getField(m.x1, y) != this.EMPTY) {
                            NotEmpty = this.y_tiles() - y;
                            y = this.y_tiles();
                        }
                    }
                    NotEmpty++;
                }
                if (this.getField(m.x1, m.y1) != this.EMPTY) {
                    for (y = 0; y < m.y1; y++) {
                        if (MyShisenWindow.myTile != null) {
                            if (Update && this.getField(m.x1, y + 1) != this.EMPTY) {
                                MyShisenWindow.myTile.moveTile(m.x1, y, this.getOrdinal(m.x1, y + 1), x_tiles());
                                this.setFieldOrdinal(m.x1, y, this.getOrdinal(m.x1, y + 1));
                            }
                        }
                        this.setField(m.x1, y, this.getField(m.x1, y + 1));
                    }
                }
                if (Update) {
                    this.updateCol(m.x1, NotEmpty);
                    MyShisenWindow.myTile.restoreTile((m.y1 * x_tiles() + m.x1), m.ord1);
                    this.setFieldOrdinal(m.x1, m.y1, m.ord1);
                    MyShisenWindow.myTile.myCubes[m.ord1].placement = (m.y1 * x_tiles() + m.x1);

                    MyShisenWindow.myTile.restoreTile((m.y2 * x_tiles() + m.x2), m.ord2);
                    this.setFieldOrdinal(m.x2, m.y2, m.ord2);
                    MyShisenWindow.myTile.myCubes[m.ord2].placement = (m.y2 * x_tiles() + m.x2);
                }
            }
        }

        /// <summary>
        /// Same upper-bound rule as setField.
        /// </summary>
        public void setMark(int x, int y, int value) {

            if (x < this.x_tiles() && y < this.y_tiles()) {
                field[y * x_tiles() + x].m = value;
            }
        }  // setMark

        /// <summary>
        /// Draws the selection marker at (mark_x, mark_y) and removes the square marker at any
        /// other cell; the mark value m is not read here.
        /// </summary>
        public void updateField(int x, int y) {
            if (x == mark_x && y == mark_y) {
                MyShisenWindow.myTile.setSquareMarker(255, 255, 0, 0,
                                                      y * x_tiles() + x);
                return;
            }
            MyShisenWindow.myTile.firstMarker = MyShisenWindow.myTile.resetSquareMarker(
                                                 MyShisenWindow.myTile.firstMarker,
                                                 (y * x_tiles() + x));
        }  // upDateField

        // (MoveDelegate(moveStr mov);)
        public void moveTile2(moveStr mov) {
            // Dispatcher target for a queued move: moves the cube and records its ordinal at the
            // destination on the UI thread.
            MyShisenWindow.myTile.moveTile(mov.toX, mov.toY, mov.tileOrdinal, mov.nx);
            this.setFieldOrdinal(mov.toX, mov.toY, mov.tileOrdinal);
        }

        // (MoveDelegate(moveStr mov);)
        public void moveTileGreen2(moveStr mov) {
            // The same for moves drawn with moveTileGreen.
            MyShisenWindow.myTile.moveTileGreen(mov.toX, mov.toY, mov.tileOrdinal, mov.nx);
            this.setFieldOrdinal(mov.toX, mov.toY, mov.tileOrdinal);
        }

        /// <summary>
        /// Compacts column col toward the bottom row, then col2 as well when it differs. y2 is the
        /// cell being filled and y1 the cell read, both starting at the bottom row. d starts at 3
        /// when both tiles left the same column and at 2 otherwise; each empty source cell uses
        /// one, and the scan stops at zero. rv counts the rows walked, which updateCol then
        /// repaints. Only kinds move unless update is set. Nothing happens unless gravity or fall
        /// is set.
        /// </summary>
        public void gravity(int col, int col2, bool update) {
            int d;
            var Moved = false;

            if (this.gravity_flag || this.fall_flag) {
                var rv = 0;
                if (col == col2) {
                    d = 3;
                } else {
                    d = 2;
                }
                var y1 = y_tiles() - 1;
                var y2 = y_tiles() - 1;
                // Example with 8 rows, tiles in rows 3 to 7, and row 5 just emptied: rows 7 and 6
                // are passed, y1 = 5 is empty (d = 1), rows 4 and 3 drop into 5 and 4, then y1 = 2
                // is empty (d = 0) and the loop stops with rv = 5, so rows 7 down to 3 are
                // repainted.
                while (y1 >= 0) {
                    rv++;
                    if (this.getField(col, y2) != this.EMPTY) {
                        y1--;
                        --y2;
                        continue;
                    }
                    if (getField(col, y1) != EMPTY) {
                        this.setField(col, y2, this.getField(col, y1));
                        if (MyShisenWindow.myTile != null) {
                            if (update) {
                                try {
                                    // VerifyAccess throws when this runs off the cube's dispatcher
                                    // thread, as it does from the demo timer; the catch queues the
                                    // same move with BeginInvoke at Send priority. The arguments,
                                    // the source ordinal included, are read now, before later
                                    // steps change the cells.
                                    MyShisenWindow.myTile.myCubes[y1 * x_tiles() + col].side2.Material.VerifyAccess();
                                    MyShisenWindow.myTile.moveTile(col, y2, this.getOrdinal(col, y1), x_tiles());
                                    this.setFieldOrdinal(col, y2, this.getOrdinal(col, y1));
                                } catch {
                                    MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                                (MoveDelegate)moveTile2, new moveStr(col, y2, this.getOrdinal(col, y1), x_tiles()));
                                }
                            };
                        }
                        this.setField(col, y1, EMPTY);
                        Moved = true;
                        y2--;
                        y1--;
                    } else {
                        y1--;
                        d--;
                    }
                    if (d == 0) {
                        rv--;
                        break;
                    }

                } // while (y1 >= 0)
                if (update) {
                    if (Moved)
                        this.updateCol(col, rv);
                }
                // The second column starts with its own budget of 2 and its own repaint count.
                d = 2;
                rv = 0;
                Moved = false;
                if (col != col2) {
                    y1 = y_tiles() - 1;
                    y2 = y_tiles() - 1;
                    while (y1 >= 0) {
                        rv++;
                        if (this.getField(col2, y2) != this.EMPTY) {
                            y1--;
                            --y2;
                            continue;
                        }
                        if (getField(col2, y1) != EMPTY) {
                            this.setField(col2, y2, this.getField(col2, y1));
                            if (MyShisenWindow.myTile != null) {
                                if (update) {
                                    try {
                                        MyShisenWindow.myTile.myCubes[y1 * x_tiles() + col2].side2.Material.VerifyAccess();
                                        MyShisenWindow.myTile.moveTile(col2, y2, this.getOrdinal(col2, y1), x_tiles());
                                        this.setFieldOrdinal(col2, y2, this.getOrdinal(col2, y1));
                                    } catch {
                                        MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                                     (MoveDelegate)moveTile2, new moveStr(col2, y2, this.getOrdinal(col2, y1), x_tiles()));
                                    }
                                }
                            }
                            this.setField(col2, y1, EMPTY);
                            Moved = true;
                            y2--;
                            y1--;
                        } else {
                            y1--;
                            d--;
                        }
                        if (d == 0) {
                            rv--;
                            break;
                        }
                    }
                    if (update) {
                        if (Moved)
                            this.updateCol(col2, rv);
                    }
                }
            }
        }  // gravity

        /// <summary>
        /// Closes gaps. Each pass looks for an empty column with tiles on both sides and, only if
        /// there is none, for such an empty row. The lines between the gap and the nearer edge move
        /// one step toward the gap, the outermost line on that side empties, and a HATTRACT or
        /// VATTRACT record holding the gap index in x1 or y1 is appended to _undo. Passes repeat
        /// until one finds no gap. With NoDisplay true only the kinds move.
        /// </summary>
        public void attraction(bool NoDisplay) {
            int x;
            bool found;
            int Top;
            bool empty = true;
            bool attractedOnce;

            do {
                attractedOnce = false;

                Top = -1;
                x = 0;
                found = false;
                // Once a column holding a tile has been seen (found), Top is set to x on every
                // empty cell and back to -1 on a tile, so a column ends with Top == x only if it
                // is fully empty, and the check at the next column then ends the scan. Example:
                // tiles in columns 0 to 2 and 4, column 3 empty, gives Top = 3.
                for (; x < this.x_tiles(); x++) {
                    if (found && Top != -1) {
                        break;
                    }
                    for (int y = 0; y < this.y_tiles(); y++) {
                        if (this.getField(x, y) != this.EMPTY) {
                            found = true;
                            Top = -1;
                            break;
                        }
                        if (found) {
                            Top = x;
                        }

                    }
                }
                // The gap counts only if a later column holds a tile; otherwise empty stays true
                // and Top is reset to -1.
                if (Top != -1) {
                    empty = true;
                    x = Top + 1;
                    for (; x < this.x_tiles(); x++) {
                        for (int y = 0; y < this.y_tiles(); y++) {
                            if (this.getField(x, y) != this.EMPTY) {
                                empty = false;
                                break;
                            }
                        }
                        if (!empty) break;
                    }
                }
                if (empty) {
                    Top = -1;
                }
                if (Top == -1) {  // no vertical attraction needed
                    int y;
                    found = false;
                    // The same scan over rows, looking for an empty row with tiles above and below
                    // it.
                    for (y = 0; y < this.y_tiles(); y++) {
                        if (found && Top != -1) {
                            break;
                        }
                        for (x = 0; x < this.x_tiles(); x++) {
                            if (this.getField(x, y) != this.EMPTY) {
                                found = true;
                                Top = -1;
                                break;
                            }
                            if (found) {
                                Top = y;
                            }
                        }
                    }
                    if (Top != -1) {
                        empty = true;
                        y = Top + 1;
                        for (; y < this.y_tiles(); y++) {
                            for (x = 0; x < this.x_tiles(); x++) {
                                if (this.getField(x, y) != this.EMPTY) {
                                    empty = false;
                                    break;
                                }
                            }
                            if (!empty) break;
                        }
                    }
                    if (empty) {
                        Top = -1;
                    }
                    if (Top != -1) {
                        // finish skips the next two demo ticks so the shift can be shown.
                        if (DemoRunning)
                            pauseDemo = 2;
                        // Gap in the top half: rows 0 to Top - 1 move down one and row 0 empties.
                        // With 8 rows and Top = 2, rows 1 and 0 move into 2 and 1.
                        if (Top < this.y_tiles() / 2) {
                            for (y = Top - 1; y >= 0; y--) {
                                for (x = 0; x < this.x_tiles(); x++) {
                                    this.setField(x, (y + 1), this.getField(x, y));
                                    if (!NoDisplay && this.getField(x, y) != this.EMPTY) {
                                        try {
                                            MyShisenWindow.myTile.myCubes[(y + 1) * x_tiles() + x].side2.Material.VerifyAccess();
                                            MyShisenWindow.myTile.moveTile(x, (y + 1), this.getOrdinal(x, y), x_tiles());
                                            this.setFieldOrdinal(x, (y + 1), this.getOrdinal(x, y));
                                        } catch {
                                            MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                                        (MoveDelegate)moveTile2, new moveStr(x, (y + 1), this.getOrdinal(x, y), x_tiles()));
                                        }
                                    }
                                    if (y == 0)
                                        this.setField(x, y, this.EMPTY);

                                }
                                if (y == 0)
                                    break;
                            }
                            if (!NoDisplay) {
                                this.updateBox(0, 0, x_tiles() - 1, Top);
                            }
                            attractedOnce = true;
                        } else {
                            // Otherwise the rows below the gap move up one and the last row
                            // empties.
                            for (y = Top + 1; y < this.y_tiles(); y++) {
                                for (x = 0; x < this.x_tiles(); x++) {
                                    this.setField(x, (y - 1), this.getField(x, y));
                                    if (!NoDisplay && this.getField(x, y) != this.EMPTY) {
                                        try {
                                            MyShisenWindow.myTile.myCubes[(y - 1) * x_tiles() + x].side2.Material.VerifyAccess();
                                            MyShisenWindow.myTile.moveTile(x, (y - 1), this.getOrdinal(x, y), x_tiles());
                                            this.setFieldOrdinal(x, (y - 1), this.getOrdinal(x, y));
                                        } catch {
                                            MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                                     (MoveDelegate)moveTile2, new moveStr(x, (y - 1), this.getOrdinal(x, y), x_tiles()));
                                        }
                                    }
                                    if (y == this.y_tiles() - 1)
                                        this.setField(x, y, this.EMPTY);
                                }
                            }
                            if (!NoDisplay) {
                                this.updateBox(0, Top, x_tiles() - 1, y_tiles() - 1);
                            }
                            attractedOnce = true;
                        }
                        // unAttract reads only y1, the gap row; the ordinals recorded are those
                        // now at (0, Top) and (0, 0).
                        Move m = new Move(0, Top, 0, 0, VATTRACT, this.getOrdinal(0, Top), this.getOrdinal(0, 0));
                        _undo.append(m);
                    }
                } else {  // do vertical attraction
                    if (Top != -1) {
                        if (DemoRunning)
                            pauseDemo = 2;
                        // Gap column left of the middle: columns 0 to Top - 1 move right and
                        // column 0 empties. With 18 columns and Top = 5, columns 0 to 4 move into
                        // 1 to 5.
                        if (Top < x_tiles() / 2) {
                            for (x = Top - 1; x >= 0; x--) {
                                for (int y = 0; y < y_tiles(); y++) {
                                    this.setField(x + 1, y, this.getField(x, y));
                                    if (!NoDisplay && this.getField(x, y) != this.EMPTY) {
                                        try {
                                            MyShisenWindow.myTile.myCubes[y * x_tiles() + x + 1].side2.Material.VerifyAccess();
                                            MyShisenWindow.myTile.moveTile(x + 1, y, this.getOrdinal(x, y), x_tiles());
                                            this.setFieldOrdinal(x + 1, y, this.getOrdinal(x, y));
                                        } catch {
                                            MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                                         (MoveDelegate)moveTile2, new moveStr(x + 1, y, this.getOrdinal(x, y), x_tiles()));
                                        }
                                    }
                                    if (x == 0)
                                        this.setField(x, y, this.EMPTY);
                                }
                                if (x == 0)
                                    break;
                            }
                            if (!NoDisplay)
                                this.updateBox(0, 0, Top, y_tiles() - 1);
                            attractedOnce = true;
                        } else {
                            // Otherwise the columns right of the gap move left one and the last
                            // column empties.
                            for (x = Top + 1; x < this.x_tiles(); x++) {
                                for (int y = 0; y < this.y_tiles(); y++) {
                                    this.setField(x - 1, y, this.getField(x, y));
                                    if (!NoDisplay && this.getField(x, y) != this.EMPTY) {
                                        try {
                                            MyShisenWindow.myTile.myCubes[y * x_tiles() + x - 1].side2.Material.VerifyAccess();
                                            MyShisenWindow.myTile.moveTile(x - 1, y, this.getOrdinal(x, y), x_tiles());
                                            this.setFieldOrdinal(x - 1, y, this.getOrdinal(x, y));
                                        } catch {
                                            MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                                         (MoveDelegate)moveTile2, new moveStr(x - 1, y, this.getOrdinal(x, y), x_tiles()));
                                        }

                                    }
                                    if (x == x_tiles() - 1)
                                        this.setField(x, y, this.EMPTY);
                                }
                            }
                            if (!NoDisplay) {
                                this.updateBox(Top, 0, x_tiles() - 1, y_tiles() - 1);
                            }
                            attractedOnce = true;
                        }
                        // unAttract reads x1 as the gap column.
                        Move m = new Move(Top, 0, 0, 0, HATTRACT, this.getOrdinal(Top, 0), this.getOrdinal(0, 0));
                        _undo.append(m);
                    }
                }
            } while (attractedOnce);  // Keep attracting as long as a column or row was attracted.
        }  // Attraction

        public int getTimeForGame() {
            return timeForGame;
        }  // getTimeForGame

        /// <summary>
        /// Counts non-empty cells; 0 means the board is cleared.
        /// </summary>
        public int tilesLeft() {
            var rv = 0;

            for (int x = 0; x < this.x_tiles(); x++) {
                for (int y = 0; y < this.y_tiles(); y++) {
                    if (this.getField(x, y) != this.EMPTY)
                        rv++;
                }
            }
            return rv;
        }  // tilesLeft

      #endregion

      #region getHint

        /// <summary>
        /// -2 in all four points marks the path as unused; undrawLink tests linkPath[0].x for it.
        /// </summary>
        private void clearLinkPath(Link plnk) {
            for (int l = 0; l < 4; l++) {
                plnk.linkPath[l].x = -2;
                plnk.linkPath[l].y = -2;
            }
        }  // clearLinkPath

        /// <summary>
        /// Finds the first pair of equal tiles that findPath can link. First tiles are scanned row
        /// by row, and partners only later in the same order, so each pair is tried once. On
        /// success plnk holds the pair and its path. Returns false when no equal pair can be
        /// linked, which includes an empty board.
        /// </summary>
        private bool getHint_S(Link plnk) {
            plnk.x1 = -1;
            plnk.x2 = -1;
            plnk.y1 = -1;
            plnk.y2 = -1;
            for (int y1 = 0; y1 < this.y_tiles(); y1++) {
                for (int x1 = 0; x1 < this.x_tiles(); x1++) {
                    if (this.getField(x1, y1) != this.EMPTY) {
                        var tile1 = this.getField(x1, y1);
                        for (int y2 = y1; y2 < this.y_tiles(); y2++) {
                            int x2;

                            if (y2 == y1)  // compare with another tile in same row
                                x2 = x1 + 1; // start with the next tile
                            else
                                x2 = 0; // start in the first column in other rows

                            for (; x2 < this.x_tiles(); x2++) {
                                if (y2 == y1 && x2 > x1 || y2 != y1) {
                                    if (this.getField(x2, y2) == tile1) {
                                        plnk.x1 = x1;
                                        plnk.y1 = y1;
                                        plnk.x2 = x2;
                                        plnk.y2 = y2;
                                        plnk.tile = tile1;
                                        if (this.findPath(plnk)) {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                        this.clearLinkPath(plnk);
                    }
                }
            }
            return false; // tried all pairs and found no hint
        }  // getHint_S

        // Fall tiles to bottom of window one at a time.
        private void fallTile(bool NoDisplay, bool Demo) {
            // Moves at most one tile per call. height[x] is the row of column x's top tile, or
            // y_tiles() when the column is empty, so a larger value means a shorter column. The
            // neighbouring pair with the largest difference is chosen, the leftmost on ties, and
            // if the difference exceeds 1, the top tile of the taller column moves onto the
            // shorter one and a FROMTO record is appended to _undo.
            int[] height = new int[this.x_tiles()];
            int dist;
            int TileX;
            int TileY;
            int ToX;
            int ToY;

            var max = 0;
            int x;
            for (x = 0; x < this.x_tiles(); x++) {
                height[x] = 0;
            }
            for (x = 0; x < this.x_tiles(); x++) {
                height[x] = this.y_tiles();
                for (int y = 0; y < this.y_tiles(); y++) {
                    if (this.getField(x, y) != this.EMPTY) {
                        height[x] = y;
                        break;
                    }
                }
            }

            dist = 0;
            for (x = 0; x < this.x_tiles() - 1; x++) {
                if (Math.Abs(height[x] - height[x + 1]) > Math.Abs(dist)) {
                    dist = height[x] - height[x + 1];
                    max = x;
                }
            }
            // Example with 8 rows: height 6 at column 3 and 2 at column 4 give dist = 4, so the
            // tile at (4, 2) moves to (3, 5), the cell just above column 3's top.
            if (Math.Abs(dist) > 1) {
                if (dist > 0) {
                    TileX = max + 1;
                    ToX = max;
                    TileY = height[TileX];
                    ToY = height[max] - 1;
                } else {
                    TileX = max;
                    TileY = height[TileX];
                    ToX = max + 1;
                    ToY = height[ToX] - 1;
                }
                if (!NoDisplay) {
                    this.setMark(TileX, TileY, GREEN);
                    this.updateField(TileX, TileY);
                    this.setMark(TileX, TileY, 0);
                }
                this.setField(ToX, ToY, this.getField(TileX, TileY));

                if (!NoDisplay && this.getField(TileX, TileY) != this.EMPTY) {
                    try {
                        MyShisenWindow.myTile.myCubes[TileY * x_tiles() + TileX].side2.Material.VerifyAccess();
                        MyShisenWindow.myTile.moveTileGreen(ToX, ToY, this.getOrdinal(TileX, TileY), x_tiles());
                        this.setFieldOrdinal(ToX, ToY, this.getOrdinal(TileX, TileY));
                    } catch {
                        MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                          (MoveDelegate)moveTileGreen2, new moveStr(ToX, ToY, this.getOrdinal(TileX, TileY), x_tiles()));
                    }
                }
                this.setField(TileX, TileY, this.EMPTY);
                if (!NoDisplay) {
                    this.updateField(TileX, TileY);
                    this.updateField(ToX, ToY);
                }
                // Source first, destination second; undo and redo both replay it by swapping the
                // two kinds.
                Move mov = new Move(TileX, TileY, ToX, ToY, FROMTO,
                                          this.getOrdinal(TileX, TileY),
                                          this.getOrdinal(ToX, ToY));
                _undo.append(mov);
            }
        }  // fallTile

        private void updateBox(int x1, int y1, int x2, int y2) {
        }

        // paint from the bottom up
        private void updateCol(int x, int Height) {
            // Repaints the bottom Height cells of column x; with 8 rows and Height 3 that is rows
            // 7, 6 and 5.
            for (int y = 0; y < Height; y++)
                this.updateField(x, this.y_tiles() - y - 1);
        }

        /// <summary>
        /// Tries a straight or one-bend path first. Otherwise it walks from the first tile in each
        /// direction in turn (dy -1, dx +1, dy +1, dx -1) over empty cells, the ring just outside
        /// the board included, and tries a simple path from each step, which allows up to two
        /// bends. On success the first tile is placed in front of the path found, x1 and y1 are
        /// restored, and linkPath holds up to four points.
        /// </summary>
        private bool findPath(Link plnk) {
            this.clearLinkPath(plnk);
            if (this.findSimplePath(plnk)) return true;

            int[] dy = new int[4] { -1, 0, 1, 0 };
            int[] dx = new int[4] { 0, 1, 0, -1 };
            int direction;
            int TilePosX;
            int TilePosY;
            int i2;
            TilePosX = plnk.x1;
            TilePosY = plnk.y1;
            for (direction = 0; direction < 4; direction++) {
                plnk.x1 = TilePosX + dx[direction];
                plnk.y1 = TilePosY + dy[direction];
                while (this.getField(plnk.x1, plnk.y1) == this.EMPTY &&
                    plnk.x1 >= -1 && plnk.x1 <= x_tiles() &&
                    plnk.y1 >= -1 && plnk.y1 <= y_tiles()) {

                    if (this.findSimplePath(plnk)) {
                        // Slot 3 takes slot 2, slot 2 takes slot 1 and slot 1 takes slot 0,
                        // freeing slot 0 for the start.
                        for (i2 = 3; i2 > 0; i2--) {
                            plnk.linkPath[i2] = plnk.linkPath[i2 - 1];
                        }
                        plnk.linkPath[0].x = TilePosX;
                        plnk.linkPath[0].y = TilePosY;
                        plnk.x1 = TilePosX;
                        plnk.y1 = TilePosY;
                        return true;
                    }
                    plnk.x1 = plnk.x1 + dx[direction];
                    plnk.y1 = plnk.y1 + dy[direction];

                }
            }
            this.clearLinkPath(plnk);
            return false;
        }  // findPath

        public int getDelay() {
            return _delay;
        }  // getDelay

        /// <summary>
        /// Accepts a straight line if canMakePath allows it. Otherwise, for tiles in different rows
        /// and columns, it tries a one-bend path through the corner (x2, y1) and then through (x1,
        /// y2); the corner must be empty and both legs clear. linkPath gets 2 or 3 points.
        /// </summary>
        private bool findSimplePath(Link lnk) {

            bool BoardLink = false;
            if (this.canMakePath(lnk.x1, lnk.y1, lnk.x2, lnk.y2)) {
                lnk.linkPath[0].x = lnk.x1;
                lnk.linkPath[0].y = lnk.y1;
                lnk.linkPath[1].x = lnk.x2;
                lnk.linkPath[1].y = lnk.y2;
                BoardLink = true;
            } else if (lnk.x1 != lnk.x2 && lnk.y1 != lnk.y2) {
                if (this.getField(lnk.x2, lnk.y1) == this.EMPTY &&
                    this.canMakePath(lnk.x1, lnk.y1, lnk.x2, lnk.y1) &&
                    this.canMakePath(lnk.x2, lnk.y1, lnk.x2, lnk.y2)) {
                    lnk.linkPath[0].x = lnk.x1;
                    lnk.linkPath[0].y = lnk.y1;
                    lnk.linkPath[1].x = lnk.x2;
                    lnk.linkPath[1].y = lnk.y1;
                    lnk.linkPath[2].x = lnk.x2;
                    lnk.linkPath[2].y = lnk.y2;
                    BoardLink = true;
                } else if (this.getField(lnk.x1, lnk.y2) == this.EMPTY &&
                           this.canMakePath(lnk.x1, lnk.y1, lnk.x1, lnk.y2) &&
                           this.canMakePath(lnk.x1, lnk.y2, lnk.x2, lnk.y2)) {
                    lnk.linkPath[0].x = lnk.x1;
                    lnk.linkPath[0].y = lnk.y1;
                    lnk.linkPath[1].x = lnk.x1;
                    lnk.linkPath[1].y = lnk.y2;
                    lnk.linkPath[2].x = lnk.x2;
                    lnk.linkPath[2].y = lnk.y2;
                    BoardLink = true;
                }
            }
            return BoardLink;
        }  // findSimplePath

        public void setGravityFlag(bool b) {
            gravity_flag = b;
        }  // setGravityFlag

        public void setFallFlag(bool b) {
            fall_flag = b;
        }  // setFallFlag

        public void setAttractFlag(bool b) {
            attract_flag = b;
        }  // setAttractFlag

        public void setShuffle(int newvalue) {
            _shuffle = newvalue;
        }  // setShuffle

        public void setDelay(int newvalue) {
            _delay = newvalue;
        }  // setDelay

        /// <summary>
        /// Checks only the cells strictly between the two ends, never the ends themselves: (2, 3)
        /// to (6, 3) tests x = 3, 4 and 5. Points on neither the same row nor the same column give
        /// false; adjacent or equal points give true.
        /// </summary>
        private bool canMakePath(int x1, int y1, int x2, int y2) {
            int k;
            if (x1 == x2) {
                k = Math.Min(y1, y2) + 1;
                for (; k < Math.Max(y1, y2); k++) {
                    if (getField(x1, k) != EMPTY) {
                        return false;
                    }
                }
                return true;

            } else if (y1 == y2) {
                k = Math.Min(x1, x2) + 1;
                for (; k < Math.Max(x1, x2); k++) {
                    if (getField(k, y1) != EMPTY) {
                        return false;
                    }
                }
                return true;
            } else {
                return false;
            }
        }  // canMakePath

        /// <summary>
        /// Starts a new game at the given size. With the size unchanged, field allocated and no
        /// tile-set change pending, it returns at once. With ChangeGeometry and no pending change,
        /// field is reallocated and cleared at the new size; a pending change is only reset, and
        /// field keeps its size. When ChangeGeometry is false the static size stays as it was, so
        /// newGame deals at the old size.
        /// </summary>
        public void setSize(int x, int y, bool ChangeGeometry) {
            DisCurs.x = x / 2;
            DisCurs.y = y / 2;

            if (!MyShisenWindow.ChangeTile && x == x_tiles() && y == y_tiles() && Board.field != null) {
                return;
            }

            if (ChangeGeometry && !MyShisenWindow.ChangeTile) {
                Board.field = new BdPos[x * y];
                _x_tiles = x;
                _y_tiles = y;
                for (var x2 = 0; x2 < x; x2++) {
                    for (var y2 = 0; y2 < y; y2++) {
                        this.setField(x2, y2, EMPTY);
                        this.setMark(x2, y2, 0);
                    }
                }
            }
            if (MyShisenWindow.ChangeTile) {
                MyShisenWindow.ChangeTile = false;
            }

            this.newGame();
            this.LoadGame = false;
            MyShisenWindow.EnableMenu();
        }  // setSize

      #endregion

      #region Save/Load/Leftover Game Structures

        /// <summary>
        /// File layout, every value a 4-byte little-endian int: 201 and the cell count; tag 2 and
        /// five values per cell (kind, ordinal, cube tile, cube placement, cube Z offset cut to an
        /// int); tag 3, the undo count and seven values per move; tag 4 and the redo list the same
        /// way; tag 25 and timeForGame; tag 26 and the settings; then 7, the tile-set name length
        /// and its characters. LoadBoard reads in the same order.
        /// </summary>
        public void SaveBoard(FileStream fs) {
            writeInt(fs, 201);   // File Identifier
            var cellCount = x_tiles() * y_tiles();
            writeInt(fs, cellCount);

            writeInt(fs, 2);     // Load board.
            for (var t = 0; t < cellCount; t++) {
                writeInt(fs, Board.field[t].t);   // Picture # of tile
                writeInt(fs, Board.field[t].tileOrdinal);
                writeInt(fs, MyShisenWindow.myTile.myCubes[t].tile);  // gets reloaded into myTile again when loaded
                writeInt(fs, MyShisenWindow.myTile.myCubes[t].placement); // gets reloaded into myTile again when loaded
                writeInt(fs, (int)MyShisenWindow.myTile.myCubes[t].group.Transform.Value.OffsetZ);
            }
            writeInt(fs, 3);
            writeInt(fs, _undo.count());

            // Each move is taken and put back at the same index, so the list keeps its order while
            // it is written.
            for (var t = 0; t < _undo.count(); t++) {
                Move mov = _undo.take(t);
                _undo.insert(t, mov);
                writeInt(fs, mov.x1);
                writeInt(fs, mov.x2);
                writeInt(fs, mov.y1);
                writeInt(fs, mov.y2);
                writeInt(fs, mov.tile);
                writeInt(fs, mov.ord1);
                writeInt(fs, mov.ord2);
            }

            writeInt(fs, 4);
            writeInt(fs, _redo.count());

            for (var t = 0; t < _redo.count(); t++) {
                Move mov = _redo.take(t);
                _redo.insert(t, mov);
                writeInt(fs, mov.x1);
                writeInt(fs, mov.x2);
                writeInt(fs, mov.y1);
                writeInt(fs, mov.y2);
                writeInt(fs, mov.tile);
                writeInt(fs, mov.ord1);
                writeInt(fs, mov.ord2);
            }

            writeInt(fs, 25);
            writeInt(fs, timeForGame);

            writeInt(fs, 26);
            writeInt(fs, Properties.Settings.Default.size);
            writeInt(fs, Properties.Settings.Default.speed);
            writeInt(fs, Properties.Settings.Default.level);
            writeInt(fs, Properties.Settings.Default.unsovableGame ? 1 : 0);
            writeInt(fs, Properties.Settings.Default.mouseKeyboard ? 1 : 0);
            writeInt(fs, Properties.Settings.Default.suppress3D ? 1 : 0);
            writeInt(fs, Properties.Settings.Default.animatedLinks ? 1 : 0);
            writeInt(fs, Properties.Settings.Default.suppressBeep ? 1 : 0);
            writeInt(fs, Properties.Settings.Default.AsamaBackground ? 1 : 0);
            writeInt(fs, Properties.Settings.Default.defaultBackground ? 1 : 0);
            writeInt(fs, Properties.Settings.Default.gameMode);
            writeInt(fs, Properties.Settings.Default.CheatMode ? 1 : 0);
            writeInt(fs, Properties.Settings.Default.DemoUsed ? 1 : 0);
            writeInt(fs, 7);
            // The length is a count of characters; writeString then writes two bytes for each.
            writeInt(fs, Properties.Settings.Default.tileSets.Length);
            writeString(fs, Properties.Settings.Default.tileSets);
        }  // SaveBoard

        /// <summary>
        /// Reads the layout that SaveBoard writes. Returns 0 when every tag matches and 2 at the
        /// first one that does not, leaving in place whatever was already read. The cell count
        /// selects the board size and calls the window's handler for that size; cube data is kept
        /// in the loaded arrays, and myTile.loadBoard runs last.
        /// </summary>
        public int LoadBoard(FileStream fs) {
            int intTmp;
            int tile;
            int x1, y1, x2, y2;
            int ord1, ord2;
            Move mov;

            // The cell count before loading is passed to loadBoard together with the new count.
            int oldCellCount = x_tiles() * y_tiles();
            // A wrong identifier returns 2 before any state has changed.
            intTmp = readInt(fs);
            if (intTmp != 201) {
                return 2;       // File is no good
            }
            var cellCount = readInt(fs);
            LoadGame = true;
            int cell;
            var rows = 0;
            var columns = 0;
            // Cell count to rows and columns for the five sizes the constructor knows; any other
            // count leaves both at 0.
            switch (cellCount) {
                case 84:
                    rows = 6;
                    columns = 14;
                    break;
                case 144:
                    rows = 8;
                    columns = 18;
                    break;
                case 288:
                    rows = 12;
                    columns = 24;
                    break;
                case 364:
                    rows = 14;
                    columns = 26;
                    break;
                case 480:
                    rows = 16;
                    columns = 30;
                    break;
            }
            _x_tiles = columns;
            _y_tiles = rows;
            switch (cellCount) {
                case 84:
                    Program.myWindow.x6ToolStripMenuItem_Click(null, null);
                    break;

                case 144:
                    Program.myWindow.x8ToolStripMenuItem_Click(null, null);
                    break;

                case 288:
                    Program.myWindow.x12ToolStripMenuItem_Click(null, null);
                    break;

                case 364:
                    Program.myWindow.x14ToolStripMenuItem_Click(null, null);
                    break;

                case 480:
                    Program.myWindow.x16ToolStripMenuItem_Click(null, null);
                    break;
            }


            DisCurs.x = _x_tiles / 2;
            DisCurs.y = _y_tiles / 2;
            MyShisenWindow.myTile.moveDisCurs(DisCurs.x, DisCurs.y, x_tiles());

            // Fresh arrays at the loaded size; the old grid is dropped here, before the rest of
            // the file is checked.
            Board.field = new BdPos[cellCount];
            loadedTileForCubes = new int[cellCount];
            loadedPlacementForCubes = new int[cellCount];
            loadedZorderForCubes = new int[cellCount];
            intTmp = readInt(fs);

            if (intTmp != 2) {
                return 2;       // File is no good
            }
            for (cell = 0; cell < cellCount; cell++) {
                Board.field[cell].t = readInt(fs);      // Picture # of tile
                Board.field[cell].tileOrdinal = readInt(fs);
                loadedTileForCubes[cell] = readInt(fs);   // Picture # of tile
                loadedPlacementForCubes[cell] = readInt(fs);
                loadedZorderForCubes[cell] = readInt(fs);
                // Marks are not saved, so every cell starts unmarked.
                Board.field[cell].m = 0;
            }
            // Empties both lists before the saved ones are appended in file order, which keeps the
            // newest undo record last.
            clearUndoRedo();
            intTmp = readInt(fs);
            if (intTmp != 3) {
                return 2;       // File is no good
            }
            intTmp = readInt(fs);
            for (; intTmp > 0; intTmp--) {
                x1 = readInt(fs);
                x2 = readInt(fs);
                y1 = readInt(fs);
                y2 = readInt(fs);
                tile = readInt(fs);
                ord1 = readInt(fs);
                ord2 = readInt(fs);
                // The file holds x1, x2, y1, y2, in that order; the constructor takes x1, y1, x2,
                // y2.
                mov = new Move(x1, y1, x2, y2, tile, ord1, ord2);
                _undo.append(mov);
            }
            intTmp = readInt(fs);
            if (intTmp != 4) {
                return 2;       // File is no good
            }

            intTmp = readInt(fs);
            for (; intTmp > 0; intTmp--) {
                x1 = readInt(fs);
                x2 = readInt(fs);
                y1 = readInt(fs);
                y2 = readInt(fs);
                tile = readInt(fs);
                ord1 = readInt(fs);
                ord2 = readInt(fs);
                mov = new Move(x1, y1, x2, y2, tile, ord1, ord2);
                _redo.append(mov);
            }
            MyShisenWindow.EnableMenu();
            MyShisenWindow.status2Txt = null;
            intTmp = readInt(fs);
            if (intTmp != 25) {
                return 2;       // File is no good
            }
            timeForGame = readInt(fs);
            intTmp = readInt(fs);
            if (intTmp != 26) {
                return 2;       // File is no good
            }
            // The seven flags written between level and gameMode are read past, so those settings
            // keep their current values.
            Properties.Settings.Default.size = readInt(fs);
            Properties.Settings.Default.speed = readInt(fs);
            Properties.Settings.Default.level = readInt(fs);
            readInt(fs);
            readInt(fs);
            readInt(fs);
            readInt(fs);
            readInt(fs);
            readInt(fs);
            readInt(fs);
            Properties.Settings.Default.gameMode = readInt(fs);
            Program.myWindow.updateWindowText();
            intTmp = readInt(fs);
            Properties.Settings.Default.CheatMode = intTmp == 1;
            intTmp = readInt(fs);
            Properties.Settings.Default.DemoUsed = intTmp == 1;
            Program.myWindow.checkMenuItem();
            MyShisenWindow.myTile.loadBoard(cellCount, oldCellCount);
            LoadGame = false;
            return 0;
        }  // LoadBoard

        /// <summary>
        /// Writes the low byte first; 201 becomes the bytes C9 00 00 00.
        /// </summary>
        private void writeInt(FileStream fs, int buf) {
            var b = new byte[4];
            b[0] = (byte)(buf & 0xFF);
            b[1] = (byte)((buf >> 8) & 0xFF);
            b[2] = (byte)((buf >> 16) & 0xFF);
            b[3] = (byte)((buf >> 24) & 0xFF);
            fs.Write(b, 0, 4);
        }  // writeInt

        /// <summary>
        /// Rebuilds a little-endian int from b[3] down to b[0]; the bytes C9 00 00 00 give 201.
        /// </summary>
        private int readInt(FileStream fs) {
            var b = new byte[4];
            fs.Read(b, 0, 4);
            var buf = ((b[3] & 0xFF) << 8);
            buf |= (b[2] & 0xFF);
            buf <<= 8;
            buf |= (b[1] & 0xFF);
            buf <<= 8;
            buf |= (b[0] & 0xFF);
            return buf;
        }  // readInt

        /// <summary>
        /// Low byte, then high byte.
        /// </summary>
        private void writeWord(FileStream fs, int buf) {
            var b = new byte[2];
            b[0] = (byte)(buf & 0xFF);
            b[1] = (byte)((buf >> 8) & 0xFF);
            fs.Write(b, 0, 2);
        }  // writeWord

        /// <summary>
        /// Each char goes out as its 16-bit code unit through writeWord.
        /// </summary>
        private void writeString(FileStream fs, string str) {
            var len = str.Length;
            for (int i = 0; i < len; i++) {
                var chr = str[i];
                this.writeWord(fs, chr);
            }
        }  // writeString

        /// <summary>
        /// Placement is the row-major cell index; 40 on an 18-wide board is (4, 2). Hint and
        /// highlight marks are cleared first. If a kind is highlighted, each of its cells is
        /// redrawn with mark_x and mark_y hidden at -1, so updateField removes their square
        /// markers, and then the selection is restored. marked handles the click itself.
        /// </summary>
        public void leftMouseClicked(int Placement) {
            int x = Placement % this.x_tiles();
            int y = Placement / this.x_tiles();
            this.clearMark(-2);
            if (highlighted_tile != -1) {
                int x2 = mark_x;
                int y2 = mark_y;
                this.mark_x = -1;
                this.mark_y = -1;
                for (var x3 = 0; x3 < this.x_tiles(); x3++) {
                    for (var y3 = 0; y3 < this.y_tiles(); y3++) {
                        if (Board.highlighted_tile == getField(x3, y3))
                            updateField(x3, y3);
                    }
                }
                mark_x = x2;
                mark_y = y2;
                highlighted_tile = -1;
            }
            if (x >= 0 && x < this.x_tiles() && y >= 0 && y < this.y_tiles()) {
                this.marked(x, y);
            }
        }  // leftMouseClicked

        /// <summary>
        /// Highlights every tile of the clicked kind with mark -2 and a square marker, and drops
        /// any selection along with its marker. Clicking an empty cell signals an error and only
        /// clears the -2 marks.
        /// </summary>
        public void rightMouseClicked(int Placement) {
            int x = Placement % this.x_tiles();
            int y = (Placement / this.x_tiles());
            int tile = this.getField(x, y);
            if (tile == this.EMPTY) {
                Program.myWindow.markError();
                this.clearMark(-2);
                return;
            }
            highlighted_tile = tile;
            this.clearMark(-2);
            if (this.mark_x != -1 && this.mark_y != -1) {
                int tileX = mark_x;
                int tileY = mark_y;
                this.mark_x = -1;
                this.mark_y = -1;
                MyShisenWindow.myTile.firstMarker = MyShisenWindow.myTile.resetSquareMarker(
                                                    MyShisenWindow.myTile.firstMarker,
                                                    (tileY * x_tiles() + tileX));}

            {
                int x2;
                int y2;
                for (x2 = 0; x2 < this.x_tiles(); x2++) {
                    for (y2 = 0; y2 < this.y_tiles(); y2++) {
                        if (tile == getField(x2, y2)) {
                            setMark(x2, y2, -2);
                            MyShisenWindow.myTile.setSquareMarker(255, 255, 0, 0, y2 * x_tiles() + x2);
                        } else if (tile == -2) {
                            this.setMark(x2, y2, 0);
                        }
                    }
                }
            }
        }  // rightMouseClicked

        /// <summary>
        /// Handles a selection click. An empty cell is ignored, clicking the selected cell
        /// deselects it, and with nothing selected the cell becomes the selection. A different
        /// kind, or the same kind with no path, moves the selection to the new cell and signals an
        /// error. Otherwise the pair is removed.
        /// </summary>
        public void marked(int x, int y) {
            int first;
            int second;
            if (this.getField(x, y) == this.EMPTY) {
                return;
            }
            if (x == this.mark_x && y == this.mark_y) {
                this.mark_x = -1;
                this.mark_y = -1;
                this.updateField(x, y);
                return;
            }
            if (this.mark_x == -1) {
                this.mark_x = x;
                this.mark_y = y;
                this.updateField(x, y);
                return;
            }
            first = this.getField(this.mark_x, this.mark_y);
            second = this.getField(x, y);
            if (first != second) {
                int _mark_x = this.mark_x;
                int _mark_y = this.mark_y;
                this.mark_x = x;
                this.mark_y = y;
                this.updateField(_mark_x, _mark_y);
                Program.myWindow.markError();
                this.updateField(x, y);
                return;
            }
            var lnk = new Link();
            lnk.x1 = this.mark_x;
            lnk.y1 = this.mark_y;
            lnk.x2 = x;
            lnk.y2 = y;
            lnk.tile = first;
            if (this.findPath(lnk)) {
                // myThread is used as a ring. The index restarts before reaching the array's
                // length, which the constructor set for the board size of that time.
                if (myThreadCtr >= myThread.Length - 2)
                    myThreadCtr = 0;
                myThread[myThreadCtr] = new Thread(new ParameterizedThreadStart(this.markedLinkThread));
                myThread[myThreadCtr++].Start(lnk);
                // The order matters: MadeMove reads the kind and ordinals before the cells are
                // cleared, and tileMadeMove reads ordinals before gravity moves them.
                this.MadeMove(this.mark_x, this.mark_y, x, y);
                this.setField(this.mark_x, this.mark_y, this.EMPTY);
                this.setField(x, y, this.EMPTY);
                if (this.gravity_flag || this.fall_flag || this.attract_flag) {
                    if (!this.DemoRunning)
                        MyShisenWindow.myTile.tileMadeMove(this.getOrdinal(this.mark_x, this.mark_y),
                            this.getOrdinal(x, y));
                }
                // mark_x is saved because the selection is cleared before gravity runs; the second
                // tile's column is compacted first.
                int firstX = this.mark_x;
                mark_x = -1;
                mark_y = -1;
                this.gravity(x, firstX, true);
                if (this.fallFlag())
                    this.fallTile(false, false);
                if (this.attractFlag()) {
                    this.attraction(false);
                }
                // getHint_S also returns false on an empty board, so EndOfGame is reached for a
                // cleared board and for a stuck one.
                var plnk = new Link();
                if (!this.getHint_S(plnk)) {
                    Program.myWindow.EndOfGame();
                }
            } else {        // Can't make path, only two marks can be 'marked'
                int _mark_x = this.mark_x;
                int _mark_y = this.mark_y;
                this.mark_x = x;
                this.mark_y = y;
                this.updateField(_mark_x, _mark_y);
                Program.myWindow.markError();
                this.updateField(x, y);
            }

        }  // marked

        /// <summary>
        /// Appends a pair record holding the kind at (x1, y1) and both ordinals, so it must run
        /// before the cells are cleared. _redo is emptied, so redo cannot replay records recorded
        /// before this move. The menu refresh is skipped during the demo.
        /// </summary>
        private void MadeMove(int x1, int y1, int x2, int y2) {
            Move mov = new Move(x1, y1, x2, y2, this.getField(x1, y1), this.getOrdinal(x1, y1),
                                                               this.getOrdinal(x2, y2));
            _undo.append(mov);
            while (_redo.count() != 0) {
                _redo.removeFirst();
            }
            if (!DemoRunning) {
                try {
                    MyShisenWindow.EnableMenu();
                } catch {

                }
            }
        }  // MadeMove

        /// <summary>
        /// Shows a link for a while: drawing is queued on the tile view's dispatcher, the thread
        /// sleeps getDelay() (two thirds of it in the demo, so 333 ms for 500), undrawing is
        /// queued, and it sleeps 100 ms more. finish calls it directly, so a demo tick waits
        /// through it.
        /// </summary>
        private void markedLinkThread(Object link) {
            MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                   (LinkDelegate)markedLink, link);
            if (DemoRunning)
                Thread.Sleep(this.getDelay() * 2 / 3);
            else
                Thread.Sleep(this.getDelay());
            MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                   (LinkDelegate)unMarkLink, link);
            Thread.Sleep(100);
        }     // this.markedLinkThread

        // (LinkDelegate(Link link);)
        private void markedLink(Link link) {
            // While the link is shown, the two end cells carry their kind as mark.
            this.setMark(link.x1, link.y1, link.tile);
            this.setMark(link.x2, link.y2, link.tile);
            this.drawLink(link);
        }  // markLink

        public delegate void LinkDelegate(Link link);

        // (LinkDelegate(Link link);)
        private void unMarkLink(Link link) {
            // In the demo the cubes are always removed here; otherwise only in plain mode, since
            // marked has already removed them in the moving modes.
            this.setMark(link.x1, link.y1, 0);
            this.setMark(link.x2, link.y2, 0);
            this.undrawLink(link);
            if (DemoRunning) {
                MyShisenWindow.myTile.tileMadeMove(this.getOrdinal(link.x1, link.y1),
                    this.getOrdinal(link.x2, link.y2));
                return;
            }
            if (!this.attract_flag && !this.gravity_flag && !this.fall_flag)
                MyShisenWindow.myTile.tileMadeMove(this.getOrdinal(link.x1, link.y1),
                    this.getOrdinal(link.x2, link.y2));
        }  // unMarkLink

        private void markedLinkThread2(Object link) {
            // Hint version of the link animation: waits delay, draws at Background priority, keeps
            // the link for getDelay(), removes it, and finally puts status2Txt back in the status
            // bar.
            Thread.Sleep(delay);
            MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                                                   (LinkDelegate)drawLink, link);
            Thread.Sleep(this.getDelay());
            MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                   (LinkDelegate)undrawLink, link);
            Thread.Sleep(100);
            Program.myWindow.setStatus2Text(MyShisenWindow.status2Txt);
        }  // markedLinkThread2

        private void drawLink(Link plnk) {
            // The group built is stored on the Link so undrawLink hides that same group.
            plnk.groupLnk = MyShisenWindow.myTile.oneLink(plnk);
            MyShisenWindow.myTile.showLink(plnk.groupLnk);           
        }  // drawLink

        private void undrawLink(Link plnk) {
            MyShisenWindow.myTile.hideLink(plnk.groupLnk);
            // A cleared path, with -2 in point 0, skips the redraw and the second clear.
            if (plnk.linkPath[0].x == -2) return;
            this.updateField(plnk.x2, plnk.y2);
            this.clearLinkPath(plnk);
        }  // undrawLink

        // clear undo struct and redo struct
        public void clearUndoRedo() {
            while (_undo.count() != 0)
                _undo.removeFirst();
            while (_redo.count() != 0)
                _redo.removeFirst();
            MyShisenWindow.EnableMenu();
        }  // clearUndoRedo

      #endregion

      #region Hint
        /// <summary>
        /// Counts the linkable pairs by calling getHint_RC with 0, 1, 2 and so on until it returns
        /// 0; with three pairs the calls return 1, 2, 3, 0 and count ends at 3. With no pair it
        /// signals an error and ends the game. Otherwise it shows the count with message 96, picks
        /// one pair at random and has a worker thread draw its link.
        /// </summary>
        public void getHint_R() {
            var count = 0;
            var top = 0;
            Link lnk = new Link();
            this.clearLinkPath(lnk);
            while ((top = this.getHint_RC(lnk, count)) != 0) {
                if (top != 0) count = top;
            }
            if (count == 0) {
                Program.myWindow.markError();
                Program.myWindow.EndOfGame();
            } else {
                Program.myWindow.setStatus2Text(String.Format(Message.get_String(96), count));
                var rnd = new System.Random();
                // rnd.Next(count) gives 0 to count - 1, and getHint_RC with r leaves lnk at pair r
                // + 1 in scan order.
                count = rnd.Next(count);
                count = this.getHint_RC(lnk, count);
                this.clearMark(-2);
                this.setMark(lnk.x1, lnk.y1, -2);
                this.setMark(lnk.x2, lnk.y2, -2);
                this.updateField(lnk.x1, lnk.y1);
                this.updateField(lnk.x2, lnk.y2);

                if (myThreadCtr >= myThread.Length - 2)
                    myThreadCtr = 0;
                this.delay = 0;
                myThread[myThreadCtr] = new Thread(new ParameterizedThreadStart(this.markedLinkThread2));
                myThread[myThreadCtr++].Start(lnk);
                // The -2 marks are cleared right after the thread starts; the link itself is drawn
                // by the thread through the dispatcher.
                this.clearMark(-2);
            }
        }  // getHint_R

        /// <summary>
        /// Walks pairs in the same order as getHint_S and counts those findPath can link. When the
        /// count passes pcount it returns pcount + 1, leaving that pair and its path in plnk; with
        /// pcount or fewer linkable pairs it returns 0. Each call rescans from the first cell.
        /// </summary>
        private int getHint_RC(Link plnk, int pcount) {
            int count = 0;

            plnk.x1 = -1;
            plnk.x2 = -1;
            plnk.y1 = -1;
            plnk.y2 = -1;
            int t;
            for (var y1 = 0; y1 < this.y_tiles(); y1++) {
                for (int x1 = 0; x1 < this.x_tiles(); x1++) {
                    if (this.getField(x1, y1) != this.EMPTY) {
                        t = this.getField(x1, y1);
                        for (var y2 = y1; y2 < this.y_tiles(); y2++) {
                            int x2;
                            if (y2 == y1)  // compare with another tile in same row
                                x2 = x1 + 1; // start with the next tile
                            else
                                x2 = 0; // start in the first column in other rows

                            for (; x2 < this.x_tiles(); x2++) {
                                if (y2 == y1 && x2 > x1 || y2 != y1) {
                                    if (this.getField(x2, y2) == t) {
                                        plnk.x1 = x1;
                                        plnk.y1 = y1;
                                        plnk.x2 = x2;
                                        plnk.y2 = y2;
                                        plnk.tile = t;
                                        if (this.findPath(plnk)) {
                                            count++;
                                            if (count > pcount) {
                                                pcount++;
                                                return pcount;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        this.clearLinkPath(plnk);
                    }
                }
            }
            return 0; // tried all pairs and found no hint
        }  // getHint_RC

        /// <summary>
        /// Shows every linkable pair, each through its own worker thread. this.delay, which each
        /// thread sleeps on before drawing, grows by getDelay() / 2 after each start. A new Link is
        /// made for each pair because the started thread keeps using the one it was given.
        /// </summary>
        public void getHint_A() {
            int count = 0;
            var lnk = new Link();
            this.clearLinkPath(lnk);
            count = 0;
            this.delay = 0;
            while (this.getHint_RC(lnk, count) != 0) {
                // Repeats the call from the loop test with the same count, so it finds the same
                // pair; count then names the next pair to look for.
                count = this.getHint_RC(lnk, count);
                this.clearMark(-2);
                this.setMark(lnk.x1, lnk.y1, -2);
                this.setMark(lnk.x2, lnk.y2, -2);
                this.updateField(lnk.x1, lnk.y1);
                this.updateField(lnk.x2, lnk.y2);

                if (myThreadCtr >= myThread.Length - 2)
                    myThreadCtr = 0;

                myThread[myThreadCtr] = new Thread(new ParameterizedThreadStart(this.markedLinkThread2));
                myThread[myThreadCtr++].Start(lnk);

                this.delay += (this.getDelay() / 2);

                lnk = new Link();
                this.clearMark(-2);
            }
        }  // this.getHint_A

        /// <summary>
        /// Scores speed scaled for board size: cells per second, divided by 0.14, times 100, cut to
        /// an int, then times the square root of cells / 84 and cut again. Example: 144 cells in
        /// 720 s give 0.2 per second, 142 after the first cut, and times 1.309 that is 185. Zero
        /// seconds, or a size setting outside 1 to 5, scores 0.
        /// </summary>
        public int getScore(MyShisenWindow.HighScore hs) {
            double numTiles = 0;
            switch (Properties.Settings.Default.size) {
                case 1: numTiles = 6 * 14; break;       // Very Small Board
                case 2: numTiles = 8 * 18; break;       // Small Board
                case 3: numTiles = 12 * 24; break;      // Normal Board
                case 4: numTiles = 14 * 26; break;      // Large Board
                case 5: numTiles = 16 * 30; break;      // Very Large Board
            }
            var rv = 0;
            if (hs.seconds != 0) {
                var factor1 = numTiles / hs.seconds;
                var factor2 = Math.Sqrt(numTiles / (6 * 14));       // the very small board 84.
                var factor3 = (int)(factor1 / 0.14 * 100);
                rv = (int)(factor3 * factor2);
            }
            return rv;
        }  // getScore

        /// <summary>
        /// Starts the demo: flags it as used, turns on CheatMode and starts demoTimer, which calls
        /// finish at once and then every idTime ms with demoLink as its state. In the moving modes
        /// the interval grows with board size, so a 500 ms delay on size 3 gives 2000 ms; in plain
        /// mode it is twice the delay.
        /// </summary>
        public void demo() {       // I bet you didn't know Grandma could play like this.
            this.DemoUsed = true;
            pauseDemo = 0;
            Properties.Settings.Default.CheatMode = true;
            Program.myWindow.toolStripStatusLabel2.Text = Message.get_String(101);
            DemoRunning = true;              // turn off any animation that would disable the game
            int idTime = 1000;             // default demoTimer
            if (fallFlag() || attractFlag() || gravityFlag()) {
                switch (Properties.Settings.Default.size) {
                    case 1: idTime = getDelay() * 3; break;
                    case 2: idTime = getDelay() * 3; break;
                    case 3: idTime = getDelay() * 4; break;
                    case 4: idTime = getDelay() * 5; break;
                    case 5: idTime = getDelay() * 6; break;
                    default: idTime = getDelay() * 6; break;
                }
            } else {
                idTime = getDelay() * 2;
            }
            demoLink = new Link[25];
            demoLink2 = new Link[25];
            demoTimer = new System.Threading.Timer(new TimerCallback(this.finish), demoLink, 0, idTime);
        }  // demo

        /// <summary>
        /// demoTimer must have been created by demo first.
        /// </summary>
        public void stopDemoTimer() {
            demoTimer.Dispose();
            DemoRunning = false;
        }  // stopDemoTimer

        /// <summary>
        /// Dispatcher target that finish queues to deal a new demo game and show the board.
        /// </summary>
        private void showBoard(bool show) {
            this.newGame();
            MyShisenWindow.myTile.showBoard(show);
            DemoUsed = true;
        }

        /// <summary>
        /// Called by demoTimer on a thread-pool thread. Each tick plays one randomly chosen
        /// linkable pair unless pauseDemo asks for the tick to be skipped.
        /// </summary>
        private void finish(Object demoLink) {
            Link[] firstLink = (Link[])demoLink;
            // pauseDemo counts skipped ticks. When no pair is left, finish sets 1000: the next
            // tick lowers it to 999, the tick after queues showBoard to deal a new game and resets
            // it to 0, and play resumes on the tick after that. The 2 set by attraction skips two
            // ticks.
            if (pauseDemo > 0) {
                if (pauseDemo == 999) {
                    MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (BoolDelegate)showBoard, true);
                    pauseDemo = 0;
                } else pauseDemo--;
                return;
            }
            // The slot index runs 1 to 23 and then 0, so 24 of the 25 slots are used.
            if (this.demoLinkCtr < 23) this.demoLinkCtr++;
            else this.demoLinkCtr = 0;
            this.demoLinkCtr2 = demoLinkCtr;
            firstLink[demoLinkCtr] = new Link();
            var lnk = firstLink[demoLinkCtr];
            DemoRunning = true;        // Let the 'Marked' Thread that fires off know not to disturb the board.
            this.clearMark();
            this.clearLinkPath(lnk);
            var count = 0;
            int top;
            // Counts the pairs as getHint_R does, then picks one at random.
            while ((top = this.getHint_RC(lnk, count)) != 0) {
                if (top != 0) count = top;
            }
            if (count == 0) {
                pauseDemo = 1000;
                return;
            }
            var rnd = new System.Random();
            count = rnd.Next(count);
            if (this.getHint_RC(lnk, count) != 0) {
                mark_x = -1;
                mark_y = -1;
                // The drawing calls queued by markedLinkThread run later on the dispatcher, so
                // they get a copy that clearLinkPath at the end of this tick does not touch.
                demoLink2[demoLinkCtr2] = new Link();
                var plnk = demoLink2[demoLinkCtr2];
                plnk.x1 = lnk.x1;
                plnk.y1 = lnk.y1;
                plnk.x2 = lnk.x2;
                plnk.y2 = lnk.y2;
                plnk.tile = lnk.tile;

                for (var i = 0; i < 4; i++) {
                    plnk.linkPath[i] = lnk.linkPath[i];
                }
                // Called directly, so this timer tick blocks for the animation wait before the
                // board changes.
                this.markedLinkThread(plnk);

                this.MadeMove(lnk.x1, lnk.y1, lnk.x2, lnk.y2);
                this.setField(lnk.x1, lnk.y1, this.EMPTY);
                this.setField(lnk.x2, lnk.y2, this.EMPTY);

                // If tileMadeMove throws on this timer thread, the same removal is queued on the
                // dispatcher as removeTile.
                if (this.gravity_flag || this.fall_flag || this.attract_flag) {
                    try {
                        MyShisenWindow.myTile.tileMadeMove(this.getOrdinal(lnk.x1, lnk.y1),
                            this.getOrdinal(lnk.x2, lnk.y2));
                    } catch {
                        MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                     (LinkDelegate)removeTile, lnk);
                    }
                }
                this.gravity(lnk.x1, lnk.x2, true);
                if (this.fallFlag())
                    this.fallTile(false, true);
                if (this.attractFlag()) {
                    // attraction is queued on the dispatcher rather than run on the timer thread.
                    MyShisenWindow.myTile.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                 (BoolDelegate)attraction, false);
                }
                this.clearLinkPath(lnk);
            } else {
                pauseDemo = 1000;
            }
        }  // finish ()

        private void removeTile(Link plnk) {
            // Reads the ordinals when it runs on the dispatcher, not when it was queued.
            MyShisenWindow.myTile.tileMadeMove(this.getOrdinal(plnk.x1, plnk.y1), this.getOrdinal(plnk.x2, plnk.y2));
        }

      #endregion

        /// <summary>
        /// Lets showBoard and attraction be queued through Dispatcher.BeginInvoke with their bool
        /// argument.
        /// </summary>
        public delegate void BoolDelegate(bool show);

        /// <summary>
        /// Lets moveTile2 and moveTileGreen2 be queued with a moveStr.
        /// </summary>
        public delegate void MoveDelegate(moveStr mov);

        public delegate void NoArgDelegate();

        /// <summary>
        /// One cell. t is the kind, EMPTY when no tile; m is a mark (0 none, -2 hint or highlight,
        /// the kind while a link is drawn, GREEN, and 1 as the dealt flag during newGame);
        /// tileOrdinal is the index into myCubes of the cube shown there.
        /// </summary>
        public struct BdPos {
            public int t;
            public int m;
            public int tileOrdinal;
        }

        /// <summary>
        /// Cell coordinates, used for DisCurs.
        /// </summary>
        public struct POINT {
            public int x;
            public int y;
        }

        /// <summary>
        /// One point of a link path; x = -2 marks the point as unused.
        /// </summary>
        public struct LinkPath {
            public int x;
            public int y;
        }

        /// <summary>
        /// A pair being tested or played: its two cells, their kind, up to four path points (the
        /// ends and up to two bends) and the 3D group drawn for it.
        /// </summary>
        public class Link {
            public LinkPath[] linkPath = new LinkPath[4];

            public int x1;
            public int y1;
            public int x2;
            public int y2;
            public int tile;
            public System.Windows.Media.Media3D.Model3DGroup groupLnk;

            public Link() {
                linkPath[0] = new LinkPath();
                linkPath[1] = new LinkPath();
                linkPath[2] = new LinkPath();
                linkPath[3] = new LinkPath();
            }
        }

    } // Board
}  // ShisenCS 

      #endregion
