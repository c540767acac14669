using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using ShisenDLL;

namespace ShisenCS
{
    /// <summary>
    /// The main window: a menu bar, the board (myTile.myViewport hosted in an ElementHost) and a
    /// status bar. Board and Tile reach it through its static members and Program.myWindow.
    /// </summary>
    public class MyShisenWindow : Form
    {
        public static Board myBoard;
        public static Tile myTile;

        public static ToolStripStatusLabel label1 = new ToolStripStatusLabel();
        public ToolStripStatusLabel toolStripStatusLabel2 = new ToolStripStatusLabel();

        public static bool nlsON;
        public static bool tsON;
        public static string currentLang = "EN";
        public static int numberOfBitmaps;
        public static bool ChangeTile;
        public static string status2Txt = "";
        public static bool Paused;
        public static ExternalTileSet externalTileSet;
        public bool isFullScreen;

        // The Board constructor's tables: delay in ms by speed 1..5, swaps per cell by level 1..3.
        private static readonly int[] delays = { 125, 250, 500, 750, 1000 };
        private static readonly int[] shuffles = { 1, 5, 9 };
        // Columns and rows by size 1..5.
        private static readonly int[,] boardSizes = { { 14, 6 }, { 18, 8 }, { 24, 12 }, { 26, 14 }, { 30, 16 } };

        // EnableMenu is static and is reached while the constructor deals the first board.
        private static ToolStripMenuItem undoItem;
        private static ToolStripMenuItem redoItem;

        private MenuStrip menuStrip = new MenuStrip();
        private ToolStripMenuItem[] sizeItems;
        private ToolStripMenuItem[] speedItems;
        private ToolStripMenuItem[] levelItems;
        private ToolStripMenuItem[] modeItems;
        private ToolStripMenuItem pauseItem;
        private List<ToolStripMenuItem> optionItems = new List<ToolStripMenuItem>();
        private List<ToolStripMenuItem> tileSetItems = new List<ToolStripMenuItem>();

        public class HighScore {
            public int seconds;
        }

        public delegate void SetTextCallback(string text);

        public MyShisenWindow(bool nls, bool ts) {
            nlsON = nls;
            tsON = ts;
            if (tsON)
                numberOfBitmaps = getDLLts();
            buildMenu();

            myBoard = new Board();
            applySettings();
            myBoard.setSize(myBoard.x_tiles(), myBoard.y_tiles(), true);
            myTile = new Tile(myBoard.x_tiles(), myBoard.y_tiles());
            myTile.showDisCurs(Properties.Settings.Default.mouseKeyboard);

            // Mouse buttons and keys pressed on the board go to the Tile; the viewport takes the
            // keyboard focus so its keys reach disCursKbHandler.
            myTile.myViewport.Focusable = true;
            myTile.myViewport.MouseDown += myTile.HitTest;
            myTile.myViewport.MouseDown += (s, e) => myTile.myViewport.Focus();
            myTile.myViewport.KeyDown += (s, e) => myTile.disCursKbHandler(e);
            Shown += (s, e) => myTile.myViewport.Focus();

            ElementHost host = new ElementHost();
            host.Dock = DockStyle.Fill;
            host.Child = myTile.myViewport;

            StatusStrip statusStrip = new StatusStrip();
            toolStripStatusLabel2.Spring = true;
            toolStripStatusLabel2.TextAlign = ContentAlignment.MiddleRight;
            statusStrip.Items.Add(label1);
            statusStrip.Items.Add(toolStripStatusLabel2);

            Controls.Add(host);
            Controls.Add(statusStrip);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            ClientSize = new Size(1000, 640);
            updateWindowText();
        }

        private static int getDLLts() {
            return ShisenTS.TileSet.numberOfBitmap;
        }

        /// <summary>
        /// Menu text for an ordinal; what follows a tab names the shortcut, which the item shows
        /// from its ShortcutKeys.
        /// </summary>
        private static string text(int ordinal) {
            return Message.get_String(ordinal).Split('\t')[0];
        }

        private static ToolStripMenuItem item(int ordinal, EventHandler click, Keys shortcut = Keys.None) {
            ToolStripMenuItem it = new ToolStripMenuItem(text(ordinal), null, click);
            it.ShortcutKeys = shortcut;
            return it;
        }

        private static ToolStripMenuItem menu(int ordinal, params ToolStripItem[] items) {
            return new ToolStripMenuItem(text(ordinal), null, items);
        }

        /// <summary>
        /// Builds the menu bar in the current language, with the check marks of Settings.
        /// </summary>
        private void buildMenu() {
            menuStrip.Items.Clear();
            undoItem = item(147, unlessPaused((s, e) => myBoard.undo()), Keys.Control | Keys.X);
            redoItem = item(148, unlessPaused((s, e) => myBoard.redo()), Keys.Control | Keys.R);
            pauseItem = item(154, pauseStripMenuItem_Click, Keys.Control | Keys.P);
            sizeItems = new ToolStripMenuItem[] {
                item(164, unlessPaused(x6ToolStripMenuItem_Click)),
                item(165, unlessPaused(x8ToolStripMenuItem_Click)),
                item(166, unlessPaused(x12ToolStripMenuItem_Click)),
                item(167, unlessPaused(x14ToolStripMenuItem_Click)),
                item(168, unlessPaused(x16ToolStripMenuItem_Click)) };
            speedItems = new ToolStripMenuItem[5];
            for (int i = 0; i < 5; i++) {
                int speed = i + 1;
                speedItems[i] = item(170 + i, (s, e) => { Properties.Settings.Default.speed = speed; applySettings(); checkMenuItem(); });
            }
            levelItems = new ToolStripMenuItem[3];
            for (int i = 0; i < 3; i++) {
                int level = i + 1;
                levelItems[i] = item(176 + i, (s, e) => { Properties.Settings.Default.level = level; applySettings(); checkMenuItem(); });
            }
            modeItems = new ToolStripMenuItem[] {
                item(184, unlessPaused((s, e) => gameMode(1)), Keys.Control | Keys.G),
                item(185, unlessPaused((s, e) => gameMode(2)), Keys.Control | Keys.F),
                item(186, unlessPaused((s, e) => gameMode(3)), Keys.Control | Keys.T) };
            optionItems.Clear();

            menuStrip.Items.Add(menu(140,
                item(141, unlessPaused(loadGame_Click)),
                item(142, unlessPaused(saveGame_Click)),
                item(145, (s, e) => Close())));
            menuStrip.Items.Add(menu(146,
                undoItem,
                redoItem,
                item(149, unlessPaused((s, e) => myBoard.getHint_R()), Keys.Control | Keys.H),
                item(150, unlessPaused((s, e) => myBoard.getHint_A()), Keys.Control | Keys.A),
                item(151, unlessPaused(newGame_Click), Keys.Control | Keys.N),
                pauseItem,
                item(155, fullScreen_Click, Keys.F11),
                item(156, solvable_Click, Keys.Control | Keys.I),
                item(159, unlessPaused(demo_Click))));
            menuStrip.Items.Add(menu(160,
                menu(161, option(162, "mouseKeyboard", () => myTile.showDisCurs(Properties.Settings.Default.mouseKeyboard))),
                menu(163, sizeItems),
                menu(169, speedItems),
                menu(175, levelItems),
                option(179, "unsovableGame", null),
                option(180, "suppress3D", () => myTile.switchCamera()),
                option(181, "animatedLinks", null),
                option(182, "suppressBeep", null),
                modeItems[0],
                modeItems[1],
                modeItems[2]));

            // Tile set ordinals: 1 the built-in set, then the library's sets, then the external
            // ones.
            ToolStripMenuItem tileSets = menu(188);
            tileSetItems.Clear();
            addTileSet(tileSets, text(190));
            for (int i = 1; i <= numberOfBitmaps; i++)
                addTileSet(tileSets, text(190 + i));
            ExternalTileSet external;
            for (int i = 1; (external = ManageTilesetDlg.GetExternalTSdata(i)) != null; i++)
                addTileSet(tileSets, external.Name);
            menuStrip.Items.Add(tileSets);

            if (nlsON)
                menuStrip.Items.Add(languageMenu());
            checkMenuItem();
        }

        /// <summary>
        /// The handler of an item that would act on the hidden board: while the game is paused it
        /// only tells how to resume.
        /// </summary>
        private EventHandler unlessPaused(EventHandler click) {
            return (s, e) => {
                if (Paused)
                    MessageBox.Show(this, text(70) + "\n" + text(71), text(239));
                else
                    click(s, e);
            };
        }

        /// <summary>
        /// An item that turns a bool setting on and off; its Tag names the setting.
        /// </summary>
        private ToolStripMenuItem option(int ordinal, string setting, Action changed) {
            ToolStripMenuItem it = item(ordinal, (s, e) => {
                Properties.Settings.Default[setting] = !(bool)Properties.Settings.Default[setting];
                if (changed != null)
                    changed();
                checkMenuItem();
            });
            it.Tag = setting;
            optionItems.Add(it);
            return it;
        }

        private void addTileSet(ToolStripMenuItem tileSets, string name) {
            int ordinal = tileSetItems.Count + 1;
            ToolStripMenuItem it = new ToolStripMenuItem(name, null, (s, e) => {
                Properties.Settings.Default.tileSetOrdinal = ordinal;
                Properties.Settings.Default.tileSets = name;
                myTile.changeTileSet(ordinal - 1);
                checkMenuItem();
            });
            tileSetItems.Add(it);
            tileSets.DropDownItems.Add(it);
        }

        /// <summary>
        /// One item a language of the library; choosing one labels the menus and the title anew.
        /// </summary>
        private ToolStripMenuItem languageMenu() {
            ToolStripMenuItem languages = menu(245);
            foreach (string lang in ShisenNls.languageList) {
                string language = lang;
                ToolStripMenuItem it = new ToolStripMenuItem(ShisenNls.getString(244, language), null, (s, e) => {
                    currentLang = language;
                    buildMenu();
                    EnableMenu();
                    updateWindowText();
                });
                it.Checked = language == currentLang;
                languages.DropDownItems.Add(it);
            }
            return languages;
        }

        /// <summary>
        /// Hands the game mode, speed and level of Settings on to the board.
        /// </summary>
        private static void applySettings() {
            myBoard.setGravityFlag(Properties.Settings.Default.gameMode == 1);
            myBoard.setFallFlag(Properties.Settings.Default.gameMode == 2);
            myBoard.setAttractFlag(Properties.Settings.Default.gameMode == 3);
            myBoard.setDelay(delays[Properties.Settings.Default.speed - 1]);
            myBoard.setShuffle(shuffles[Properties.Settings.Default.level - 1]);
        }

        public static void EnableMenu() {
            undoItem.Enabled = myBoard.canUndo();
            redoItem.Enabled = myBoard.canRedo();
        }

        /// <summary>
        /// The number of external tile sets that SHISENTS.LST lists; 0 without the file.
        /// </summary>
        public static int externalTSCount() {
            int n = 0;
            while (ManageTilesetDlg.GetExternalTSdata(n + 1) != null)
                n++;
            return n;
        }

        public void updateWindowText() {
            Text = text(239) + " - " + text(23 + Properties.Settings.Default.gameMode);
        }

        public void checkMenuItem() {
            Properties.Settings s = Properties.Settings.Default;
            for (int i = 0; i < 5; i++) {
                sizeItems[i].Checked = s.size == i + 1;
                speedItems[i].Checked = s.speed == i + 1;
            }
            for (int i = 0; i < 3; i++) {
                levelItems[i].Checked = s.level == i + 1;
                modeItems[i].Checked = s.gameMode == i + 1;
            }
            for (int i = 0; i < tileSetItems.Count; i++)
                tileSetItems[i].Checked = s.tileSetOrdinal == i + 1;
            pauseItem.Checked = Paused;
            foreach (ToolStripMenuItem it in optionItems)
                it.Checked = (bool)s[(string)it.Tag];
        }

        public void markError() {
            if (!Properties.Settings.Default.suppressBeep)
                System.Media.SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Board calls it when no pair is left: a cleared board stops the clock, shows its final
        /// status and is answered with the time and the score; a stuck one keeps the clock running
        /// and is answered with the way back through undo and redo.
        /// </summary>
        public void EndOfGame() {
            if (myBoard.tilesLeft() == 0) {
                myBoard.gameClock.Change(Timeout.Infinite, Timeout.Infinite);
                myBoard.updateScore();
                HighScore hs = new HighScore();
                hs.seconds = myBoard.getTimeForGame();
                MessageBox.Show(this, text(90) + "\n"
                                + String.Format(text(91), hs.seconds / 3600, hs.seconds / 60 % 60, hs.seconds % 60) + "\n"
                                + text(218) + ": " + myBoard.getScore(hs), text(239));
            } else {
                MessageBox.Show(this, text(95) + "\n" + text(92) + "\n" + text(93) + "\n" + text(94), text(239));
            }
        }

        /// <summary>
        /// Called from worker threads too, so the text is set through Invoke as in
        /// Board.updateStatusTimer.
        /// </summary>
        public void setStatus2Text(string text) {
            if (InvokeRequired) {
                Invoke(new SetTextCallback(setStatus2Text), new object[] { text });
            } else {
                toolStripStatusLabel2.Text = text;
            }
        }

        public void x6ToolStripMenuItem_Click(object sender, EventArgs e) {
            newSize(1);
        }

        public void x8ToolStripMenuItem_Click(object sender, EventArgs e) {
            newSize(2);
        }

        public void x12ToolStripMenuItem_Click(object sender, EventArgs e) {
            newSize(3);
        }

        public void x14ToolStripMenuItem_Click(object sender, EventArgs e) {
            newSize(4);
        }

        public void x16ToolStripMenuItem_Click(object sender, EventArgs e) {
            newSize(5);
        }

        /// <summary>
        /// While a game loads, LoadBoard calls the size items and rebuilds the tiles itself.
        /// </summary>
        private void newSize(int size) {
            Properties.Settings.Default.size = size;
            checkMenuItem();
            if (myBoard.LoadGame)
                return;
            myBoard.setSize(boardSizes[size - 1, 0], boardSizes[size - 1, 1], true);
            myTile.changeSize(boardSizes[size - 1, 0], boardSizes[size - 1, 1]);
        }

        /// <summary>
        /// The checked mode chosen again goes back to standard.
        /// </summary>
        private void gameMode(int mode) {
            Properties.Settings.Default.gameMode = Properties.Settings.Default.gameMode == mode ? 0 : mode;
            applySettings();
            newGame_Click(null, null);
            updateWindowText();
            checkMenuItem();
        }

        private void newGame_Click(object sender, EventArgs e) {
            myBoard.newGame();
            myTile.showBoard(true);
        }

        public void pauseStripMenuItem_Click(object sender, EventArgs e) {
            Paused = !Paused;
            myBoard.PauseTimer = Paused;
            if (Paused) {
                myTile.hideTiles();
                setStatus2Text(Message.get_String(34));
            } else {
                myTile.showTiles();
                setStatus2Text(status2Txt);
            }
            checkMenuItem();
        }

        private void fullScreen_Click(object sender, EventArgs e) {
            isFullScreen = !isFullScreen;
            WindowState = FormWindowState.Normal;
            if (isFullScreen) {
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            } else {
                FormBorderStyle = FormBorderStyle.Sizable;
            }
        }

        /// <summary>
        /// Escape leaves full screen and resumes a paused game.
        /// </summary>
        public void EscapeKey() {
            if (isFullScreen)
                fullScreen_Click(null, null);
            if (Paused)
                pauseStripMenuItem_Click(null, null);
        }

        private void solvable_Click(object sender, EventArgs e) {
            if (myBoard.solvable(false))
                MessageBox.Show(this, text(86) + "\n" + text(87), text(239));
            else
                MessageBox.Show(this, text(72) + "\n" + text(73), text(239));
        }

        /// <summary>
        /// Starts the demo, or stops it as a key does in Tile.disCursKbHandler.
        /// </summary>
        private void demo_Click(object sender, EventArgs e) {
            if (myBoard.DemoRunning) {
                myBoard.stopDemoTimer();
                EnableMenu();
            } else {
                myBoard.demo();
            }
        }

        private string fileFilter() {
            return text(5) + " (*.shi)|*.shi|" + text(97) + "|*.*";
        }

        private void loadGame_Click(object sender, EventArgs e) {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = text(52);
                dlg.Filter = fileFilter();
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                using (FileStream fs = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read)) {
                    if (myBoard.LoadBoard(fs) == 0) {
                        // The mode, speed and level read from the file apply to the board too,
                        // and the clock runs on from the loaded time, even after an ended game.
                        applySettings();
                        myBoard.gameClock.Change(0, 1000);
                    } else if (myBoard.LoadGame) {
                        // LoadBoard stopped after it had begun to replace the board: a new game
                        // at the size it set replaces the half-loaded one; a width of 0 makes
                        // setSize lay a new field.
                        myBoard.LoadGame = false;
                        myBoard.x_tiles(0);
                        newSize(Properties.Settings.Default.size);
                    }
                }
            }
        }

        private void saveGame_Click(object sender, EventArgs e) {
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = text(53);
                dlg.Filter = fileFilter();
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                using (FileStream fs = new FileStream(dlg.FileName, FileMode.Create))
                    myBoard.SaveBoard(fs);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (myBoard.gameClock != null)
                myBoard.gameClock.Dispose();
            if (myBoard.demoTimer != null)
                myBoard.demoTimer.Dispose();
            Properties.Settings.Default.Save();
            base.OnFormClosing(e);
        }
    }
}
