/*
 * Builds and drives a WPF 3D scene of the game board, where each board cell becomes a cube. A cube
 * is made of shared side models plus its own cloned front face, textured with one of 45 image
 * brushes cut from a tile-set bitmap. Setup runs InitializeComponent, which picks a tile set,
 * builds meshes and brushes only when new brushes are wanted, lays out cubes and lights in
 * DrawSomeModels, and then places the keyboard cursor. Later calls from the board move cubes in
 * depth (removal, undo, hide), slide them across the grid, tint them green for a while through
 * threading timers, and add or remove marker and link overlays in the shared allModels group.
 * Mouse hit tests and key handlers turn screen input into board clicks, using the cube index
 * stored as text in each front face's Name property.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
using System.Threading;
using System.Drawing;
using Color = System.Windows.Media.Color;

namespace ShisenCS
{
    /// <summary>
    /// Holds the whole 3D board. Although the class derives from Viewport3D, the scene is built
    /// into the separate myViewport field, and that field is what hit testing and camera switching
    /// work on.
    /// </summary>
    public class Tile : Viewport3D
    {
        /// <summary>
        /// Receives the single ModelVisual3D built by DrawSomeModels; changeSize and loadBoard
        /// clear its children before rebuilding, so nothing else should be parked here.
        /// </summary>
        public Viewport3D myViewport = new Viewport3D();
        /// <summary>
        /// Side colours of the current tile set, set by both DrawMeshes and createBrush. The left
        /// colour paints sides 5 and 6 and the bottom colour paints sides 3 and 4, both in
        /// DrawMeshes and in changeTileSet.
        /// </summary>
        public SolidColorBrush myLeftBrush, myBottomBrush;
        /// <summary>
        /// Single model instances for the six faces. Only side2 is cloned per cube; side1 and sides
        /// 3 to 6 are the very same objects added to every cube group, so changing one of their
        /// materials changes every cube at once.
        /// </summary>
        GeometryModel3D side1 = new GeometryModel3D();
        GeometryModel3D side2 = new GeometryModel3D();
        GeometryModel3D side3 = new GeometryModel3D();
        GeometryModel3D side4 = new GeometryModel3D();
        GeometryModel3D side5 = new GeometryModel3D();
        GeometryModel3D side6 = new GeometryModel3D();
        /// <summary>
        /// Translucent square drawn in front of one cell as the keyboard cursor; it sits in its own
        /// group, disCursModel, whose transform carries the cursor position and depth.
        /// </summary>
        GeometryModel3D disCurs = new GeometryModel3D();

        /// <summary>
        /// Cursor column and row in board cells. The move helpers keep them within 0 to x_tiles() -
        /// 1 and 0 to y_tiles() - 1, beeping instead of stepping past an edge.
        /// </summary>
        int disCursX, disCursY;
        /// <summary>
        /// Both cameras are configured in DrawSomeModels and kept ready; switchCamera picks between
        /// them from the suppress3D setting.
        /// </summary>
        PerspectiveCamera myPCamera = new PerspectiveCamera();
        OrthographicCamera myOCamera = new OrthographicCamera();
        DirectionalLight myDLight = new DirectionalLight();
        AmbientLight myAmbLight = new AmbientLight();

        /// <summary>
        /// Scratch field: each placement builds a new Transform3DGroup here and hands it to one
        /// model, so a group is never reused between cubes, markers or the cursor.
        /// </summary>
        Transform3DGroup cube1TransformGroup = new Transform3DGroup();

        /// <summary>
        /// Root group shown in the viewport: cube groups in row order, then the cursor model, then
        /// ambient and directional light. Marker frames and link groups are appended and removed
        /// later.
        /// </summary>
        Model3DGroup allModels = new Model3DGroup();
        Model3DGroup cubeModel_1 = new Model3DGroup();
        Model3DGroup disCursModel = new Model3DGroup();

        /// <summary>
        /// Meshes shared by all cubes, filled once by DrawMeshes with two triangles per face
        /// centred on the origin; where a cube appears comes only from its group transform.
        /// </summary>
        MeshGeometry3D side1Plane = new MeshGeometry3D();
        MeshGeometry3D side2Plane = new MeshGeometry3D();
        MeshGeometry3D side3Plane = new MeshGeometry3D();
        MeshGeometry3D side4Plane = new MeshGeometry3D();
        MeshGeometry3D side5Plane = new MeshGeometry3D();
        MeshGeometry3D side6Plane = new MeshGeometry3D();
        MeshGeometry3D disCursPlane = new MeshGeometry3D();

        /// <summary>
        /// side2Material is the placeholder front material set in DrawMeshes; DrawSomeModels gives
        /// the front face a textured material before each clone is made.
        /// </summary>
        DiffuseMaterial side1Material = new DiffuseMaterial();
        DiffuseMaterial side2Material = new DiffuseMaterial();
        DiffuseMaterial side3Material = new DiffuseMaterial();
        DiffuseMaterial side4Material = new DiffuseMaterial();
        DiffuseMaterial side5Material = new DiffuseMaterial();
        DiffuseMaterial side6Material = new DiffuseMaterial();
        DiffuseMaterial disCursMaterial = new DiffuseMaterial();

        /// <summary>
        /// One ImageBrush per tile face, filled by createBrush from a 9 by 5 grid. A cube whose
        /// tile value is t uses brush[t - 1], so tile values must run from 1 to 45.
        /// </summary>
        public ImageBrush[] brush = new ImageBrush[45];

        /// <summary>
        /// GDI+ bitmap of the whole tile-set image; createBrush converts it into the WPF source bi,
        /// which every CroppedBitmap in brush uses as its source.
        /// </summary>
        System.Drawing.Bitmap resourceBitmap;
        System.Windows.Media.Imaging.BitmapSource bi;

        /// <summary>
        /// These are half extents: a face spans -x to x and -y to y, so a cube is 0.620 wide, 0.868
        /// high and 0.30 deep, with the front face at z = 0.15.
        /// </summary>
        public double x = 0.310, y = 0.434, z = 0.15;        // actual size of cube faces

        /// <summary>
        /// Indexed by the number a cube got when built (row * nx + col). Its placement field, not
        /// its index, tells which cell it currently occupies, because moves change placement only.
        /// </summary>
        public tileCube[] myCubes;

        /// <summary>
        /// Head of a singly linked list of square markers; null means no marker is listed.
        /// setSquareMarker adds and removes through it, and changeSize and loadBoard drop it before
        /// rebuilding.
        /// </summary>
        public redMarker firstMarker;

        /// <summary>
        /// Property registered on Tile and set on meshes and models as a label. Front faces hold
        /// their cube index as decimal text; every other hittable model holds a label containing
        /// "Side ", which HTResult uses to tell them apart.
        /// </summary>
        DependencyProperty name =
            DependencyProperty.Register("Name", typeof(string), typeof(Tile),
            new PropertyMetadata("(Noname)"));


        /// <summary>
        /// nx counts columns and ny rows; InitializeComponent sets both, and tilePos and the offset
        /// helpers depend on them matching the current myCubes array.
        /// </summary>
        private int nx, ny;      // dimensions of tile set
        /// <summary>
        /// Keeps a reference to each restore timer started by OnFallColorTileInGreen until it
        /// fires; it is sized nx * ny and used as a ring through myTimerCtr.
        /// </summary>
        System.Threading.Timer[] myRestoreTimer;
        /// <summary>
        /// Next slot in myRestoreTimer; InitializeComponent resets it to 0, and
        /// OnFallColorTileInGreen wraps it before it reaches the last slot.
        /// </summary>
        private static int myTimerCtr;
        
        /// <summary>
        /// Bundles the four values that moveTile(toX, toY, tileOrdinal, nx) takes: target column,
        /// target row, cube index and grid width.
        /// </summary>
        public struct moveStr
        {
            public int toX;
            public int toY;
            public int tileOrdinal;
            public int nx;
        }
        
        /// <summary>
        /// Matches updateColor, so a timer callback can queue it onto the UI dispatcher with a cube
        /// index.
        /// </summary>
        public delegate void CubeDelegate(int tn);

        /// <summary>
        /// Builds the board for nx columns and ny rows with freshly made brushes. It reads cube
        /// contents and the cursor from MyShisenWindow.myBoard, so that board must already hold the
        /// layout to show.
        /// </summary>
        public Tile(int nx, int ny) {
            InitializeComponent(nx, ny, true);
        }

        /// <summary>
        /// Maps a total cell count to columns and rows and rebuilds the scene. Example: siz 144
        /// matches 8 * 18, giving 18 columns and 8 rows. A count not in the list leaves both
        /// dimensions at 0.
        /// </summary>
        private void InitializeComp(int siz, bool newBrush)
        {
            // notice, odd-numbered dimensions are intentionally not supported
            int h=0, w=0;
            switch (siz)
            {
                case 6 * 14:  // S (x=14, y=6)
                    h = 6;
                    w = 14;
                    break;
                case 8 * 18: // M (x=18, y=8)
                    h = 8;
                    w = 18;
                    break;
                case 12 * 24: // H (x=24, y=12)
                    h = 12;
                    w = 24;
                    break;
                case 14 * 26: // (x=26, y=14)
                    h = 14;
                    w = 26;
                    break;
                case 16 * 30: // G (x=30, y=16)
                    h = 16;
                    w = 30;
                    break;
            }
            InitializeComponent(w, h, newBrush);

        }

        /// <summary>
        /// Number of tile-set bitmaps built into ShisenTS.TileSet, counted before external sets
        /// when built-in sets are on.
        /// </summary>
        private int getDLLts()
        {
            return ShisenTS.TileSet.numberOfBitmap;
        }

        /// <summary>
        /// Order of setup: record size, create the timer ring, pick a tile set, build meshes and
        /// brushes only when newBrush is set, place all cubes, then centre the cursor. The saved
        /// tileSetOrdinal is used when the available sets (built-in ones only when tsON, plus
        /// external ones) number at least that ordinal minus one, raised to 1 if below; otherwise
        /// set 1 is used. Ordinal 1 becomes index 0, the default set. With newBrush false,
        /// DrawSomeModels relies on brushes left from an earlier call. The cursor lands at nx / 2,
        /// ny / 2: 18 by 8 gives column 9, row 4.
        /// </summary>
        private void InitializeComponent(int x, int y, bool newBrush)
        {
            nx = x;
            ny = y;
            myRestoreTimer = new System.Threading.Timer[nx * ny];
            myTimerCtr = 0;

            int defaultTileSet=1;

            if (MyShisenWindow.tsON)
            {
                if (getDLLts() + MyShisenWindow.externalTSCount() >= Properties.Settings.Default.tileSetOrdinal - 1)
                {
                    defaultTileSet = Properties.Settings.Default.tileSetOrdinal;
                    if (defaultTileSet < 1)
                    {
                        defaultTileSet = 1;
                    }
                }
                else
                {
                    defaultTileSet = 1;
                }
            }
            else
            {
                if (MyShisenWindow.externalTSCount() >= Properties.Settings.Default.tileSetOrdinal - 1)
                {
                    defaultTileSet = Properties.Settings.Default.tileSetOrdinal;
                    if (defaultTileSet < 1)
                    {
                        defaultTileSet = 1;
                    }
                }
                else
                {
                    defaultTileSet = 1;
                }
            }

            if (newBrush)
                DrawMeshes(defaultTileSet - 1);

            if (newBrush)
                createBrush(defaultTileSet - 1);


            DrawSomeModels(nx, ny);
            
            MyShisenWindow.myBoard.DisCurs.x = nx / 2;
            MyShisenWindow.myBoard.DisCurs.y = ny / 2;
            moveDisCurs(MyShisenWindow.myBoard.DisCurs.x, MyShisenWindow.myBoard.DisCurs.y, MyShisenWindow.myBoard.x_tiles());
        }

       
        /// <summary>
        /// Sets up cameras and lights, labels the shared faces, creates one tileCube per cell with
        /// its own translate, gives every cube a cloned front face textured from brush, and adds
        /// cubes, cursor and lights to allModels, which becomes the viewport content. Cube data
        /// comes from the saved-game arrays when LoadGame is set, otherwise from the board's
        /// fields.
        /// </summary>
        private void DrawSomeModels(int nx, int ny)
        {

            myViewport.Name = "myViewport";

            // The one visual wrapping allModels; it is attached to myViewport only after the
            // content is complete.
            ModelVisual3D modelVisual = new ModelVisual3D();

            myPCamera.FarPlaneDistance = 59;
            myPCamera.NearPlaneDistance = 1.0;
            // The perspective camera sits 15 units in front of the board plane z = 0, shifted
            // right by 0.20 for the 14-column board and 0.40 otherwise, looking down the negative
            // Z axis with a slight upward tilt.
            myPCamera.Position = new Point3D(nx==14?0.20:0.40, -1, 15);
            myPCamera.LookDirection = new Vector3D(0, 1.2, -15);
            myPCamera.UpDirection = new Vector3D(0.00, 3, 0);

            // the field of view is found by trial and error, because
            // we don't know exactly where the left-most tile will be projected.

            double halfWidth;
            // Extra columns of margin grow with board width: 2 for 14 columns, 3 for 18, 4 for 24,
            // 5 for 26, and 6 for 30 or any other width.
            switch (nx)
            {
                case 14: // small
                    halfWidth = (nx + 2) * x;
                    break;
                case 18 :  // medium (standard)
                    halfWidth = (nx + 3) * x;
                    break;
                case 24: // head
                    halfWidth = (nx + 4) * x;
                    break;
                case 26: // head2
                    halfWidth = (nx + 5) * x;
                    break;
                case 30: // good
                    halfWidth = (nx + 6) * x;
                    break;
                default:
                    // will go past right edge
                    halfWidth = (nx + 6) * x;
                    break;
            }

            // Half the wanted view width divided by the camera distance gives the tangent of half
            // the field of view. Example: nx = 18 gives halfWidth = 21 * 0.310 = 6.51, tan = 0.434,
            // field of view about 47 degrees.
            double tanHalfAngle = halfWidth / myPCamera.Position.Z;

                // Doubles the half angle and converts radians to degrees, the unit
                // PerspectiveCamera.FieldOfView takes. For nx 18 this is about 46.9 degrees.
                myPCamera.FieldOfView = Math.Atan(tanHalfAngle) * 2.0 * 180.0 / Math.PI;

                // for an orthographic camera
                myOCamera.FarPlaneDistance = 29.00;
                myOCamera.NearPlaneDistance = 1.0;
                myOCamera.Position = new Point3D(0.40, 0.40, 15);
                myOCamera.LookDirection = new Vector3D(0, 0, -15);
                myOCamera.UpDirection = new Vector3D(0, 2, 0);
                // The orthographic width reuses the perspective angle in degrees divided by 3.5,
                // so both views scale with board width; for nx 18 it is about 46.9 / 3.5, roughly
                // 13.4 units.
                myOCamera.Width = Math.Atan(tanHalfAngle) * 2.0 * 180.0 / Math.PI / 3.5;


                myDLight.Color = Colors.White;
                // White light pointing right, down and into the board, so it reaches the faces
                // from the upper left front; the white ambient light keeps unlit sides from going
                // black.
                myDLight.Direction = new Vector3D(7, -7, -9);


                myAmbLight.Color = Colors.White;

                // These labels are only on meshes; hit testing reads the label of the
                // GeometryModel3D that was struck, not of its geometry.
                side1Plane.SetValue(name, "side 1 Plane");
                side2Plane.SetValue(name, "side 2 Plane");
                side3Plane.SetValue(name, "side 3 Plane");
                side4Plane.SetValue(name, "side 4 Plane");
                side5Plane.SetValue(name, "side 5 Plane");
                side6Plane.SetValue(name, "side 6 Plane");

                // Every label here contains "Side ", so a left click on a shared face beeps in
                // HTResult. side2's label is replaced by a cube index before each clone is made.
                side1.SetValue(name, "Side 1");
                side2.SetValue(name, "Cube 1  Side 2");
                side3.SetValue(name, "Side 3");
                side4.SetValue(name, "Side 4");
                side5.SetValue(name, "Side 5");
                side6.SetValue(name, "Side 6");

                side2.Geometry = side2Plane;
                side6.Geometry = side6Plane;
                side1.Geometry = side1Plane;
                side3.Geometry = side3Plane;
                side4.Geometry = side4Plane;
                side5.Geometry = side5Plane;


                // Cursor colour with the brush at 40% opacity, so the tile underneath stays
                // visible through the square.
                SolidColorBrush disCursBrush = new SolidColorBrush(Color.FromArgb(255, 255, 0, 255));
                disCursBrush.Opacity = 0.4;
                disCursMaterial = new DiffuseMaterial(disCursBrush);
                disCurs.Material = disCursMaterial;
                // Labelled like a side, so a left-click hit on the cursor square beeps; the tile
                // face behind it is still reported further along the ray.
                disCurs.SetValue(name, "Side 2");
                disCurs.Geometry = disCursPlane;
                disCursModel.Children.Add(disCurs);

                TranslateTransform3D cube1Location;

                // Recreated on every build, so a cube index kept from an earlier, larger board may
                // exceed its length; updateColor checks for that.
                myCubes = new tileCube[nx * ny];

                for (int row = 0; row < ny; row++)
                {
                    for (int col = 0; col < nx; col++)
                    {
                        // From a saved game, each cube takes its stored tile and stored placement,
                        // which may differ from its index; a fresh game puts cube i in cell i with
                        // the board's field value.
                        if (MyShisenWindow.myBoard.LoadGame)
                        {
                            myCubes[row * nx + col] = new tileCube(row * nx + col, MyShisenWindow.myBoard.loadedTileForCubes[row * nx + col]);
                            myCubes[row * nx + col].placement = MyShisenWindow.myBoard.loadedPlacementForCubes[row * nx + col];
                            myCubes[row * nx + col].tile = MyShisenWindow.myBoard.loadedTileForCubes[row * nx + col];
                        }
                        else
                        {
                            myCubes[row * nx + col] = new tileCube(row * nx + col, MyShisenWindow.myBoard.getField(row * nx + col));
                            myCubes[row * nx + col].placement = row * nx + col;
                            myCubes[row * nx + col].tile = MyShisenWindow.myBoard.getField(row * nx + col);
                        }
                        // The translate comes from the loop's column and row, not from placement;
                        // loadBoard later moves loaded cubes to their saved placements.
                        cube1Location = tilePos(col, row);
                        cube1TransformGroup = new Transform3DGroup();
                        cube1TransformGroup.Children.Add(cube1Location);
                        myCubes[row * nx + col].group.Transform = cube1TransformGroup;

                    }

                }
                // Every cube gets the shared back face and sides 3 to 6; only the front face is a
                // clone, so each cube can carry its own texture and index label.
                for (int i = 0; i < nx * ny; i++)
                {


                    myCubes[i].group.Children.Add(side1);

                    // The index text is written to side2 before cloning, so the clone carries it;
                    // HTResult and RightHTResult turn it back into the cube index.
                    side2.SetValue(name, string.Format("{0}", i));
                    // Tile values are 1-based here, so every cell must hold a value from 1 to 45
                    // when the board is built.
                    side2.Material = new DiffuseMaterial(brush[myCubes[i].tile - 1]);
                    // The board is told each index i only for a fresh game; a loaded game keeps
                    // the data it was saved with.
                    if (!MyShisenWindow.myBoard.LoadGame)
                        MyShisenWindow.myBoard.setTileOrdinal(i);

                    // Clone gives each cube an independent front face whose material and label can
                    // change alone, while sides 3 to 6 stay shared references.
                    myCubes[i].side2 = side2.Clone();
                    myCubes[i].side3 = side3;
                    myCubes[i].side4 = side4;
                    myCubes[i].side5 = side5;
                    myCubes[i].side6 = side6;

                    myCubes[i].group.Children.Add(myCubes[i].side2);
                    myCubes[i].group.Children.Add(side3);
                    myCubes[i].group.Children.Add(side4);
                    myCubes[i].group.Children.Add(side5);
                    myCubes[i].group.Children.Add(side6);
                }

                // add the cubes to the model group
                for (int j1 = 0; j1 < ny; j1++)
                {
                    // Cubes are added in row-major order, matching their indices; the cursor model
                    // and the two lights follow, so they always come after the cubes in allModels.
                    for (int j2 = 0; j2 < nx; j2++)
                    {
                        allModels.Children.Add(myCubes[j1 * nx + j2].group);
                    }
                }
                // add the cursor 
                allModels.Children.Add(disCursModel);

                // add lighting
                allModels.Children.Add(myAmbLight);
                allModels.Children.Add(myDLight);


                switchCamera();
                modelVisual.Content = allModels;
                myViewport.Children.Add(modelVisual);

        }

        /// <summary>
        /// Reads suppress3D on each call: on gives the flat orthographic view, off the perspective
        /// one. The camera can be swapped this way without rebuilding the scene.
        /// </summary>
        public void switchCamera()
        {
            if (Properties.Settings.Default.suppress3D)
            {
                myViewport.Camera = myOCamera;
            }
            else
            {
                myViewport.Camera = myPCamera;
            }

        }


        /// <summary>
        /// Builds the left-side colour from four bytes stored per tile set, read in the A, R, G, B
        /// order that Color.FromArgb takes.
        /// </summary>
        private SolidColorBrush getLeftBrush(int tsOrdinal)
        {
            return new SolidColorBrush(Color.FromArgb(ShisenTS.TileSet.TileLeft[tsOrdinal, 0], ShisenTS.TileSet.TileLeft[tsOrdinal, 1], ShisenTS.TileSet.TileLeft[tsOrdinal, 2], ShisenTS.TileSet.TileLeft[tsOrdinal, 3]));
        }

        /// <summary>
        /// Same as getLeftBrush, but from the bottom colour table of the tile set.
        /// </summary>
        private SolidColorBrush getBottomBrush(int tsOrdinal)
        {
            return new SolidColorBrush(Color.FromArgb(ShisenTS.TileSet.bottomARGB[tsOrdinal, 0], ShisenTS.TileSet.bottomARGB[tsOrdinal, 1], ShisenTS.TileSet.bottomARGB[tsOrdinal, 2], ShisenTS.TileSet.bottomARGB[tsOrdinal, 3]));
        }

        /// <summary>
        /// This method creates the meshes of the six cube faces and of the
        /// keyboard cursor, and sets the materials of the sides
        /// </summary>
        private void DrawMeshes(int tsOrdinal)
        {
            // Setup Plane next (back face).
            side1Plane.Positions.Add(new Point3D(-x, -y, -z));
            // Back face in the plane z = -z. Its corners go (-x,-y), (-x,y), (x,y), then (x,y),
            // (x,-y), (-x,-y), which is clockwise seen from the camera, so its outward side faces
            // away from it.
            side1Plane.Positions.Add(new Point3D(-x, y, -z));
            side1Plane.Positions.Add(new Point3D(x, y, -z));
            side1Plane.Positions.Add(new Point3D(x, y, -z));
            side1Plane.Positions.Add(new Point3D(x, -y, -z));
            side1Plane.Positions.Add(new Point3D(-x, -y, -z));

            // Set Triangle Indices
            side1Plane.TriangleIndices.Add(0);
            // Six unshared vertices give indices 0 to 5 in order: triangles (0,1,2) and (3,4,5)
            // together cover the rectangle. Every face below uses the same scheme.
            side1Plane.TriangleIndices.Add(1);
            side1Plane.TriangleIndices.Add(2);
            side1Plane.TriangleIndices.Add(3);
            side1Plane.TriangleIndices.Add(4);
            side1Plane.TriangleIndices.Add(5);

            // Normals
            side1Plane.Normals.Add(new Vector3D(0, 0, -1));
            // Each vertex carries its own normal matching the face direction, so the directional
            // light shades the whole face evenly.
            side1Plane.Normals.Add(new Vector3D(0, 0, -1));
            side1Plane.Normals.Add(new Vector3D(0, 0, -1));
            side1Plane.Normals.Add(new Vector3D(0, 0, -1));
            side1Plane.Normals.Add(new Vector3D(0, 0, -1));
            side1Plane.Normals.Add(new Vector3D(0, 0, -1));

            // Texture Coordinates
            side1Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            side1Plane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            side1Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            side1Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            side1Plane.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            side1Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));


            // Setup Plane next (front face).
            side2Plane.Positions.Add(new Point3D(-x, -y, z));
            // Front face in the plane z = +z, wound counterclockwise as seen from the camera, so
            // it is visible from the front. This is the face cloned and textured per cube.
            side2Plane.Positions.Add(new Point3D(x, -y, z));
            side2Plane.Positions.Add(new Point3D(x, y, z));
            side2Plane.Positions.Add(new Point3D(x, y, z));
            side2Plane.Positions.Add(new Point3D(-x, y, z));
            side2Plane.Positions.Add(new Point3D(-x, -y, z));


            // Set Triangle Indices
            side2Plane.TriangleIndices.Add(0);
            side2Plane.TriangleIndices.Add(1);
            side2Plane.TriangleIndices.Add(2);
            side2Plane.TriangleIndices.Add(3);
            side2Plane.TriangleIndices.Add(4);
            side2Plane.TriangleIndices.Add(5);

            // Normals
            side2Plane.Normals.Add(new Vector3D(0, 0, 1));
            side2Plane.Normals.Add(new Vector3D(0, 0, 1));
            side2Plane.Normals.Add(new Vector3D(0, 0, 1));
            side2Plane.Normals.Add(new Vector3D(0, 0, 1));
            side2Plane.Normals.Add(new Vector3D(0, 0, 1));
            side2Plane.Normals.Add(new Vector3D(0, 0, 1));

            // Texture Coordinates
            side2Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            // Vertex (-x,-y) gets texture point (0,1) and (x,y) gets (1,0); because texture Y
            // grows downward, the top row of the tile image lands at the top of the face.
            side2Plane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            side2Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            side2Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            side2Plane.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            side2Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));

            // Setup Plane next (bottom face).
            side3Plane.Positions.Add(new Point3D(-x, -y, -z));
            // Bottom face in the plane y = -y, joining the lower edges of the back and front
            // faces, with its normal pointing down.
            side3Plane.Positions.Add(new Point3D(x, -y, -z));
            side3Plane.Positions.Add(new Point3D(x, -y, z));
            side3Plane.Positions.Add(new Point3D(x, -y, z));
            side3Plane.Positions.Add(new Point3D(-x, -y, z));
            side3Plane.Positions.Add(new Point3D(-x, -y, -z));


            // Set Triangle Indices
            side3Plane.TriangleIndices.Add(0);
            side3Plane.TriangleIndices.Add(1);
            side3Plane.TriangleIndices.Add(2);
            side3Plane.TriangleIndices.Add(3);
            side3Plane.TriangleIndices.Add(4);
            side3Plane.TriangleIndices.Add(5);

            // Normals
            side3Plane.Normals.Add(new Vector3D(0, -1, 0));
            side3Plane.Normals.Add(new Vector3D(0, -1, 0));
            side3Plane.Normals.Add(new Vector3D(0, -1, 0));
            side3Plane.Normals.Add(new Vector3D(0, -1, 0));
            side3Plane.Normals.Add(new Vector3D(0, -1, 0));
            side3Plane.Normals.Add(new Vector3D(0, -1, 0));

            // Texture Coordinates
            side3Plane.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            side3Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            side3Plane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            side3Plane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            side3Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            side3Plane.TextureCoordinates.Add(new System.Windows.Point(0, 0));


            // Setup Plane next (right face).
            side4Plane.Positions.Add(new Point3D(x, -y, -z));
            // Right face in the plane x = +x, normal pointing right.
            side4Plane.Positions.Add(new Point3D(x, y, -z));
            side4Plane.Positions.Add(new Point3D(x, y, z));
            side4Plane.Positions.Add(new Point3D(x, y, z));
            side4Plane.Positions.Add(new Point3D(x, -y, z));
            side4Plane.Positions.Add(new Point3D(x, -y, -z));


            // Set Triangle Indices
            side4Plane.TriangleIndices.Add(0);
            side4Plane.TriangleIndices.Add(1);
            side4Plane.TriangleIndices.Add(2);
            side4Plane.TriangleIndices.Add(3);
            side4Plane.TriangleIndices.Add(4);
            side4Plane.TriangleIndices.Add(5);

            // Normals
            side4Plane.Normals.Add(new Vector3D(1, 0, 0));
            side4Plane.Normals.Add(new Vector3D(1, 0, 0));
            side4Plane.Normals.Add(new Vector3D(1, 0, 0));
            side4Plane.Normals.Add(new Vector3D(1, 0, 0));
            side4Plane.Normals.Add(new Vector3D(1, 0, 0));
            side4Plane.Normals.Add(new Vector3D(1, 0, 0));

            // Texture Coordinates
            side4Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            side4Plane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            side4Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            side4Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            side4Plane.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            side4Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));


            // Setup Plane next (top face).
            side5Plane.Positions.Add(new Point3D(x, y, -z));
            // Top face in the plane y = +y, normal pointing up.
            side5Plane.Positions.Add(new Point3D(-x, y, -z));
            side5Plane.Positions.Add(new Point3D(-x, y, z));
            side5Plane.Positions.Add(new Point3D(-x, y, z));
            side5Plane.Positions.Add(new Point3D(x, y, z));
            side5Plane.Positions.Add(new Point3D(x, y, -z));


            // Set Triangle Indices
            side5Plane.TriangleIndices.Add(0);
            side5Plane.TriangleIndices.Add(1);
            side5Plane.TriangleIndices.Add(2);
            side5Plane.TriangleIndices.Add(3);
            side5Plane.TriangleIndices.Add(4);
            side5Plane.TriangleIndices.Add(5);

            // Normals
            side5Plane.Normals.Add(new Vector3D(0, 1, 0));
            side5Plane.Normals.Add(new Vector3D(0, 1, 0));
            side5Plane.Normals.Add(new Vector3D(0, 1, 0));
            side5Plane.Normals.Add(new Vector3D(0, 1, 0));
            side5Plane.Normals.Add(new Vector3D(0, 1, 0));
            side5Plane.Normals.Add(new Vector3D(0, 1, 0));

            // Texture Coordinates
            side5Plane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            side5Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            side5Plane.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            side5Plane.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            side5Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            side5Plane.TextureCoordinates.Add(new System.Windows.Point(1, 1));


            // Setup Plane next (left face).
            side6Plane.Positions.Add(new Point3D(-x, y, -z));
            // Left face in the plane x = -x, normal pointing left.
            side6Plane.Positions.Add(new Point3D(-x, -y, -z));
            side6Plane.Positions.Add(new Point3D(-x, -y, z));
            side6Plane.Positions.Add(new Point3D(-x, -y, z));
            side6Plane.Positions.Add(new Point3D(-x, y, z));
            side6Plane.Positions.Add(new Point3D(-x, y, -z));


            // Set Triangle Indices
            side6Plane.TriangleIndices.Add(0);
            side6Plane.TriangleIndices.Add(1);
            side6Plane.TriangleIndices.Add(2);
            side6Plane.TriangleIndices.Add(3);
            side6Plane.TriangleIndices.Add(4);
            side6Plane.TriangleIndices.Add(5);

            // Normals
            side6Plane.Normals.Add(new Vector3D(-1, 0, 0));
            side6Plane.Normals.Add(new Vector3D(-1, 0, 0));
            side6Plane.Normals.Add(new Vector3D(-1, 0, 0));
            side6Plane.Normals.Add(new Vector3D(-1, 0, 0));
            side6Plane.Normals.Add(new Vector3D(-1, 0, 0));
            side6Plane.Normals.Add(new Vector3D(-1, 0, 0));

            // Texture Coordinates
            side6Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            side6Plane.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            side6Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            side6Plane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            side6Plane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            side6Plane.TextureCoordinates.Add(new System.Windows.Point(0, 1));

    
            // Setup Plane for the cursor, slightly in front of the tile face.

            disCursPlane.Positions.Add(new Point3D(-x, -y, z * 1.2));
            // z * 1.2 puts the cursor at 0.18, 0.03 in front of the front face at 0.15, so depth
            // testing does not hide it; markers and links sit further out at z * 1.30 = 0.195.
            disCursPlane.Positions.Add(new Point3D(x, -y, z * 1.2));
            disCursPlane.Positions.Add(new Point3D(x, y, z * 1.2));
            disCursPlane.Positions.Add(new Point3D(x, y, z * 1.2));
            disCursPlane.Positions.Add(new Point3D(-x, y, z * 1.2));
            disCursPlane.Positions.Add(new Point3D(-x, -y, z * 1.2));


            // Set Triangle Indices
            disCursPlane.TriangleIndices.Add(0);
            disCursPlane.TriangleIndices.Add(1);
            disCursPlane.TriangleIndices.Add(2);
            disCursPlane.TriangleIndices.Add(3);
            disCursPlane.TriangleIndices.Add(4);
            disCursPlane.TriangleIndices.Add(5);

            // Normals
            disCursPlane.Normals.Add(new Vector3D(0, 0, 1));
            disCursPlane.Normals.Add(new Vector3D(0, 0, 1));
            disCursPlane.Normals.Add(new Vector3D(0, 0, 1));
            disCursPlane.Normals.Add(new Vector3D(0, 0, 1));
            disCursPlane.Normals.Add(new Vector3D(0, 0, 1));
            disCursPlane.Normals.Add(new Vector3D(0, 0, 1));

            // Texture Coordinates
            disCursPlane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            disCursPlane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            disCursPlane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            disCursPlane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            disCursPlane.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            disCursPlane.TextureCoordinates.Add(new System.Windows.Point(0, 1));


            // make a SolidColorBrush instead of a Texture Brush for Side 1
            SolidColorBrush myYellowBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
            myYellowBrush.Opacity = 1;
            DiffuseMaterial myYellowMaterial = new DiffuseMaterial(myYellowBrush);

            // Index 0 is the default set, with its two side colours written directly; the same
            // pair is repeated in createBrush and in its fallback branches.
            if (tsOrdinal == 0)
            {
                myLeftBrush = new SolidColorBrush(Color.FromArgb(255, 216, 188, 148));
                myBottomBrush = new SolidColorBrush(Color.FromArgb(255, 206, 173, 123));
            }
            else if (MyShisenWindow.tsON)
            {
                // Ordinals past the built-in bitmaps are external sets, numbered from 1 after
                // them; one colour serves both sides, as in createBrush.
                if (tsOrdinal < MyShisenWindow.numberOfBitmaps + 1)
                {
                    myLeftBrush = getLeftBrush(tsOrdinal);
                    myBottomBrush = getBottomBrush(tsOrdinal);
                }
                else
                {
                    // get data from SHISENTS.LST instead
                    int RightColor = ManageTilesetDlg.GetExternalTSdata(tsOrdinal - MyShisenWindow.numberOfBitmaps).RightColor;
                    // RightColor is packed with red in bits 16 to 23, green in 8 to 15 and blue in
                    // 0 to 7; the shifts and byte casts keep the low 8 bits of each. Example:
                    // 0x336699 gives 0x33, 0x66, 0x99.
                    myLeftBrush = new SolidColorBrush(Color.FromArgb(255, (byte)(RightColor >> 16), (byte)(RightColor >> 8), (byte)RightColor));
                    myBottomBrush = myLeftBrush;
                }
            }
            else
            {
                // With built-in sets off, any index other than 0 gets the default colours here,
                // and the local index is reset to 0.
                tsOrdinal = 0;
                myLeftBrush = new SolidColorBrush(Color.FromArgb(255, 216, 188, 148));
                myBottomBrush = new SolidColorBrush(Color.FromArgb(255, 206, 173, 123));
            }

            // material for Side 6
            DiffuseMaterial leftMaterial = new DiffuseMaterial(myLeftBrush);

            // make a SolidColorBrush instead of a Texture Brush for Side 3
            DiffuseMaterial bottomMaterial = new DiffuseMaterial(myBottomBrush);

            // make a SolidColorBrush instead of a Texture Brush for Side 4
            DiffuseMaterial rightMaterial = new DiffuseMaterial(myBottomBrush);

            // make a SolidColorBrush instead of a Texture Brush for Side 5
            DiffuseMaterial topMaterial = new DiffuseMaterial(myLeftBrush);


            // set the materials for the 6 sides
            side2.Material = side2Material;
            // Materials go onto the shared side models, so every cube shows them; the front
            // material is only a placeholder until DrawSomeModels sets a textured one.
            side6.Material = leftMaterial;
            side1.Material = myYellowMaterial;
            side3.Material = bottomMaterial;
            side4.Material = rightMaterial;
            side5.Material = topMaterial;
        }


        /// <summary>
        /// This method checks if a click is on the scene - i.e: Does the
        /// ray from the mouse position hit any objects that have been placed
        /// into the world
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">Arguments</param>
        public void HitTest(object sender, MouseButtonEventArgs args)
        {
            // Retrieve the coordinate of the mouse position.
            System.Windows.Point pt = args.GetPosition(myViewport);
            Point3D p3d = new Point3D(pt.X, pt.Y, 0);
            Vector3D v3d = new Vector3D(pt.X, pt.Y, 10);
            // Perform the hit test on the viewport provided
            PointHitTestParameters ptParams = new PointHitTestParameters(pt);
            RayHitTestParameters rayParams = new RayHitTestParameters(p3d, v3d);
            // The search uses the 2D point parameters. The left button routes hits to HTResult and
            // the right button to RightHTResult; these are separate checks, so both run when both
            // buttons are down.
            if (args.LeftButton == MouseButtonState.Pressed)
                VisualTreeHelper.HitTest(myViewport, null, new HitTestResultCallback(HTResult), ptParams);
            if (args.RightButton == MouseButtonState.Pressed)
                VisualTreeHelper.HitTest(myViewport, null, new HitTestResultCallback(RightHTResult), ptParams);
        }

        /// <summary>
        /// Result of the HitTest
        /// </summary>
        /// <param name="rawresult">rawresult</param>
        /// <returns>Behaviour</returns>
        public HitTestResultBehavior HTResult(HitTestResult rawresult)
        {
            // Retrieve the results of the hit test
            RayHitTestResult rayResult = rawresult as RayHitTestResult;
            // Only ray results that are mesh hits are handled; any other kind of result is passed
            // over and the search continues.
            if (rayResult != null)
            {
                // Retrieve the results of the hit test for the objects
                RayMeshGeometry3DHitTestResult rayMeshResult =
                    rayResult as RayMeshGeometry3DHitTestResult;
                if (rayMeshResult != null)
                {
                    // Retrieve the object that was hit 
                    GeometryModel3D gmod = rayMeshResult.ModelHit as GeometryModel3D;


                    // a side or a marker was hit, not a tile face
                    if (gmod.GetValue(name).ToString().Contains("Side "))
                    {

                        // This beep plays even when suppressBeep is set, unlike the beep on cursor
                        // moves.
                        System.Media.SystemSounds.Beep.Play();
                    }
                    else
                    {
                        try
                        {
                            // Any other label is a cube index written in DrawSomeModels or
                            // showBoard; a label that is not a number raises FormatException,
                            // which is shown in a message box.
                            tileClick(Convert.ToInt32(gmod.GetValue(name).ToString()));
                        }
                        catch (System.FormatException fe)
                        {
                            MessageBox.Show(fe.ToString());
                        }
                    }
                }
            }
            // Continue makes WPF report every model along the ray in turn, so one click can reach
            // the cursor square, a marker frame and the tile face behind them.
            return HitTestResultBehavior.Continue;
        }

        public HitTestResultBehavior RightHTResult(HitTestResult rawresult)
        {
            // Retrieve the results of the hit test
            RayHitTestResult rayResult = rawresult as RayHitTestResult;
            if (rayResult != null)
            {
                // Retrieve the results of the hit test for the objects
                RayMeshGeometry3DHitTestResult rayMeshResult =
                    rayResult as RayMeshGeometry3DHitTestResult;
                if (rayMeshResult != null)
                {
                    // Retrieve the object that was hit 
                    GeometryModel3D gmod = rayMeshResult.ModelHit as GeometryModel3D;
                    try
                    {
                        // No side filter here: a label that is not a number fails Convert.ToInt32
                        // and the empty catch passes it over, so only front faces reach
                        // rightTileClick.
                        rightTileClick(Convert.ToInt32(gmod.GetValue(name).ToString()));
                    }
                    catch
                    {
                    }
                }
            }
            return HitTestResultBehavior.Continue;
        }

        private void tileClick(int Ordinal)
        {
            // OffsetZ of the cube's combined transform is 0 only for a tile resting on the board
            // plane; cubes raised, sunk or hidden are passed over. The board receives the cube's
            // placement, which follows moves, not the cube index.
            if (myCubes[Ordinal].group.Transform.Value.OffsetZ == 0)
            {
                MyShisenWindow.myBoard.leftMouseClicked(myCubes[Ordinal].placement);
            }
        }

        private void rightTileClick(int Ordinal)
        {
            // Same rule as tileClick: only a cube at depth 0 reaches the board's right-click
            // action, again by placement.
            if (myCubes[Ordinal].group.Transform.Value.OffsetZ == 0)
            {
                MyShisenWindow.myBoard.rightMouseClicked(myCubes[Ordinal].placement);
            }
        }

        /// <summary>
        /// Tints the front face green, reverted later by timer, then lifts the cube toward TOONEAR.
        /// With suppress3D it is set there at once and stays; otherwise an auto-reversing animation
        /// takes getDelay() ms out and the same time back to 0. The cell comes from tilePos of the
        /// cube index.
        /// </summary>
        private void upAnimation(int tileNumber, int nx, int ny)
        {
            OnFallColorTileInGreen(tileNumber, null);

            if (Properties.Settings.Default.suppress3D)
            {
                TranslateTransform3D zLocation = tilePos(tileNumber);
                zLocation.OffsetZ = MyShisenWindow.myBoard.TOONEAR;
                cube1TransformGroup = new Transform3DGroup();
                cube1TransformGroup.Children.Add(zLocation);
                myCubes[tileNumber].group.Transform = cube1TransformGroup;

                return;
            }

            DoubleAnimation zAnimation =
        new DoubleAnimation();
            zAnimation.From = 0;
            zAnimation.To = MyShisenWindow.myBoard.TOONEAR;
            zAnimation.Duration = new Duration(
                TimeSpan.FromMilliseconds(MyShisenWindow.myBoard.getDelay()));
            zAnimation.AutoReverse = true;

            TranslateTransform3D zTransform = new TranslateTransform3D();
            zTransform.BeginAnimation(
                TranslateTransform3D.OffsetZProperty, zAnimation);

            cube1TransformGroup = new Transform3DGroup();
            cube1TransformGroup.Children.Add(tilePos(tileNumber));
            cube1TransformGroup.Children.Add(zTransform);
            myCubes[tileNumber].group.Transform = cube1TransformGroup;
        }

        /// <summary>
        /// Splits an index into column and row with nx. Example: on an 18-column board, index 40
        /// gives column 4 and row 2.
        /// </summary>
        public TranslateTransform3D tilePos(int ordinal)
        {
            int col = ordinal % nx;
            int row = ordinal / nx;

            return tilePos(col, row);
        }

        /// <summary>
        /// Cells are 2x wide plus a gap of x / 80, and column 0 sits at -(nx * x) + x. Example: nx
        /// 18 gives column 0 at -5.27 and each further column 0.623875 to the right.
        /// </summary>
        private double offsetX(int col, int row)
        {
            return -(nx * x) + x + col * (2 * x + x / 80);
        }

        private double offsetY(int col, int row)
        {
            // Rows run downward from ny * y + y at row 0, each 2y + y / 80 lower. Example: ny 8
            // puts row 0 at 3.906 with a step of 0.873425.
            return (ny * y) + y - row * (2 * y + y / 80);
        }

        /// <summary>
        /// Translation to the centre of a cell in the board plane z = 0; callers add depth through
        /// OffsetZ or a second translate.
        /// </summary>
        private TranslateTransform3D tilePos(int col, int row)
        {
            return new TranslateTransform3D(
            new Vector3D(offsetX(col, row),
                offsetY(col, row),
                0
            ));
        }

        /// <summary>
        /// Inverts offsetX using the cube's current transform and rounds with Convert.ToInt32,
        /// which rounds halves to even. Example: nx 18 and an offset of -4.02225 give (−4.02225 +
        /// 5.27) / 0.623875 = 2.
        /// </summary>
        private int getColFromOffset(int Ordinal)
        {
            double offsetX = myCubes[Ordinal].group.Transform.Value.OffsetX;
            return Convert.ToInt32((offsetX + nx * x - x) / (2 * x + x / 80));
        }

        /// <summary>
        /// Inverse of offsetY: the distance below row 0, -(offset - ny * y - y), divided by the row
        /// step and rounded to the nearest row.
        /// </summary>
        private int getRowFromOffset(int Ordinal)
        {
            double offsetY = myCubes[Ordinal].group.Transform.Value.OffsetY;
            return Convert.ToInt32(-(offsetY - ny * y - y) / (2 * y + y / 80));
        }

        /// <summary>
        /// Cell number row * nx + col from wherever the cube's transform currently puts it.
        /// </summary>
        private int getPositionFromOffset(int Ordinal)
        {
            return getRowFromOffset(Ordinal) * nx + getColFromOffset(Ordinal);
        }

        /// <summary>
        /// Event handler for falling color transformation.
        /// Changes the tile from its colorful face to green.
        /// Then restores the tile after twice the board delay to its colorful face.
        /// </summary>
        /// <param name="tn"></param>
        /// <param name="args"></param>
        private void OnFallColorTileInGreen(int tn, RoutedEventArgs args)
        {

            // The green ambient colour is combined with the same tile texture, so the image stays
            // visible but tinted.
            DiffuseMaterial cube1Material = new DiffuseMaterial(brush[myCubes[tn].tile - 1]);
            cube1Material.AmbientColor = Color.FromArgb(255, 0, 255, 0);
            myCubes[tn].side2.Material = cube1Material;

            // The ring wraps before the last slot: on an 84-cell board slots 0 to 82 are used,
            // then writing starts over at 0.
            if (myTimerCtr >= nx * ny - 1)
                myTimerCtr = 0;

            // One-shot timer due after 2 * getDelay() ms, with period 0 so it fires once, passing
            // the cube index as state. It runs on a thread-pool thread, hence the thread check in
            // restoreTileColor.
            myRestoreTimer[myTimerCtr++] = new System.Threading.Timer(new TimerCallback(restoreTileColor), tn, MyShisenWindow.myBoard.getDelay() * 2, 0);
        }

        private void restoreTileColor(object tn)
        {
            try
            {
                myCubes[(int)tn].side2.Material.VerifyAccess(); //This verifies we are on the same thread as the UI   
                updateColor((int)tn);
            }
            catch
            {
                // VerifyAccess throws when called off the thread that owns the material, as from a
                // timer callback; the catch then queues updateColor on the UI dispatcher at
                // Background priority.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new CubeDelegate(updateColor), tn);
            }

        }

        /// <summary>
        /// Puts back the white ambient colour on the front face, undoing the green set in
        /// OnFallColorTileInGreen. A restore timer of a larger board that changeSize has replaced
        /// may name a cube that no longer exists; it is passed over.
        /// </summary>
        private void updateColor(int tn)
        {
            if (tn >= myCubes.Length)
                return;
            // White ambient colour with the texture gives the normal look. It takes the current
            // brush, so a tile-set change made meanwhile shows here too.
            DiffuseMaterial cube1Material = new DiffuseMaterial(brush[myCubes[tn].tile - 1]);
            cube1Material.AmbientColor = Color.FromArgb(255, 255, 255, 255);
            myCubes[tn].side2.Material = cube1Material;
        }

        /// <summary>
        /// Toggles a coloured square frame on a cell. The first call creates the list head; a call
        /// for the head's own cell removes the head from the scene; any other cell is appended as a
        /// new marker, even if that cell is already further down the list.
        /// </summary>
        public void setSquareMarker(byte A, byte R, byte G, byte B, int ordinal)
        {
            if (firstMarker == null)
            {
                firstMarker = new redMarker(ordinal);
                firstMarker.group = oneMarker(A, R, G, B, ordinal);
                allModels.Children.Add(firstMarker.group);
            }
            else
            {
                if (firstMarker.ordinal == ordinal)
                {
                    // remove the marker from here
                    allModels.Children.Remove(firstMarker.group);
                    // dispose returns the node after the head, or null, which becomes the new
                    // head; the remaining markers stay in the scene.
                    firstMarker = firstMarker.dispose(firstMarker);
                }
                else
                {
                    // append this marker to the linked list
                    redMarker Marker = new redMarker(ordinal);
                    Marker.group = oneMarker(A, R, G, B, ordinal);
                    allModels.Children.Add(Marker.group);
                    firstMarker.add(Marker);
                }

            }
        }

        /// <summary>
        /// Removes the given marker's frame from the scene and returns the marker after it, or null
        /// when there is none or the marker itself is null.
        /// </summary>
        public redMarker resetSquareMarker(redMarker Marker, int ordinal)
        {
            if (Marker != null)
            {
                allModels.Children.Remove(Marker.group);
                Marker = Marker.dispose(Marker);
                return Marker;
            }
            return null;
        }

        /// <summary>
        /// Bitmap of the built-in set at this index; getX and getY give that set's tile width and
        /// height in pixels.
        /// </summary>
        private Bitmap getBitmap(int Ordinal)
        {
            return ShisenTS.TileSet.getfromOrdinal(Ordinal);
        }

        private int getX(int Ordinal)
        {
            return ShisenTS.TileSet.tileX[Ordinal];
        }

        private int getY(int Ordinal)
        {
            return ShisenTS.TileSet.tileY[Ordinal];
        }

        /// <summary>
        /// Win32 GDI call that frees the HBITMAP created by GetHbitmap in createBrush.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Loads the image and side colours for a tile-set index, then cuts 45 face images from it.
        /// Index 0 and every fallback use the embedded default bitmap with 48 by 60 pixel tiles;
        /// built-in sets take image, size and colours from ShisenTS.TileSet; external sets take
        /// file name, tile size and RightColor from the external list data. Results land in brush,
        /// myLeftBrush and myBottomBrush, which changeTileSet then applies to the cubes.
        /// </summary>
        public void createBrush(int tilesetOrdinal)
        {
            int tileWidth, tileHeight;

            if (tilesetOrdinal == 0)
            {
                // original (default)
                    myLeftBrush = new SolidColorBrush(Color.FromArgb(255, 216, 188, 148));
                    myBottomBrush = new SolidColorBrush(Color.FromArgb(255, 206, 173, 123));
                    resourceBitmap = Properties.Resources.B18_256W;
                    tileWidth = 48;
                    tileHeight = 60;
            }
            else if (MyShisenWindow.tsON)
            {
                // With built-in sets on, indices 1 to numberOfBitmaps are built-in; a higher index
                // minus numberOfBitmaps gives the external set number, starting at 1.
                if (tilesetOrdinal < MyShisenWindow.numberOfBitmaps + 1)
                {
                        myLeftBrush = getLeftBrush(tilesetOrdinal);
                        myBottomBrush = getBottomBrush(tilesetOrdinal);
                        resourceBitmap = getBitmap(tilesetOrdinal);
                        tileWidth = getX(tilesetOrdinal);
                        tileHeight = getY(tilesetOrdinal);
                }
                else
                {
                    if (MyShisenWindow.externalTSCount() != 0)
                    {
                        // external tileset
                        // get data from SHISENTS.LST instead
                        MyShisenWindow.externalTileSet = ManageTilesetDlg.GetExternalTSdata(tilesetOrdinal - MyShisenWindow.numberOfBitmaps);
                        tileHeight = MyShisenWindow.externalTileSet.TileHeight;
                        tileWidth = MyShisenWindow.externalTileSet.TileWidth;
                        // RightColor is masked and shifted into red, green and blue; each mask
                        // keeps the value within 0 to 255, so Convert.ToByte accepts it.
                        byte Red = Convert.ToByte((MyShisenWindow.externalTileSet.RightColor & 0xFF0000) >> 16);
                        byte Green = Convert.ToByte((MyShisenWindow.externalTileSet.RightColor & 0xFF00) >> 8);
                        byte Blue = Convert.ToByte(MyShisenWindow.externalTileSet.RightColor & 0xFF);
                        myLeftBrush = new SolidColorBrush(Color.FromArgb(255, Red, Green, Blue));
                        myBottomBrush = myLeftBrush;
                        string strTileSetFilename = MyShisenWindow.externalTileSet.FileName;
                        // The file image is copied into a new Bitmap and then disposed, which
                        // releases the file that Image.FromFile keeps open while the image lives.
                        System.Drawing.Image temptilesetimage = System.Drawing.Image.FromFile(strTileSetFilename);
                        resourceBitmap = new Bitmap(temptilesetimage);
                        temptilesetimage.Dispose();
                    }
                    else
                    {
                        // With no external sets available, an index past the built-in ones falls
                        // back to the default set.
                        tilesetOrdinal = 0;
                        myLeftBrush = new SolidColorBrush(Color.FromArgb(255, 216, 188, 148));
                        myBottomBrush = new SolidColorBrush(Color.FromArgb(255, 206, 173, 123));
                        resourceBitmap = Properties.Resources.B18_256W;
                        tileWidth = 48;
                        tileHeight = 60;
                    }
                }
            }
            else if (MyShisenWindow.externalTSCount() != 0)
            {
                // external tileset
                // get data from SHISENTS.LST instead
                MyShisenWindow.externalTileSet = ManageTilesetDlg.GetExternalTSdata(tilesetOrdinal);
                // With built-in sets off, the index goes to the external list as it is, without
                // subtracting a built-in count.
                tileHeight = MyShisenWindow.externalTileSet.TileHeight;
                tileWidth = MyShisenWindow.externalTileSet.TileWidth;
                byte Red = Convert.ToByte((MyShisenWindow.externalTileSet.RightColor & 0xFF0000) >> 16);
                byte Green = Convert.ToByte((MyShisenWindow.externalTileSet.RightColor & 0xFF00) >> 8);
                byte Blue = Convert.ToByte(MyShisenWindow.externalTileSet.RightColor & 0xFF);
                myLeftBrush = new SolidColorBrush(Color.FromArgb(255, Red, Green, Blue));
                myBottomBrush = myLeftBrush;
                string strTileSetFilename = MyShisenWindow.externalTileSet.FileName;
                System.Drawing.Image temptilesetimage = System.Drawing.Image.FromFile(strTileSetFilename);
                resourceBitmap = new Bitmap(temptilesetimage);
                temptilesetimage.Dispose();
            }
            else
            {
                // Built-in sets off and no external sets: the default set is used.
                tilesetOrdinal = 0;
                myLeftBrush = new SolidColorBrush(Color.FromArgb(255, 216, 188, 148));
                myBottomBrush = new SolidColorBrush(Color.FromArgb(255, 206, 173, 123));
                resourceBitmap = Properties.Resources.B18_256W;
                tileWidth = 48;
                tileHeight = 60;
            }


            // GetHbitmap creates a GDI handle; it is deleted once the bitmap source has copied it.
            IntPtr ip = resourceBitmap.GetHbitmap();  // get bitmap from resources
            // The source rectangle covers the whole bitmap, so every tile in the image is
            // available for cropping.
            System.Windows.Int32Rect sourceRect = new System.Windows.Int32Rect(0, 0, resourceBitmap.Width, resourceBitmap.Height);

            bi = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, sourceRect,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(ip);


            // cut the tile set bitmap into the single tile faces
            for (int row = 0; row < 9; row++)
            {
                for (int column = 0; column < 5; column++)
                {

                    // Local x and y here are pixel positions and hide the cube-size fields. Faces
                    // sit in a 9 by 5 grid with a 1-pixel gap after each; the loop variable row
                    // gives the horizontal start 1 + row * (w + 1) and column the vertical start
                    // column * (h + 1). For 48 by 60 tiles, row 2 and column 3 start at x 99 and y
                    // 183.
                    int x = 1 + row + row * tileWidth;
                    int y = column + column * tileHeight;

                    CroppedBitmap cb = new CroppedBitmap();
                    cb.BeginInit();
                    cb.Source = bi;
                    cb.SourceRect = new Int32Rect(x, y, tileWidth, tileHeight);
                    cb.EndInit();

                    ImageBrush ib = new ImageBrush();
                    ib.ImageSource = cb;

                    // The index is 9 * column + row, numbering faces left to right along each
                    // image row: row 2 and column 3 give brush[29], used by tile value 30.
                    brush[9 * column + row] = ib;

                }
            }
        }

        /// <summary>
        /// Rebuilds brushes for the new set, gives every cube's front face a new textured material
        /// and reapplies the side colours, removing and re-adding each face to its group around the
        /// change.
        /// </summary>
        public void changeTileSet(int Ordinal)
        {
            createBrush(Ordinal);

            DiffuseMaterial leftMaterial = new DiffuseMaterial(myLeftBrush);

            DiffuseMaterial bottomMaterial = new DiffuseMaterial(myBottomBrush);

            // The loop runs over the board's current x_tiles() * y_tiles(), which must match the
            // number of cubes built.
            for (int i = 0; i < MyShisenWindow.myBoard.x_tiles() * MyShisenWindow.myBoard.y_tiles(); i++)
            {
                // Front faces get a plain textured material, so a pending green tint is replaced
                // here; the restore timer later sets the white version as well.
                myCubes[i].side2.Material = new DiffuseMaterial(brush[myCubes[i].tile - 1]);
                myCubes[i].group.Children.Remove(myCubes[i].side2);
                myCubes[i].group.Children.Add(myCubes[i].side2);

                // set the materials for the 6 sides
                myCubes[i].side3.Material = bottomMaterial;
                myCubes[i].side4.Material = bottomMaterial;
                myCubes[i].side5.Material = leftMaterial;
                myCubes[i].side6.Material = leftMaterial;

                myCubes[i].group.Children.Remove(myCubes[i].side3);
                myCubes[i].group.Children.Add(myCubes[i].side3);

                myCubes[i].group.Children.Remove(myCubes[i].side4);
                myCubes[i].group.Children.Add(myCubes[i].side4);

                myCubes[i].group.Children.Remove(myCubes[i].side5);
                myCubes[i].group.Children.Add(myCubes[i].side5);

                myCubes[i].group.Children.Remove(myCubes[i].side6);
                myCubes[i].group.Children.Add(myCubes[i].side6);
            }

            // fix cursor
            disCursModel.Children.Remove(disCurs);
            // The cursor gets the same translucent material as in DrawSomeModels, detached and
            // re-added around the change like the cube faces.
            SolidColorBrush disCursBrush = new SolidColorBrush(Color.FromArgb(255, 255, 0, 255));
            disCursBrush.Opacity = 0.4;
            disCursMaterial = new DiffuseMaterial(disCursBrush);
            disCurs.Material = disCursMaterial;
            disCursModel.Children.Add(disCurs);
        }

        /// <summary>
        /// Redraws every cube at its own index: it refreshes front labels and textures and drops
        /// each cube from TOONEAR to the board plane over getDelay() ms.
        /// </summary>
        public void showBoard(bool addPlacement)
        {
            for (int i = 0; i < MyShisenWindow.myBoard.x_tiles() * MyShisenWindow.myBoard.y_tiles(); i++)
            {
                // Without undo history and with addPlacement false, cubes keep their current
                // placement and tile; only faces and positions are refreshed.
                if (MyShisenWindow.myBoard.canUndo() || addPlacement)
                {
                    myCubes[i].placement = i;
                    myCubes[i].tile = MyShisenWindow.myBoard.getField(i);
                }

                // The label is rewritten from the index, matching what HTResult and RightHTResult
                // parse.
                myCubes[i].side2.SetValue(name, string.Format("{0}", i));
                myCubes[i].side2.Material = new DiffuseMaterial(brush[myCubes[i].tile - 1]);
                myCubes[i].group.Children.Remove(myCubes[i].side2);
                myCubes[i].group.Children.Add(myCubes[i].side2);

                TranslateTransform3D cube1Location = tilePos(i);
                cube1TransformGroup = new Transform3DGroup();
                cube1TransformGroup.Children.Add(cube1Location);
                myCubes[i].group.Transform = cube1TransformGroup;


                // Depth animates in its own TranslateTransform3D added after the cell translate,
                // so only depth changes while the cell position stays fixed.
                DoubleAnimation zAnimation =
                            new DoubleAnimation();
                zAnimation.From = MyShisenWindow.myBoard.TOONEAR;
                zAnimation.To = 0;
                zAnimation.Duration = new Duration(
                    TimeSpan.FromMilliseconds(MyShisenWindow.myBoard.getDelay()));

                TranslateTransform3D zTransform = new TranslateTransform3D();
                zTransform.BeginAnimation(
                    TranslateTransform3D.OffsetZProperty, zAnimation);

                cube1TransformGroup = new Transform3DGroup();
                cube1TransformGroup.Children.Add(tilePos(i));
                cube1TransformGroup.Children.Add(zTransform);
                myCubes[i].group.Transform = cube1TransformGroup;

            }
        }

        /// <summary>
        /// Tears down the scene and rebuilds it for xx columns and yy rows: markers dropped, cube
        /// groups and lights removed, a new game started, both collections cleared, then
        /// InitializeComponent without new brushes. The cursor is shown only when the mouseKeyboard
        /// setting is on.
        /// </summary>
        public void changeSize(int xx, int yy)
        {
            firstMarker = null;
            // The loop uses the old nx and ny, which InitializeComponent only replaces afterwards.
            for (int i = 0; i < ny; i++)
            {
                for (int j1 = 0; j1 < nx; j1++)
                {
                    allModels.Children.Remove(myCubes[i * nx + j1].group);
                }
            }
            // The new game is started before the rebuild, and DrawSomeModels reads the board's
            // fields, so the new cubes show the new game's layout.
            MyShisenWindow.myBoard.newGame();

            allModels.Children.Remove(myAmbLight);
            allModels.Children.Remove(myDLight);

            myViewport.Children.Clear();
            allModels.Children.Clear();

            InitializeComponent(xx, yy, false);
            if (Properties.Settings.Default.mouseKeyboard)
            {
                showDisCurs(true);
            }
            else
            {
                showDisCurs(false);
            }

        }

        /// <summary>
        /// Sends both tiles of a matched pair away through removeTile; both arguments are cube
        /// indices.
        /// </summary>
        public void tileMadeMove(int tile1, int tile2)
        {
            removeTile(tile1);
            removeTile(tile2);
        }

        /// <summary>
        /// With suppress3D the cube is set straight at TOONEAR; otherwise it animates from depth 0
        /// over getDelay() ms, placed at its current placement. Either way its depth ends non-zero,
        /// so later clicks on it are passed over.
        /// </summary>
        public void removeTile(int Ordinal)
        {
            if (Properties.Settings.Default.suppress3D)
            {
                TranslateTransform3D zLocation = tilePos(Ordinal);
                zLocation.OffsetZ = MyShisenWindow.myBoard.TOONEAR;
                cube1TransformGroup = new Transform3DGroup();
                cube1TransformGroup.Children.Add(zLocation);
                myCubes[Ordinal].group.Transform = cube1TransformGroup;

                return;
            }
            DoubleAnimation zAnimation =
                        new DoubleAnimation();
            zAnimation.From = 0;
            // Gravity picks TOOFAR, otherwise TOONEAR; restoreTile makes the same choice for its
            // start depth, so a removal and its undo mirror each other.
            if (MyShisenWindow.myBoard.gravityFlag())
            {
                zAnimation.To = MyShisenWindow.myBoard.TOOFAR;
            }
            else
            {
                zAnimation.To = MyShisenWindow.myBoard.TOONEAR;
            }
            zAnimation.Duration = new Duration(
                TimeSpan.FromMilliseconds(MyShisenWindow.myBoard.getDelay()));

            TranslateTransform3D zTransform = new TranslateTransform3D();
            zTransform.BeginAnimation(
                TranslateTransform3D.OffsetZProperty, zAnimation);

            cube1TransformGroup = new Transform3DGroup();
            cube1TransformGroup.Children.Add(tilePos(myCubes[Ordinal].placement));
            cube1TransformGroup.Children.Add(zTransform);
            myCubes[Ordinal].group.Transform = cube1TransformGroup;
        }

        /// <summary>
        /// Builds the overlay for one connection: a marker on the second end, a marker on the first
        /// end only when no square-marker list exists, and up to three translucent segments along
        /// linkPath. linkPath needs at least four entries; with points 0 and 1 set and point 2
        /// marked -2, one segment is drawn.
        /// </summary>
        public Model3DGroup oneLink(Board.Link lnk)
        {
            Model3DGroup allLinksGroup = new Model3DGroup();
            allLinksGroup.Children.Add(oneMarker(255, 255, 0, 0, lnk.y2 * MyShisenWindow.myBoard.x_tiles() + lnk.x2));
            if (firstMarker == null)
            {
                allLinksGroup.Children.Add(oneMarker(255, 255, 0, 0, lnk.y1 * MyShisenWindow.myBoard.x_tiles() + lnk.x1));
            }

            Point3D startPoint3D = new Point3D();
            Point3D chkPoint3D = new Point3D();
            Point3D endPoint3D = new Point3D();
            Point3D fourthPoint3D = new Point3D();
            int j = 0;
            // Each segment reaches x / divider = 0.0775 to each side of the line between cell
            // centres.
            int divider = 4;
            GeometryModel3D[] cube1CellGeometryModel = new GeometryModel3D[4];
            MeshGeometry3D[] cube1TriangleMesh = new MeshGeometry3D[4];
            // Link geometry sits at z * 1.30, in front of faces and cursor and level with the
            // marker frames.
            startPoint3D.Z = z * 1.30;
            endPoint3D.Z = z * 1.30;
            chkPoint3D.Z = z * 1.30;
            fourthPoint3D.Z = z * 1.30;

            // make a SolidColorBrush instead of a Texture Brush
            SolidColorBrush myRedBrush = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));

            // With animatedLinks the colour swings from yellow to red and back, each way taking
            // half the delay, repeating forever.
            if (Properties.Settings.Default.animatedLinks)
            {
                ColorAnimation colorAnimation = new ColorAnimation();
                colorAnimation.From = Colors.Yellow;
                colorAnimation.To = Color.FromArgb(255, 255, 0, 0);
                colorAnimation.Duration = new Duration(
           TimeSpan.FromMilliseconds(MyShisenWindow.myBoard.getDelay() / 2));
                colorAnimation.AutoReverse = true;
                colorAnimation.RepeatBehavior = RepeatBehavior.Forever;
                myRedBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }

            myRedBrush.Opacity = 0.7;
            DiffuseMaterial myRedMaterial = new DiffuseMaterial(myRedBrush);

            while (j < 3)
            {
                // An x of -2 marks the end of the path, so the loop stops before building a
                // segment to a point that is not set.
                if (lnk.linkPath[j + 1].x == -2)
                    break;

                startPoint3D.X = offsetX(lnk.linkPath[j].x, lnk.linkPath[j].y);
                startPoint3D.Y = offsetY(lnk.linkPath[j].x, lnk.linkPath[j].y);
                endPoint3D.X = offsetX(lnk.linkPath[j + 1].x, lnk.linkPath[j + 1].y);
                endPoint3D.Y = offsetY(lnk.linkPath[j + 1].x, lnk.linkPath[j + 1].y);



                // For every direction the four corners are the two centres pushed sideways by x /
                // divider, and the end is pushed the same amount further along the line, so
                // consecutive segments overlap at the turns.
                if (startPoint3D.X == endPoint3D.X)
                {
                    if (startPoint3D.Y < endPoint3D.Y)
                    {
                        chkPoint3D.X = startPoint3D.X;
                        chkPoint3D.Y = startPoint3D.Y;
                        startPoint3D.X -= x / divider;
                        chkPoint3D.X += x / divider;

                        fourthPoint3D.X = endPoint3D.X;
                        fourthPoint3D.Y = endPoint3D.Y;
                        endPoint3D.X += x / divider;
                        endPoint3D.Y += x / divider;

                        fourthPoint3D.X -= x / divider;
                        fourthPoint3D.Y += x / divider;
                    }
                    else
                    {
                        fourthPoint3D.X = startPoint3D.X;
                        fourthPoint3D.Y = startPoint3D.Y;
                        startPoint3D.X -= x / divider;
                        fourthPoint3D.X += x / divider;

                        chkPoint3D.X = endPoint3D.X;
                        chkPoint3D.Y = endPoint3D.Y;
                        chkPoint3D.Y -= x / divider;
                        endPoint3D.X += x / divider;
                        endPoint3D.Y -= x / divider;
                        chkPoint3D.X -= x / divider;
                    }
                }
                else if (endPoint3D.X > startPoint3D.X)
                {
                    fourthPoint3D.X = startPoint3D.X;
                    fourthPoint3D.Y = startPoint3D.Y;
                    startPoint3D.Y -= x / divider;
                    fourthPoint3D.Y += x / divider;

                    chkPoint3D.X = endPoint3D.X;
                    chkPoint3D.X += x / divider;
                    chkPoint3D.Y = endPoint3D.Y;
                    chkPoint3D.Y -= x / divider;
                    endPoint3D.Y += x / divider;
                    endPoint3D.X += x / divider;
                }
                else
                {
                    fourthPoint3D.X = startPoint3D.X;
                    fourthPoint3D.Y = startPoint3D.Y;
                    startPoint3D.Y += x / divider;
                    fourthPoint3D.Y -= x / divider;

                    chkPoint3D.X = endPoint3D.X;
                    chkPoint3D.Y = endPoint3D.Y;
                    chkPoint3D.X -= x / divider;
                    chkPoint3D.Y += x / divider;

                    endPoint3D.Y -= x / divider;
                    endPoint3D.X -= x / divider;
                }

                // Corners go start, chk, end, then end, fourth, start, giving two triangles over
                // the same quadrilateral.
                cube1TriangleMesh[j] = new MeshGeometry3D();
                cube1TriangleMesh[j].Positions.Add(startPoint3D);
                cube1TriangleMesh[j].Positions.Add(chkPoint3D);
                cube1TriangleMesh[j].Positions.Add(endPoint3D);
                cube1TriangleMesh[j].Positions.Add(endPoint3D);
                cube1TriangleMesh[j].Positions.Add(fourthPoint3D);
                cube1TriangleMesh[j].Positions.Add(startPoint3D);

                // Set Triangle Indices
                cube1TriangleMesh[j].TriangleIndices.Add(0);
                cube1TriangleMesh[j].TriangleIndices.Add(1);
                cube1TriangleMesh[j].TriangleIndices.Add(2);
                cube1TriangleMesh[j].TriangleIndices.Add(3);
                cube1TriangleMesh[j].TriangleIndices.Add(4);
                cube1TriangleMesh[j].TriangleIndices.Add(5);

                // Normals
                cube1TriangleMesh[j].Normals.Add(new Vector3D(0, 0, 1));
                cube1TriangleMesh[j].Normals.Add(new Vector3D(0, 0, 1));
                cube1TriangleMesh[j].Normals.Add(new Vector3D(0, 0, 1));
                cube1TriangleMesh[j].Normals.Add(new Vector3D(0, 0, 1));
                cube1TriangleMesh[j].Normals.Add(new Vector3D(0, 0, 1));
                cube1TriangleMesh[j].Normals.Add(new Vector3D(0, 0, 1));

                // Texture Coordinates
                cube1TriangleMesh[j].TextureCoordinates.Add(new System.Windows.Point(0, 0));
                cube1TriangleMesh[j].TextureCoordinates.Add(new System.Windows.Point(1, 0));
                cube1TriangleMesh[j].TextureCoordinates.Add(new System.Windows.Point(1, 1));
                cube1TriangleMesh[j].TextureCoordinates.Add(new System.Windows.Point(1, 1));
                cube1TriangleMesh[j].TextureCoordinates.Add(new System.Windows.Point(0, 1));
                cube1TriangleMesh[j].TextureCoordinates.Add(new System.Windows.Point(0, 0));

                // Sets the actual triangle coordinates and assigns the material

                cube1CellGeometryModel[j] = new GeometryModel3D();
                cube1CellGeometryModel[j].Material = myRedMaterial;
                cube1CellGeometryModel[j].Geometry = cube1TriangleMesh[j];
                // Labelled as a side, so clicking a link segment beeps rather than selecting a
                // tile.
                cube1CellGeometryModel[j].SetValue(name, "Side ?");
                allLinksGroup.Children.Add(cube1CellGeometryModel[j]);




                j++;
            }
            return allLinksGroup;
        }

        /// <summary>
        /// Adds the group to the scene, creating an empty one when given null, and returns what was
        /// added so the caller can pass it to hideLink later.
        /// </summary>
        public Model3DGroup showLink(Model3DGroup grp)
        {
            if (grp == null)
            {
                grp = new Model3DGroup();
            }

            allModels.Children.Add(grp);
            return grp;
        }

        /// <summary>
        /// Removes the group from the scene and empties it; the empty catch swallows any error from
        /// clearing.
        /// </summary>
        public void hideLink(Model3DGroup grp)
        {
            allModels.Children.Remove(grp);
            try
            {
                grp.Children.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a square frame for one cell from four bars at z * 1.30. The left and right bars
        /// are full height and x / 3 wide, one sixth of the cell width; the top and bottom bars
        /// fill the gap between them and are one sixth of the height. The group is moved to the
        /// cell with tilePos of MyShisenWindow.myTile.
        /// </summary>
        public Model3DGroup oneMarker(byte A, byte R, byte G, byte B, int ordinal)
        {
            Model3DGroup allMarkerGroup = new Model3DGroup();

            GeometryModel3D myMarker = new GeometryModel3D();
            GeometryModel3D myMarker1 = new GeometryModel3D();
            GeometryModel3D myMarker2 = new GeometryModel3D();
            GeometryModel3D myMarker3 = new GeometryModel3D();

            MeshGeometry3D sideMarkerPlane = new MeshGeometry3D();
            MeshGeometry3D sideMarkerPlane1 = new MeshGeometry3D();
            MeshGeometry3D sideMarkerPlane2 = new MeshGeometry3D();
            MeshGeometry3D sideMarkerPlane3 = new MeshGeometry3D();



            // make a SolidColorBrush instead of a Texture Brush
            SolidColorBrush myRedBrush = new SolidColorBrush(Color.FromArgb(A, R, G, B));

            if (Properties.Settings.Default.animatedLinks)
            {
                ColorAnimation colorAnimation = new ColorAnimation();
                colorAnimation.From = Colors.Yellow;
                colorAnimation.To = Color.FromArgb(A, R, G, B);
                colorAnimation.Duration = new Duration(
           TimeSpan.FromMilliseconds(MyShisenWindow.myBoard.getDelay() / 2));
                colorAnimation.AutoReverse = true;
                colorAnimation.RepeatBehavior = RepeatBehavior.Forever;
                myRedBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }

            // At 70% opacity the tile shows through the frame; the colour comes from the A, R, G,
            // B arguments, so callers choose it.
            myRedBrush.Opacity = 0.7;
            DiffuseMaterial myRedMaterial = new DiffuseMaterial(myRedBrush);

            // left bar of the marker
            sideMarkerPlane.Positions.Add(new Point3D(-x, -y, z * 1.30));
            sideMarkerPlane.Positions.Add(new Point3D(-x * 2 / 3, -y, z * 1.30));
            sideMarkerPlane.Positions.Add(new Point3D(-x * 2 / 3, y, z * 1.30));
            sideMarkerPlane.Positions.Add(new Point3D(-x * 2 / 3, y, z * 1.30));
            sideMarkerPlane.Positions.Add(new Point3D(-x, y, z * 1.30));
            sideMarkerPlane.Positions.Add(new Point3D(-x, -y, z * 1.30));

            sideMarkerPlane.TriangleIndices.Add(0);
            sideMarkerPlane.TriangleIndices.Add(1);
            sideMarkerPlane.TriangleIndices.Add(2);
            sideMarkerPlane.TriangleIndices.Add(3);
            sideMarkerPlane.TriangleIndices.Add(4);
            sideMarkerPlane.TriangleIndices.Add(5);

            // Normals
            sideMarkerPlane.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane.Normals.Add(new Vector3D(0, 0, 1));

            // Texture Coordinates
            sideMarkerPlane.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            sideMarkerPlane.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            sideMarkerPlane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            sideMarkerPlane.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            sideMarkerPlane.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            sideMarkerPlane.TextureCoordinates.Add(new System.Windows.Point(0, 0));



            // top bar of the marker
            sideMarkerPlane1.Positions.Add(new Point3D(-x * 2 / 3, y * 2 / 3, z * 1.30));
            sideMarkerPlane1.Positions.Add(new Point3D(x * 2 / 3, y * 2 / 3, z * 1.30));
            sideMarkerPlane1.Positions.Add(new Point3D(x * 2 / 3, y, z * 1.30));
            sideMarkerPlane1.Positions.Add(new Point3D(x * 2 / 3, y, z * 1.30));
            sideMarkerPlane1.Positions.Add(new Point3D(-x * 2 / 3, y, z * 1.30));
            sideMarkerPlane1.Positions.Add(new Point3D(-x * 2 / 3, y * 2 / 3, z * 1.30));

            // Set Triangle Indices
            sideMarkerPlane1.TriangleIndices.Add(0);
            sideMarkerPlane1.TriangleIndices.Add(1);
            sideMarkerPlane1.TriangleIndices.Add(2);
            sideMarkerPlane1.TriangleIndices.Add(3);
            sideMarkerPlane1.TriangleIndices.Add(4);
            sideMarkerPlane1.TriangleIndices.Add(5);

            // Normals
            sideMarkerPlane1.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane1.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane1.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane1.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane1.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane1.Normals.Add(new Vector3D(0, 0, 1));

            // Texture Coordinates
            sideMarkerPlane1.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            sideMarkerPlane1.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            sideMarkerPlane1.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            sideMarkerPlane1.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            sideMarkerPlane1.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            sideMarkerPlane1.TextureCoordinates.Add(new System.Windows.Point(0, 0));

            // bottom bar of the marker
            sideMarkerPlane2.Positions.Add(new Point3D(-x * 2 / 3, -y, z * 1.30));
            sideMarkerPlane2.Positions.Add(new Point3D(x * 2 / 3, -y, z * 1.30));
            sideMarkerPlane2.Positions.Add(new Point3D(x * 2 / 3, -y * 2 / 3, z * 1.30));
            sideMarkerPlane2.Positions.Add(new Point3D(x * 2 / 3, -y * 2 / 3, z * 1.30));
            sideMarkerPlane2.Positions.Add(new Point3D(-x * 2 / 3, -y * 2 / 3, z * 1.30));
            sideMarkerPlane2.Positions.Add(new Point3D(-x * 2 / 3, -y, z * 1.30));

            sideMarkerPlane2.TriangleIndices.Add(0);
            sideMarkerPlane2.TriangleIndices.Add(1);
            sideMarkerPlane2.TriangleIndices.Add(2);
            sideMarkerPlane2.TriangleIndices.Add(3);
            sideMarkerPlane2.TriangleIndices.Add(4);
            sideMarkerPlane2.TriangleIndices.Add(5);

            // Normals
            sideMarkerPlane2.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane2.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane2.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane2.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane2.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane2.Normals.Add(new Vector3D(0, 0, 1));

            // Texture Coordinates
            sideMarkerPlane2.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            sideMarkerPlane2.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            sideMarkerPlane2.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            sideMarkerPlane2.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            sideMarkerPlane2.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            sideMarkerPlane2.TextureCoordinates.Add(new System.Windows.Point(0, 0));



            // right bar of the marker
            sideMarkerPlane3.Positions.Add(new Point3D(x * 2 / 3, -y, z * 1.30));
            sideMarkerPlane3.Positions.Add(new Point3D(x, -y, z * 1.30));
            sideMarkerPlane3.Positions.Add(new Point3D(x, y, z * 1.30));
            sideMarkerPlane3.Positions.Add(new Point3D(x, y, z * 1.30));
            sideMarkerPlane3.Positions.Add(new Point3D(x * 2 / 3, y, z * 1.30));
            sideMarkerPlane3.Positions.Add(new Point3D(x * 2 / 3, -y, z * 1.30));

            sideMarkerPlane3.TriangleIndices.Add(0);
            sideMarkerPlane3.TriangleIndices.Add(1);
            sideMarkerPlane3.TriangleIndices.Add(2);
            sideMarkerPlane3.TriangleIndices.Add(3);
            sideMarkerPlane3.TriangleIndices.Add(4);
            sideMarkerPlane3.TriangleIndices.Add(5);

            // Normals
            sideMarkerPlane3.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane3.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane3.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane3.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane3.Normals.Add(new Vector3D(0, 0, 1));
            sideMarkerPlane3.Normals.Add(new Vector3D(0, 0, 1));

            // Texture Coordinates
            sideMarkerPlane3.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            sideMarkerPlane3.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            sideMarkerPlane3.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            sideMarkerPlane3.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            sideMarkerPlane3.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            sideMarkerPlane3.TextureCoordinates.Add(new System.Windows.Point(0, 0));

            // All four bars carry side labels, so a left click on a frame beeps and a right click
            // on one is passed over.
            myMarker.SetValue(name, "Side L");
            myMarker1.SetValue(name, "Side T");
            myMarker2.SetValue(name, "Side B");
            myMarker3.SetValue(name, "Side R");
            myMarker.Geometry = sideMarkerPlane;
            myMarker1.Geometry = sideMarkerPlane1;
            myMarker2.Geometry = sideMarkerPlane2;
            myMarker3.Geometry = sideMarkerPlane3;
            myMarker.Material = myRedMaterial;
            myMarker1.Material = myRedMaterial;
            myMarker2.Material = myRedMaterial;
            myMarker3.Material = myRedMaterial;
            allMarkerGroup.Children.Add(myMarker);
            allMarkerGroup.Children.Add(myMarker1);
            allMarkerGroup.Children.Add(myMarker2);
            allMarkerGroup.Children.Add(myMarker3);

            TranslateTransform3D zLocation = MyShisenWindow.myTile.tilePos(ordinal);
            allMarkerGroup.Transform = zLocation;

            return allMarkerGroup;
        }

        /// <summary>
        /// Places cube ordinal in cell position at depth z at once, without animation; position and
        /// ordinal may differ.
        /// </summary>
        public void setTile(int position, int ordinal, double z)
        {
            TranslateTransform3D zLocation = tilePos(position);
            zLocation.OffsetZ = z;
            cube1TransformGroup = new Transform3DGroup();
            cube1TransformGroup.Children.Add(zLocation);
            myCubes[ordinal].group.Transform = cube1TransformGroup;

        }

        /// <summary>
        /// Reverse of removeTile: brings a cube from TOOFAR (gravity on) or TOONEAR back to depth 0
        /// over getDelay() ms, or at once with suppress3D. The cell comes from the cube's stored
        /// placement.
        /// </summary>
        public void restoreTile(int placement, int ordinal)
        {

            if (Properties.Settings.Default.suppress3D)
            {
                TranslateTransform3D zLocation = tilePos(myCubes[ordinal].placement);
                zLocation.OffsetZ = 0;
                cube1TransformGroup = new Transform3DGroup();
                cube1TransformGroup.Children.Add(zLocation);
                myCubes[ordinal].group.Transform = cube1TransformGroup;

                return;
            }

            DoubleAnimation zAnimation = new DoubleAnimation();
            zAnimation.To = 0;
            if (MyShisenWindow.myBoard.gravityFlag())
            {
                zAnimation.From = MyShisenWindow.myBoard.TOOFAR;
            }
            else
            {
                zAnimation.From = MyShisenWindow.myBoard.TOONEAR;
            }
            zAnimation.Duration = new Duration(
                TimeSpan.FromMilliseconds(MyShisenWindow.myBoard.getDelay()));

            TranslateTransform3D zTransform = new TranslateTransform3D();
            zTransform.BeginAnimation(
                TranslateTransform3D.OffsetZProperty, zAnimation);

            cube1TransformGroup = new Transform3DGroup();
            cube1TransformGroup.Children.Add(tilePos(myCubes[ordinal].placement));
            cube1TransformGroup.Children.Add(zTransform);
            myCubes[ordinal].group.Transform = cube1TransformGroup;
        }

        /// <summary>
        /// Only records the new cell; the cube is not moved on screen here.
        /// </summary>
        public void moveTile(int to, int tileOrdinal)
        {
            myCubes[tileOrdinal].placement = to;
        }

        /// <summary>
        /// Tints the tile green, reverting after twice the delay, and then slides it to its new
        /// cell.
        /// </summary>
        public void moveTileGreen(int toX, int toY, int tileOrdinal, int nx)
        {
            OnFallColorTileInGreen(tileOrdinal, null);
            moveTile(toX, toY, tileOrdinal, nx);
        }

        /// <summary>
        /// Slides the cube from its stored placement to column toX, row toY of an nx-wide grid,
        /// then records the new placement.
        /// </summary>
        public void moveTile(int toX, int toY, int tileOrdinal, int nx)
        {
            int fromPosition = myCubes[tileOrdinal].placement;
           
            DoubleAnimation xAnimation = new DoubleAnimation();
            xAnimation.From = tilePos(fromPosition).OffsetX;
            xAnimation.To = tilePos(toY * nx + toX).OffsetX;

            int delay;
            if (MyShisenWindow.myBoard.DemoRunning)
            {
                delay = MyShisenWindow.myBoard.getDelay() / 3;
            }
            else
            {
                delay = MyShisenWindow.myBoard.getDelay();
            }
            MyShisenWindow.myBoard.pauseDemo = 2;
            delay = MyShisenWindow.myBoard.getDelay();
            xAnimation.Duration = new Duration(
                TimeSpan.FromMilliseconds(delay));

            TranslateTransform3D xTransform = new TranslateTransform3D();
            xTransform.BeginAnimation(
                TranslateTransform3D.OffsetXProperty, xAnimation);

            DoubleAnimation yAnimation = new DoubleAnimation();
            yAnimation.From = tilePos(fromPosition).OffsetY;
            yAnimation.To = tilePos(toY * nx + toX).OffsetY;
            yAnimation.Duration = new Duration(
                TimeSpan.FromMilliseconds(delay));

            TranslateTransform3D yTransform = new TranslateTransform3D();
            yTransform.BeginAnimation(
                TranslateTransform3D.OffsetYProperty, yAnimation);

            // The two translates add up: the X one carries only OffsetX and the Y one only
            // OffsetY, each animated over the same delay. The group has no depth part, so the cube
            // ends on the board plane.
            cube1TransformGroup = new Transform3DGroup();
            cube1TransformGroup.Children.Add(xTransform);
            cube1TransformGroup.Children.Add(yTransform);
            myCubes[tileOrdinal].group.Transform = cube1TransformGroup;

            moveTile(toY * nx + toX, tileOrdinal);
        }

        /// <summary>
        /// Rebuilds the scene for a saved game of siz cells, removing the old board's oldSize cube
        /// groups first. After InitializeComp builds cubes from the loaded arrays, each cube is set
        /// at its saved placement and saved depth, so tiles removed before saving stay off the
        /// board plane and ignore clicks.
        /// </summary>
        public void loadBoard(int siz, int oldSize)
        {
            firstMarker = null;

            for (int i = 0; i < oldSize; i++)
            {
                allModels.Children.Remove(myCubes[i].group);
            }

            allModels.Children.Remove(myAmbLight);
            allModels.Children.Remove(myDLight);

            myViewport.Children.Clear();
            allModels.Children.Clear();

            InitializeComp(siz, false);

            for (int j = 0; j < siz; j++)
            {
                TranslateTransform3D zLocation = tilePos(myCubes[j].placement);
                zLocation.OffsetZ = MyShisenWindow.myBoard.loadedZorderForCubes[j];
                cube1TransformGroup = new Transform3DGroup();
                cube1TransformGroup.Children.Add(zLocation);
                myCubes[j].group.Transform = cube1TransformGroup;
            }

            if (Properties.Settings.Default.mouseKeyboard)
            {
                showDisCurs(true);
            }
            else
            {
                showDisCurs(false);
            }
        }

        /// <summary>
        /// Stores the new cell and animates the cursor from its present offset to the centre of
        /// cell newY * nx + newX over a third of the delay. Transform.Value gives the animated
        /// position at this moment, so a move started mid-slide continues from where the cursor is.
        /// The new group has no depth part, so a cursor hidden at TOONEAR becomes visible again.
        /// </summary>
        public void moveDisCurs(int newX, int newY, int nx)
        {
            disCursX = newX;
            disCursY = newY;

            SolidColorBrush disCursBrush = new SolidColorBrush(Color.FromArgb(255, 255, 0, 255));
            disCursBrush.Opacity = 0.4;
            disCursModel.Children.Remove(disCurs);
            disCursMaterial = new DiffuseMaterial(disCursBrush);
            disCurs.Material = disCursMaterial;
            disCursModel.Children.Add(disCurs);

            double offX = disCursModel.Transform.Value.OffsetX;
            double offY = disCursModel.Transform.Value.OffsetY;

            DoubleAnimation xAnimation = new DoubleAnimation();
            xAnimation.From = offX;
            xAnimation.To = tilePos(newY * nx + newX).OffsetX;
            xAnimation.Duration = new Duration(
                TimeSpan.FromMilliseconds(MyShisenWindow.myBoard.getDelay() / 3));

            TranslateTransform3D xTransform = new TranslateTransform3D();
            xTransform.BeginAnimation(
                TranslateTransform3D.OffsetXProperty, xAnimation);

            DoubleAnimation yAnimation = new DoubleAnimation();
            yAnimation.From = offY;
            yAnimation.To = tilePos(newY * nx + newX).OffsetY;
            yAnimation.Duration = new Duration(
                TimeSpan.FromMilliseconds(MyShisenWindow.myBoard.getDelay() / 3));

            TranslateTransform3D yTransform = new TranslateTransform3D();
            yTransform.BeginAnimation(
                TranslateTransform3D.OffsetYProperty, yAnimation);

            cube1TransformGroup = new Transform3DGroup();
            cube1TransformGroup.Children.Add(xTransform);
            cube1TransformGroup.Children.Add(yTransform);
            disCursModel.Transform = cube1TransformGroup;
        }

        /// <summary>
        /// Keys only move or act when the cursor is on the board plane (depth 0); otherwise a
        /// running demo is stopped and only Escape and Pause are handled. Keys are compared by
        /// their Key names, each action having a navigation or editing key and a letter
        /// alternative.
        /// </summary>
        public void disCursKbHandler(System.Windows.Input.KeyEventArgs e)
        {

            if (disCursModel.Transform.Value.OffsetZ == 0)
            {
                // Arrow keys move one cell; V, R, D and G do the same for down, up, left and
                // right.
                if (e.Key.ToString() == "Down" || e.Key.ToString() == "V")
                {
                    disCursDown();
                }
                else if (e.Key.ToString() == "Up" || e.Key.ToString() == "R")
                {
                    disCursUp();
                }
                else if (e.Key.ToString() == "Left" || e.Key.ToString() == "D")
                {
                    disCursLeft();
                }
                else if (e.Key.ToString() == "Right" || e.Key.ToString() == "G")
                {
                    disCursRight();
                }
                else if (e.Key.ToString() == "Home" || e.Key.ToString() == "E")
                {
                    // Home, End, PageUp and Next (the Page Down key) move diagonally; E, C, T and
                    // B are their letter alternatives.
                    disCursHome();
                }
                else if (e.Key.ToString() == "End" || e.Key.ToString() == "C")
                {
                    disCursEnd();
                }
                else if (e.Key.ToString() == "PageUp" || e.Key.ToString() == "T")
                {
                    disCursPageUp();
                }
                else if (e.Key.ToString() == "Next" || e.Key.ToString() == "B")
                {
                    disCursNext();
                }
                else if (e.Key.ToString() == "Return" || e.Key.ToString() == "F" || e.Key.ToString() == "Clear" || e.Key.ToString() == "Space")
                {
                    // Return, F, Clear or Space acts as a left click on the cursor cell, passing
                    // the cell number disCursY * x_tiles() + disCursX, the same kind of value
                    // tileClick passes.
                    MyShisenWindow.myBoard.leftMouseClicked(disCursY * MyShisenWindow.myBoard.x_tiles() + disCursX);
                }
                else if (e.Key.ToString() == "Delete" || e.Key.ToString() == "LeftShift" || e.Key.ToString() == "RightShift")
                {
                    // Delete or either Shift key asks the board for a hint.
                    MyShisenWindow.myBoard.getHint_R();
                }
                else if (e.Key.ToString() == "N" || e.Key.ToString() == "Insert")
                {
                    // N or Insert acts as a right click on the cursor cell.
                    MyShisenWindow.myBoard.rightMouseClicked(disCursY * MyShisenWindow.myBoard.x_tiles() + disCursX);
                }
                // On the board, Escape only reaches EscapeKey in full screen or while paused.
                if (e.Key.ToString() == "Escape")
                {
                    if (Program.myWindow.isFullScreen || MyShisenWindow.Paused)
                    {
                        Program.myWindow.EscapeKey();
                    }
                }
                if (e.Key.ToString() == "Pause")
                {
                    Program.myWindow.pauseStripMenuItem_Click(null, e);
                }
            }
         
            else
            {
                // Cursor off the plane: any key stops a running demo and re-enables the menu;
                // Escape then reaches EscapeKey without further checks.
                if (MyShisenWindow.myBoard.DemoRunning)
                {
                    MyShisenWindow.myBoard.stopDemoTimer();
                    MyShisenWindow.EnableMenu();
                }
         
                    if (e.Key.ToString() == "Escape")
                    {
                        Program.myWindow.EscapeKey();
                    }
                    if (e.Key.ToString() == "Pause")
                    {
                        Program.myWindow.pauseStripMenuItem_Click(null, e);
                    }
               
            }
        }

        /// <summary>
        /// Moves one column left when possible; at the edge it beeps unless suppressBeep is set.
        /// The right, up and down moves follow the same pattern against their own edges.
        /// </summary>
        private void disCursLeft()
        {
            if (disCursX > 0)
            {
                moveDisCurs(disCursX - 1, disCursY, MyShisenWindow.myBoard.x_tiles());
                return;

            }
            if (!Properties.Settings.Default.suppressBeep)
                System.Media.SystemSounds.Beep.Play();
        }

        private void disCursRight()
        {
            if (disCursX < MyShisenWindow.myBoard.x_tiles() - 1)
            {
                moveDisCurs(disCursX + 1, disCursY, MyShisenWindow.myBoard.x_tiles());
                return;
            }
            if (!Properties.Settings.Default.suppressBeep)
                System.Media.SystemSounds.Beep.Play();
        }

        private void disCursUp()
        {
            if (disCursY > 0)
            {
                moveDisCurs(disCursX, disCursY - 1, MyShisenWindow.myBoard.x_tiles());
                return;
            }
            if (!Properties.Settings.Default.suppressBeep)
                System.Media.SystemSounds.Beep.Play();
        }

        private void disCursDown()
        {
            if (disCursY < MyShisenWindow.myBoard.y_tiles() - 1)
            {
                moveDisCurs(disCursX, disCursY + 1, MyShisenWindow.myBoard.x_tiles());
                return;
            }
            if (!Properties.Settings.Default.suppressBeep)
                System.Media.SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Diagonal move up and left; when one axis is blocked it slides along the free one, and it
        /// beeps only when both are blocked. Example: at row 0, column 5 it moves to column 4 of
        /// row 0.
        /// </summary>
        private void disCursHome() // up and left
        {
            bool canMoveX = disCursX > 0;
            bool canMoveY = disCursY > 0;

            if (canMoveY)
            {
                if (canMoveX)
                {
                    moveDisCurs(disCursX - 1, disCursY - 1, MyShisenWindow.myBoard.x_tiles());
                    return;

                }
            }
            if (canMoveY)
            {
                moveDisCurs(disCursX, disCursY - 1, MyShisenWindow.myBoard.x_tiles());
                return;
            }
            if (canMoveX)
            {
                moveDisCurs(disCursX - 1, disCursY, MyShisenWindow.myBoard.x_tiles());
                return;

            }
            if (!Properties.Settings.Default.suppressBeep)
                System.Media.SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Down and left with the same fallback: on the bottom row it only moves left, in column 0
        /// only down.
        /// </summary>
        private void disCursEnd() // down and left
        {
            bool canMoveX = disCursX > 0;
            bool canMoveY = disCursY < MyShisenWindow.myBoard.y_tiles() - 1;

            if (canMoveY)
            {
                if (canMoveX)
                {
                    moveDisCurs(disCursX - 1, disCursY + 1, MyShisenWindow.myBoard.x_tiles());
                    return;

                }
            }
            if (canMoveY)
            {
                moveDisCurs(disCursX, disCursY + 1, MyShisenWindow.myBoard.x_tiles());
                return;
            }
            if (canMoveX)
            {
                moveDisCurs(disCursX - 1, disCursY, MyShisenWindow.myBoard.x_tiles());
                return;

            }
            if (!Properties.Settings.Default.suppressBeep)
                System.Media.SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Up and right, trying diagonal first, then vertical, then horizontal.
        /// </summary>
        private void disCursPageUp() // up and right
        {
            bool canMoveX = disCursX < MyShisenWindow.myBoard.x_tiles() - 1;
            bool canMoveY = disCursY > 0;

            if (canMoveY)
            {
                if (canMoveX)
                {
                    moveDisCurs(disCursX + 1, disCursY - 1, MyShisenWindow.myBoard.x_tiles());
                    return;

                }
            }
            if (canMoveY)
            {
                moveDisCurs(disCursX, disCursY - 1, MyShisenWindow.myBoard.x_tiles());
                return;
            }
            if (canMoveX)
            {
                moveDisCurs(disCursX + 1, disCursY, MyShisenWindow.myBoard.x_tiles());
                return;

            }
            if (!Properties.Settings.Default.suppressBeep)
                System.Media.SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Down and right; in the bottom-right cell both moves are blocked and it beeps.
        /// </summary>
        private void disCursNext() // down and right
        {
            bool canMoveX = disCursX < MyShisenWindow.myBoard.x_tiles() - 1;
            bool canMoveY = disCursY < MyShisenWindow.myBoard.y_tiles() - 1;

            if (canMoveY)
            {
                if (canMoveX)
                {
                    moveDisCurs(disCursX + 1, disCursY + 1, MyShisenWindow.myBoard.x_tiles());
                    return;

                }
            }
            if (canMoveY)
            {
                moveDisCurs(disCursX, disCursY + 1, MyShisenWindow.myBoard.x_tiles());
                return;
            }
            if (canMoveX)
            {
                moveDisCurs(disCursX + 1, disCursY, MyShisenWindow.myBoard.x_tiles());
                return;

            }
            if (!Properties.Settings.Default.suppressBeep)
                System.Media.SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Places the cursor at once on its current cell: depth 0 shows it, while TOONEAR moves it
        /// off the plane, which also makes disCursKbHandler treat the board as inactive.
        /// </summary>
        public void showDisCurs(bool show)
        {
            int ordinal = disCursY * MyShisenWindow.myBoard.x_tiles() + disCursX;

            TranslateTransform3D zLocation = tilePos(ordinal);
            Transform3DGroup tg;
            double zz;
            if (show)
            {
                zz = 0;
            }
            else
            {
                zz = MyShisenWindow.myBoard.TOONEAR;
            }
            TranslateTransform3D cube1Location = new TranslateTransform3D(new Vector3D(zLocation.OffsetX, zLocation.OffsetY, zz));
            tg = new Transform3DGroup();
            tg.Children.Add(cube1Location);
            disCursModel.Transform = tg;

        }

        /// <summary>
        /// Saves every cube's current depth into the board's loadedZorderForCubes, truncated to
        /// int, then sets all cubes at TOONEAR with their X and Y kept. The single static translate
        /// replaces any running animation at its current position.
        /// </summary>
        public void hideTiles()
        {
            int n = MyShisenWindow.myBoard.x_tiles() * MyShisenWindow.myBoard.y_tiles();

            MyShisenWindow.myBoard.loadedZorderForCubes = new int[n];
            for (int i = 0; i < n; i++)
            {
                if (myCubes[i].group.Transform.Value.OffsetZ != 0)
                {
                    MyShisenWindow.myBoard.loadedZorderForCubes[i] = (int)myCubes[i].group.Transform.Value.OffsetZ;
                }
                else
                {
                    MyShisenWindow.myBoard.loadedZorderForCubes[i] = 0;
                }
                TranslateTransform3D cube1Location = new TranslateTransform3D(new Vector3D(myCubes[i].group.Transform.Value.OffsetX,
                   myCubes[i].group.Transform.Value.OffsetY, MyShisenWindow.myBoard.TOONEAR));
                myCubes[i].group.Transform = cube1Location;
            }
        }

        /// <summary>
        /// Undoes hideTiles: each cube keeps its X and Y and gets its saved depth back, so removed
        /// tiles stay off the plane. loadedZorderForCubes must hold at least x_tiles() * y_tiles()
        /// entries.
        /// </summary>
        public void showTiles()
        {
            for (int i = 0; i < MyShisenWindow.myBoard.x_tiles() * MyShisenWindow.myBoard.y_tiles(); i++)
            {
                double initZorder = MyShisenWindow.myBoard.loadedZorderForCubes[i];
                TranslateTransform3D cube1Location = new TranslateTransform3D(new Vector3D(myCubes[i].group.Transform.Value.OffsetX,
                   myCubes[i].group.Transform.Value.OffsetY, initZorder));
                myCubes[i].group.Transform = cube1Location;
            }
        }

        /// <summary>
        /// One board cube: group holds all its faces and carries its transform. side2 is its own
        /// front face, while side3 to side6 are replaced with the shared models in DrawSomeModels.
        /// placement is the cell it occupies and tile its 1-based face value.
        /// </summary>
        public class tileCube
        {
            public Model3DGroup group;
            public GeometryModel3D side2;
            public GeometryModel3D side3;
            public GeometryModel3D side4;
            public GeometryModel3D side5;
            public GeometryModel3D side6;
            public int placement;
            public int tile;

            public tileCube(int pl, int til)
            {
                group = new Model3DGroup();
                side2 = new GeometryModel3D();
                side3 = new GeometryModel3D();
                side4 = new GeometryModel3D();
                side5 = new GeometryModel3D();
                side6 = new GeometryModel3D();
                placement = pl;
                tile = til;
            }
        }

        /// <summary>
        /// Node of the singly linked marker list; setSquareMarker replaces group with the frame
        /// from oneMarker after construction.
        /// </summary>
        public class redMarker
        {
            public Model3DGroup group;
            public int ordinal;
            public redMarker next;

            public redMarker(int ord)
            {
                group = new Model3DGroup();
                ordinal = ord;
            }
            /// <summary>
            /// Appends at the tail by recursing along next, one call per node passed.
            /// </summary>
            public void add(redMarker rM)
            {
                if (next == null)
                {
                    next = rM;
                }
                else
                {
                    next.add(rM);
                }
            }

            public redMarker dispose(redMarker rM)
            {
                // Returns next, or null when this is the last node; callers store the result as
                // the new head. No links are changed.
                if (next == null)
                {
                    rM = null;
                }
                else
                {
                    rM = next;
                    next.dispose(rM);
                }
                return rM;
            }
        }
    }
}
