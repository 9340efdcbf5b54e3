/*
 * Holds a tiled display design: a linked list of tiles kept back to front, a workspace size in
 * meters, an optional snap grid and content projection, and a background image. Editing methods
 * select, group, duplicate, reorder and remove tiles, and the methods that shift every tile
 * rebuild the snap grid afterwards so it matches the list. Designs are read by ReadXML and written
 * by WriteXML in an XML format, and export as a PNG or SVG mask of the tiles. The content
 * projection also yields per-tile PTZ values that are sent over a serial port in one of three
 * command protocols chosen by m_Protocol.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Veltevan;

namespace MosaicDesigner {
    /// <summary>
    /// Lengths are in millimetres unless a name says meters; the workspace is stored in meters and
    /// exposed in both units.
    /// </summary>
    public class MosaicDesign {
        //////////////////////////////////////////////////////////////////////////////////////////////////
        // Mosaic workspace:
        private const float kDefWorkspaceWidth = 4.00F;
        private const float kDefWorkspaceHeight = 2.50F;
        /// <summary>
        /// Either workspace side at or below this value (10 mm) makes SetWorkspaceSizeMeters fall
        /// back to the 4.00 by 2.50 m default for both sides.
        /// </summary>
        private const float kMinWorkspaceDimension = 0.01F;
        private SizeF m_Workspace; // Represents the tiled display canvas, in meters.
        /// <summary>
        /// Read and written as the workspace element's auto attribute; ApplyPostReadAndRenderFixups
        /// fits the workspace around the tiles when it is on.
        /// </summary>
        public bool AutoWorkspace; // Automatically resize workspace when tiles are moved.

        //////////////////////////////////////////////////////////////////////////////////////////////////
        // Linked list of tiles (in "layer" order, back to front)
        public LinkedList<Tile> m_Tiles = new LinkedList<Tile>();

        //////////////////////////////////////////////////////////////////////////////////
        // public properties:
        public float mWorkspaceWidth {
            get { return m_Workspace.Width; }
        }
        public float mWorkspaceHeight {
            get { return m_Workspace.Height; }
        }
        public float mmWorkspaceWidth {
            // Converts the stored meters to the millimetres that tiles and bounds use, so 4.00 m
            // reads as 4000.
            get { return m_Workspace.Width * 1000; }
        }
        public float mmWorkspaceHeight {
            get { return m_Workspace.Height * 1000; }
        }

        //////////////////////////////////////////////////////////////////////////////////
        // access by indexing into linked list by enumeration ordering:
        private Tile TileAt(int index, out LinkedListNode<Tile> node) {
            // Walks Next from the head index times; an index past the end leaves cursor null, the
            // dereference throws, and the catch turns that into a null result with a null node. An
            // empty list behaves the same way, and a negative index returns the first tile.
            try {
                LinkedListNode<Tile> cursor = m_Tiles.First;
                while (index-- > 0) cursor = cursor.Next;
                node = cursor;
                return cursor.Value;
            } catch { }
            node = null;
            return null;
        }

        //////////////////////////////////////////////////////////////////////////////////
        // Tile Geometry:
        private SnapGrid s_snapGrid = null;
        /// <summary>
        /// The snap grid is optional, and each use of s_snapGrid in this class is guarded by
        /// SnapGridExists.
        /// </summary>
        public SnapGrid Grid { get { return s_snapGrid; } }
        public bool SnapGridExists { get { return s_snapGrid != null; } }

        //////////////////////////////////////////////////////////////////////////////////
        // Background image:
        private string m_bgImageFilepath;
        /// <summary>
        /// Paired with m_bgImageFilepath; WriteXML writes the background element only when both the
        /// image and a non-empty path are set.
        /// </summary>
        private Image s_bgImage;
        private bool m_bTileBackground;
        public Image BgImage { get { return s_bgImage; } }
        public bool TileBackground { 
            get { return m_bTileBackground; }
            set { m_bTileBackground = value; }
        }

        //////////////////////////////////////////////////////////////////////////////////
        // Content Slice:
        private ContentProjection s_Content = null;
        public ContentProjection Content { get { return s_Content; } }
        /// <summary>
        /// Mask export, SVG output, PTZ values and the content part of the XML all depend on this
        /// projection and throw, skip or return zeros without it.
        /// </summary>
        public bool ContentProjectionExists { get { return s_Content != null; } }

        //////////////////////////////////////////////////////////////////////////////////
        // Device Protocol:
        public DisplayProtocol m_Protocol;

        //////////////////////////////////////////////////////////////////////////////////
        // Members related to GUI:
        public string s_LastMOXdir = "";    // for "save as" picker
        /// <summary>
        /// First fallback folder in LoadImage when an image path stored in a file does not exist.
        /// </summary>
        public string s_OpeningMOXdir = ""; // for next "open" picker

        /// <summary>
        /// Third fallback folder in LoadImage, after the opening folder and the last save-as
        /// folder.
        /// </summary>
        public string s_LastImageDir = "";  // for foreground images picker

        //////////////////////////////////////////////////////////////////////////////////
        // Misc:
        private View s_View;

        /// <summary>
        /// GetFormat registers this named format with the system if it is not registered yet, and
        /// the static field gives every design the same format.
        /// </summary>
        public static DataFormats.Format Format = DataFormats.GetFormat("Veltevan.MosaicDesign");
        /// <summary>
        /// Static, so the Matrix rotation message in GetTilePTZ appears once per process rather
        /// than once per design.
        /// </summary>
        private static bool bAlreadyShowedMatrixRotationWarning = false;

        /////////////////////////////////////////////////////////
        // ctors:
        private MosaicDesign() { }
        /// <summary>
        /// Starts in the Mosaic protocol with the default 4.00 by 2.50 m workspace; the content
        /// projection and snap grid are created only when asked for.
        /// </summary>
        public MosaicDesign(bool bInitContentProjection, bool bInitSnapGrid) {
            m_Protocol = DisplayProtocol.Mosaic;
            SetWorkspaceSizeMeters(kDefWorkspaceWidth, kDefWorkspaceHeight);
            if (bInitContentProjection) s_Content = new ContentProjection();
            if (bInitSnapGrid) s_snapGrid = new SnapGrid();
        }

        //////////////////////////////////////////////////////////////////////////////////
        // object mutators:
        public void Add(Tile t) {
            // Appending makes the new tile frontmost, since the list runs back to front, and
            // registering it with the snap grid at once lets later snapping take it into account.
            m_Tiles.AddLast(t);
            if (SnapGridExists) s_snapGrid.AddTile(t);
        }
        public Tile FirstTile {
            get { return m_Tiles.Count > 0 ? m_Tiles.First.Value : null; }
        }
        public bool CenterDesignInWorkspace() {
            try {
                if (m_Tiles.Count > 0) {
                    float x, y, w, h;
                    TilesGetBounds(out x, out y, out w, out h, false, false);
                    // Example: workspace 4000 by 2500 mm and tile bounds x 100, y 50, w 1000, h
                    // 500 give newX 1500 and newY 1000, so every tile shifts by 1400, 950.
                    float newX = (this.mmWorkspaceWidth - w) / 2;
                    float newY = (this.mmWorkspaceHeight - h) / 2;
                    float dx = newX - x;
                    float dy = newY - y;
                    foreach (Tile t in m_Tiles) {
                        t.MoveByOffsetMm(dx, dy);
                    }
                    // Tile positions changed, so the snap grid is rebuilt from scratch to match
                    // them.
                    DoRebuildSnapGrid();

                    // Inflate takes a fraction of the size, unlike the millimetre values above it.
                    if (FitContentAroundTiles())
                        Content.Inflate(0.020F);  // 2% larger
                    // Returns false for an empty design, leaving workspace and content untouched,
                    // and also when any step throws.
                    return true;
                }
            } catch (Exception exc) {
                ErrorReport.ReportException(exc, "CenterDesignInWorkspace");
            }
            return false;
        }
        /// <summary>
        /// Convenience overload that discards the origin shift.
        /// </summary>
        public bool FitWorkspaceAroundTiles() {
            float dx, dy;
            return FitWorkspaceAroundTiles(out dx, out dy);
        }
        /// <summary>
        /// Moves the design so its bounds start at the workspace origin and resizes the workspace
        /// to those bounds; the out values report the shift so a caller can move anything else
        /// placed in the same coordinates.
        /// </summary>
        public bool FitWorkspaceAroundTiles(out float mmOriginOffsetX, out float mmOriginOffsetY) {
            mmOriginOffsetX = 0;
            mmOriginOffsetY = 0;

            try {
                if (m_Tiles.Count > 0) {
                    float x, y, w, h;
                    TilesGetBounds(out x, out y, out w, out h, false, false);
                    // Exact float comparisons: any nonzero corner counts as a move, and any size
                    // that differs at all counts as a resize.
                    bool bLocationChanged = x != 0 || y != 0;
                    bool bSizeChanged = (w != this.mmWorkspaceWidth) || (h != this.mmWorkspaceHeight);
                    if ((bLocationChanged || bSizeChanged)) {
                        if (bLocationChanged) {
                            // Example: bounds starting at 250, -40 shift every tile by -250, +40,
                            // and those two values are returned as the origin offsets.
                            float dx = -x;
                            float dy = -y;
                            foreach (Tile t in m_Tiles) {
                                t.MoveByOffsetMm(dx, dy);
                            }
                            DoRebuildSnapGrid();
                            mmOriginOffsetX = dx;
                            mmOriginOffsetY = dy;
                        }
                        if (bSizeChanged) {
                            // Bounds of 10 mm or less on either side fall back to the default
                            // workspace through SetWorkspaceSizeMeters.
                            SetWorkspaceSizeMm(w, h);
                        }
                        // true means something changed; false means no tiles, nothing to change,
                        // or an exception.
                        return true;
                    }
                }
            } catch (Exception exc) {
                ErrorReport.ReportException(exc, "FitWorkspaceAroundTiles");
            }
            return false;
        }
        public bool FitContentAroundTiles() {
            try {
                if (ContentProjectionExists) {
                    float x, y, w, h;
                    if (m_Tiles.Count > 0) {
                        TilesGetBounds(out x, out y, out w, out h, false, false);
                    }
                    else {
                        // With no tiles the projection is fitted to the whole workspace, from 0,0
                        // at the workspace size in mm.
                        x = 0; y = 0; w = this.mmWorkspaceWidth; h = this.mmWorkspaceHeight;
                    }
                    // Fits the projection to the full tile bounds in mm, passing false as the last
                    // argument, unlike the empty-design call in FixupContentProjection.
                    Content.Fit(x, y, w, h, false);
                    return true;
                }
            } catch (Exception e) {
                ErrorReport.ReportException(e, "FitContentAroundTiles");
            }
            return false;
        }

        //////////////////////////////////////////////////////////////////////////////////
        // Design mutators:
        public void ClearAll() {
            // Workspace size, protocol and AutoWorkspace keep their values; only tiles, grid
            // entries and both images are dropped.
            m_Tiles.Clear();
            if (SnapGridExists) s_snapGrid.Clear();
            ClearBgImage();
            ClearFgImage();
        }
        public void ClearBgImage() {
            s_bgImage = null;
            m_bgImageFilepath = "";
        }
        public void DoMoveSelectionToFrontOrBack(bool bMoveToFront) {
            try {
                // Selected tiles are collected in layer order, so their relative order survives
                // when they are put back.
                System.Collections.ArrayList selectedTiles = new System.Collections.ArrayList();
                foreach (Tile t in m_Tiles) {
                    if (t.Selected) {
                        selectedTiles.Add(t);
                    }
                }

                // Nothing to do when none or all tiles are selected; the all-selected exit also
                // guarantees m_Tiles.First is non-null in the move-to-back branch below.
                if (selectedTiles.Count == 0 || selectedTiles.Count == m_Tiles.Count) return;

                // The known count lets the removal stop after exactly that many hits, and the snap
                // grid is left alone because these same tiles go straight back into the list.
                this.RemoveSelectedTiles(selectedTiles.Count, false);

                if (bMoveToFront) {
                    foreach (Tile t in selectedTiles) {
                        m_Tiles.AddLast(t);
                    }
                } else {
                    // Every tile is inserted before the same original first node, so they keep
                    // their order: selected A then B become A, B, followed by the former first
                    // tile.
                    LinkedListNode<Tile> node = m_Tiles.First;
                    foreach (Tile t in selectedTiles) {
                        m_Tiles.AddBefore(node, t);
                    }
                }

            } catch (Exception exc) {
                ErrorReport.ReportException(exc, "whence");
            }
        }
        public void DoRebuildSnapGrid() {
            if (SnapGridExists) {
                try {
                    // Clears and re-adds every tile in layer order; any exception is swallowed
                    // without a report.
                    s_snapGrid.Clear();
                    foreach (Tile t in m_Tiles)
                        s_snapGrid.AddTile(t);
                } catch {
                }
            }
        }

        //////////////////////////////////////////////////////////////////////////////////
        // Selection related:
        public Tile GetFocusedTile() {
            // First pass returns an already focused tile, searching from the back.
            foreach (Tile t in m_Tiles) {
                if (t.Focused) return t;
            }

            // If no focused tiles, focus a selected tile:
            foreach (Tile t in m_Tiles) {
                if (t.Selected) {
                    // Fallback promotes the backmost selected tile to focused and invalidates it
                    // so it redraws; null comes back only when nothing is selected.
                    t.Focused = true;
                    t.Invalidate();
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the units to spread evenly along one axis, Y when bVertical and X otherwise: each
        /// ungrouped selected tile is one box and each group is one box, sorted by leading edge,
        /// and schmearStep returns the equal spacing between neighbours.
        /// </summary>
        public void ComputeSchmear(out SortedList<float, BoundsRect> boxes, out BoundsRect selectionBounds, out float schmearStep, bool bVertical) {
            // Equal leading edges never compare equal, so boxes on one edge each keep their place.
            boxes = new SortedList<float, BoundsRect>(10, Comparer<float>.Create((a, b) => a > b ? 1 : -1));
            // Group boxes are gathered here and merged into boxes only after the pass, because a
            // group's box keeps growing until its last member is seen.
            Dictionary<int, BoundsRect> groupBoxes = new Dictionary<int, BoundsRect>();
            selectionBounds = null;
            float combinedTileWidth = 0;
            float combinedTileHeight = 0;
            foreach (Tile t in m_Tiles) {
                if (t.Selected) {
                    // selectionBounds covers every selected tile, grouped or not, so it spans from
                    // the first leading edge to the last trailing edge.
                    if (selectionBounds == null) selectionBounds = new BoundsRect(t);
                    else selectionBounds.Grow(t);
                    // Group.INVALID means ungrouped; each grouped tile instead grows one shared box
                    // per group, so a group moves as a single unit.
                    if (t.GroupID == Group.INVALID) {
                        BoundsRect r = new BoundsRect(t);
                        // Boxes are keyed by their leading edge.
                        boxes.Add(bVertical ? r.mmLocation.Y : r.mmLocation.X, r);
                        // Both totals are summed, but only the one for the chosen axis is used
                        // below.
                        combinedTileWidth += r.mmSize.Width;
                        combinedTileHeight += r.mmSize.Height;
                    } else {
                        BoundsRect r;
                        if (groupBoxes.ContainsKey(t.GroupID)) {
                            r = groupBoxes[t.GroupID];
                            r.AddGroupTile(t);
                        } else {
                            r = new BoundsRect(t.GroupID, t);
                            groupBoxes.Add(t.GroupID, r);
                        }
                    }
                }
            }

            foreach (KeyValuePair<int, BoundsRect> kvp in groupBoxes) {

                BoundsRect r = kvp.Value;
                boxes.Add(bVertical ? r.mmLocation.Y : r.mmLocation.X, r);
                combinedTileWidth += r.mmSize.Width;
                combinedTileHeight += r.mmSize.Height;
            }

            // n boxes leave n - 1 gaps; with a single box this is zero and the float division
            // below yields infinity or NaN rather than throwing.
            float gaps = boxes.Count - 1;

            float boundLength = bVertical ? selectionBounds.mmSize.Height : selectionBounds.mmSize.Width;
            // Example: three boxes 100 mm wide inside selection bounds 400 mm wide give (400 -
            // 300) / 2 = 50 mm between neighbours. At least one tile must be selected, since
            // selectionBounds is otherwise null here.
            schmearStep = (boundLength - (bVertical ? combinedTileHeight : combinedTileWidth)) / gaps;
        }

        /// <summary>
        /// Same grouping as ComputeSchmear but unsorted: ungrouped tiles in layer order, then one
        /// box per group in the dictionary's enumeration order.
        /// </summary>
        public void GetSelectionBoxes(out List<BoundsRect> boxes, out BoundsRect selectionBounds) {
            boxes = new List<BoundsRect>(10);
            Dictionary<int, BoundsRect> groupBoxes = new Dictionary<int, BoundsRect>();
            selectionBounds = null;

            foreach (Tile t in m_Tiles) {
                if (t.Selected) {
                    if (selectionBounds == null) selectionBounds = new BoundsRect(t);
                    else selectionBounds.Grow(t);
                    if (t.GroupID == Group.INVALID) {
                        boxes.Add(new BoundsRect(t));
                    } else {
                        BoundsRect r;
                        if (groupBoxes.ContainsKey(t.GroupID)) {
                            r = groupBoxes[t.GroupID];
                            r.AddGroupTile(t);
                        } else {
                            r = new BoundsRect(t.GroupID, t);
                            groupBoxes.Add(t.GroupID, r);
                        }
                    }
                }
            }
            foreach (KeyValuePair<int, BoundsRect> kvp in groupBoxes) {
                BoundsRect r = kvp.Value;
                boxes.Add(r);
            }
        }
        /////////////////////////////////////////////////////////
        // Export:
        public void ExportMaskBitmap(FileInfo info) {
            // The PNG mask is drawn at the projection's pixel resolution, while the SVG is built
            // by WriteToSVG.
            if (ContentProjectionExists) {
                // ToUpper makes the extension check case-insensitive, so .png and .Png match too.
                if (info.Extension.ToUpper() == ".PNG") {
                    Bitmap dst = new Bitmap(s_Content.Resolution.Width, s_Content.Resolution.Height, PixelFormat.Format32bppArgb);
                    Graphics g = Graphics.FromImage(dst);
                    //////////////////////////////// background
                    g.FillRectangle(Brushes.Black, 0, 0, s_Content.Resolution.Width, s_Content.Resolution.Height);
                    //////////////////////////////// tiled quadrilaterals
                    foreach (Tile t in m_Tiles) {
                        // Tiles paint back to front onto the black canvas, each given the content
                        // projection.
                        t.PaintMask(s_Content, g);
                    }
                    // White pixels become fully transparent in the saved PNG while the black
                    // background stays opaque.
                    dst.MakeTransparent(Color.White);
                    dst.Save(info.FullName, ImageFormat.Png);
                    g.Dispose();
                    dst.Dispose();
                }
                else if (info.Extension.ToUpper() == ".SVG") {
                    WriteToSVG(info.FullName);
                }
                else {
                    // Any other extension is rejected with an exception.
                    throw new ArgumentException("File type " + info.Extension + " is not supported.");
                }
            } else {
                throw new Exception("Missing required content projection.");
            }
        }
        /////////////////////////////////////////////////////////
        // workhorses:
        private bool LoadImage(string filePath, out Image outImage, out string outPath) {
            // Tries the given path, then the same file name in the opening folder, the last
            // save-as folder, the last image folder and the application folder, stopping at the
            // first that exists.
            try {
                FileInfo info = new FileInfo(filePath);

                if (!info.Exists) {
                    // Only info.Name is carried over, so a stored path that no longer resolves can
                    // still find a file of that name in one of these folders.
                    string path = s_OpeningMOXdir + "\\" + info.Name;
                    info = new FileInfo(path);
                }

                if (!info.Exists) {
                    string path = s_LastMOXdir + "\\" + info.Name;
                    info = new FileInfo(path);
                }

                if (!info.Exists) {
                    string path = s_LastImageDir + "\\" + info.Name;
                    info = new FileInfo(path);
                }

                if (!info.Exists) {
                    string path = Application.StartupPath + "\\" + info.Name;
                    info = new FileInfo(path);
                }

                if (info.Exists) {
                    // A Bitmap built from a file keeps that file open for as long as the image
                    // lives, as GDI+ does.
                    outImage = new Bitmap(info.FullName);
                    outPath = info.FullName;
                    return true;
                }
            } catch (Exception exc) {
                ErrorReport.ReportException(exc, "LoadImage");
            }
            // Failure leaves a null image and an empty path, the same state ClearBgImage sets.
            outImage = null;
            outPath = "";
            return false;
        }
        public bool LoadBgImage(string filePath) {
            try {
                // Clearing first means a failed load leaves no previous background; on success the
                // out arguments write s_bgImage and m_bgImageFilepath directly.
                ClearBgImage();
                return LoadImage(filePath, out s_bgImage, out m_bgImageFilepath);
            } catch {
                ClearBgImage();
            }
            return false;
        }
        public void ClearFgImage() {
            if (ContentProjectionExists) {
                // An empty path and null image mean no foreground image, and PaintImage is still
                // switched on.
                s_Content.SetImage("", null);
                s_Content.PaintImage = true;
            }
        }
        private void LoadBool(string sBool, out bool bBool) {
            // A missing attribute arrives as null, which Convert.ToBoolean turns into false
            // without error; text that is not a boolean throws, is reported, and leaves the
            // default false.
            bBool = false;
            try {
                bBool = Convert.ToBoolean(sBool);
            } catch (Exception e) {
                ErrorReport.ReportException(e, "LoadBool");
            }
        }
        public bool LoadContentImage(string filePath) {
            if (ContentProjectionExists) {
                try {
                    // Clears first so a failed lookup leaves no image; the method returns false
                    // when the design has no content projection.
                    ClearFgImage();

                    Image img;
                    string path;

                    if (LoadImage(filePath, out img, out path)) {
                        s_Content.SetImage(path, img);
                        s_Content.PaintImage = true;
                        return true;
                    }
                } catch {
                    ClearFgImage();
                }
            }
            return false;
        }

        /////////////////////////////////////////////////////////
        // workhorses:
        public bool LoadXML(string xmlText) {
            bool bHasTiles = false;
            try {
                // Replaces the whole design: tiles, grid entries and images are cleared before
                // parsing.
                ClearAll();
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreComments = true;
                // Skipping whitespace and comments leaves ReadXML mostly element and end-element
                // nodes to inspect.
                settings.IgnoreWhitespace = true;
                using (XmlReader xr = XmlReader.Create(new StringReader(xmlText), settings)) {
                    this.ReadXML(xr);
                }
            } catch (Exception exc) {
                ErrorReport.ReportException(exc, "LoadXML");
            } finally {
                // Set in finally, so a parse that fails partway still returns true when some tiles
                // were added before the error.
                bHasTiles = m_Tiles.Count > 0;
            }
            return bHasTiles;
        }
        /////////////////////////////////////////////////////////
        // workhorses:
        public Tile PickTile(Point loc) {
            try {
                // Starts at the last node, the frontmost tile, so overlapping tiles resolve to the
                // one drawn on top; null when no tile contains loc.
                for (LinkedListNode<Tile> node = m_Tiles.Last; node != null; node = node.Previous) {
                    if (node.Value.Contains(loc)) return node.Value;
                }
            } catch (Exception e) {
                ErrorReport.ReportException(e, "PickTile");
            }
            return null;
        }
        /////////////////////////////////////////////////////////
        // workhorses:
        private void ReadXML(XmlReader xr) {
            // Tiles read inside a group element share the ID allocated at its start tag, and its
            // end tag resets this to ungrouped.
            int nGroupID = Group.INVALID;
            while (xr.Read()) {
                if (xr.NodeType == XmlNodeType.Element) {
                    if (xr.Name == "mosaic") {
                        string sRevision = xr.GetAttribute("rev");
                        // Only revision "0" is accepted; a missing rev attribute also fails this
                        // check, and the exception reaches the caller's report.
                        if (sRevision != "0") {
                            throw new System.Data.VersionNotFoundException("Unknown file revision: " + sRevision);
                        }
                        // Any protocol value other than matrix or dhd, including none, selects
                        // Mosaic.
                        ReadProtocolAttribute(xr);
                    }
                    else if (xr.Name == "workspace") {
                        string w = xr.GetAttribute("w");
                        string h = xr.GetAttribute("h");
                        // Parsed as meters, and sizes of 10 mm or less fall back to the default.
                        this.SetWorkspaceSizeMeters(w, h);
                        string auto = xr.GetAttribute("auto");
                        this.SetAutoWorkspace(auto);
                        string gap = xr.GetAttribute("gap");
                        // A gap at or below the snap grid's default is raised to that default.
                        this.SetActiveActiveGap(gap);
                    }
                    else if (xr.Name == "background") {
                        // Moves the reader to the first img inside background; only its href and
                        // tile attributes are used.
                        if (xr.ReadToDescendant("img")) {
                            string href = xr.GetAttribute("href");
                            string tile = xr.GetAttribute("tile");
                            this.LoadBgImage(href);
                            this.LoadBool(tile, out m_bTileBackground);
                        }
                    }
                    else if (xr.Name == "content") {
                        string w, h, x, y, r, href;
                        // Reads inner nodes until the matching content end tag, so resolution,
                        // projection and img are handled only inside content.
                        while (xr.Read() && (xr.NodeType != XmlNodeType.EndElement || xr.Name != "content")) {
                            if (xr.NodeType == XmlNodeType.Element) {
                                if (xr.Name == "resolution") {
                                    // Each content setting is applied only when the design has a
                                    // projection; otherwise the element is passed over.
                                    if (ContentProjectionExists) {
                                        w = xr.GetAttribute("w");
                                        h = xr.GetAttribute("h");
                                        s_Content.SetResolution(w, h);
                                    }
                                }
                                else if (xr.Name == "projection") {
                                    if (ContentProjectionExists) {
                                        x = xr.GetAttribute("x");
                                        y = xr.GetAttribute("y");
                                        w = xr.GetAttribute("w");
                                        h = xr.GetAttribute("h");
                                        r = xr.GetAttribute("rot");
                                        s_Content.SetLocation(x, y);
                                        s_Content.SetSize(w, h);
                                        s_Content.SetRotation(r);
                                    }
                                }
                                else if (xr.Name == "img") {
                                    if (ContentProjectionExists) {
                                        href = xr.GetAttribute("href");
                                        // The path goes through LoadContentImage and so through
                                        // LoadImage's folder search.
                                        LoadContentImage(href);
                                    }
                                }
                            }
                        }
                    }
                    else if (xr.Name == "group") {
                        nGroupID = Group.Alloc(); // automatically assigns a new group ID, replacing any previous ID
                    }
                    else if (xr.Name == "tile") {
                        string x, y, r;
                        string sModel = xr.GetAttribute("model");
                        string sID = xr.GetAttribute("ID");
                        x = xr.GetAttribute("x");
                        y = xr.GetAttribute("y");
                        r = xr.GetAttribute("rot");

                        // When MakeType returns null for the model string the tile element is
                        // skipped without a report.
                        TileableDisplay display = TileableDisplay.MakeType(sModel);
                        if (display != null) {
                            Tile t = new Tile();
                            t.ID = sID;
                            t.GroupID = nGroupID;
                            t.SetDisplay(display);
                            // Location and rotation are handed over as the raw attribute strings.
                            t.SetLocation(x, y);
                            t.SetRotation(r);
                            // Add appends in file order, so the file's tile order becomes the
                            // layer order, and registers the tile with the snap grid.
                            Add(t);
                        }
                    }
                } else if (xr.NodeType == XmlNodeType.EndElement) {
                    if (xr.Name == "group") {
                        nGroupID = Group.INVALID;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike LoadXML this does not clear the design first, so tiles from the file are added to
        /// any already present.
        /// </summary>
        public void ReadFromXML(string filePath) {
            try {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreComments = true;
                settings.IgnoreWhitespace = true;
                using (XmlReader xr = XmlReader.Create(filePath, settings)) {
                    this.ReadXML(xr);
                }
            } catch (Exception exc) {
                ErrorReport.ReportException(exc, "ReadFromXML");
            }
            return;
        }

        /// <summary>
        /// Runs after a read: fits the workspace when AutoWorkspace is on, then gives the content
        /// projection a resolution and size if it lacks them. Exceptions are reported, not thrown.
        /// </summary>
        public void ApplyPostReadAndRenderFixups() {
            try {
                if (this.AutoWorkspace)
                    this.FitWorkspaceAroundTiles();

                this.FixupContentProjection();
            } catch (Exception exc) {
                ErrorReport.ReportException(exc, "ApplyPostReadAndRenderFixups");
            }
        }

        private void ReadProtocolAttribute(XmlReader xr) {
            string proto = xr.GetAttribute("protocol");
            if (proto == "matrix")
                this.m_Protocol = DisplayProtocol.Matrix;
            else if (proto == "dhd")
                this.m_Protocol = DisplayProtocol.DHD;
            else
                this.m_Protocol = DisplayProtocol.Mosaic;
        }

        /// <summary>
        /// A negative count, the default, means count the selection first; the loop stops after
        /// exactly that many removals, so the count has to match the tiles actually selected.
        /// </summary>
        public void RemoveSelectedTiles(int nSelectionCount = -1, bool bRemoveFromSnapList = true) {
            if (nSelectionCount < 0) nSelectionCount = this.SelectionCount();

            int nToFind = nSelectionCount, i = 0, nFound = 0;
            Tile t = null;
            while (nFound < nToFind) {
                LinkedListNode<Tile> node;
                t = this.TileAt(i, out node);
                // A removed tile's successor slides into index i, so i only advances past
                // unselected tiles. Example: A selected, B, C selected removes A at i 0, passes B
                // at i 0, then removes C at i 1.
                if (t.Selected) {
                    t.Invalidate();
                    m_Tiles.Remove(node);
                    if (bRemoveFromSnapList && SnapGridExists) s_snapGrid.DelTile(t);
                    nFound++;
                }
                else
                    i++; // not incremented when removing a tile from the list!!!
            }
        }

        private void SetActiveActiveGap(string sGapMm) {
            try {
                float f = Utilities.str2sng(sGapMm);
                // Example: a gap read as 0, or as the default itself, ends up exactly the default;
                // only larger values are kept.
                if (f <= SnapGrid.mmActiveToActiveGapDefault)
                    f = SnapGrid.mmActiveToActiveGapDefault; // applied to the snap grid

                if (this.SnapGridExists)
                    this.s_snapGrid.mmActiveToActiveGap = f;
            } catch (Exception e) {
                ErrorReport.ReportException(e, "SetActiveActiveGap");
            }
        }

        private ComPort OpenComPort(int nComPort) {
            ComPort com = null;
            try {
                com = new ComPort();
                com.Port = nComPort;
                // Mosaic devices are opened at 115200 baud; Matrix and DHD both use 19200.
                if(this.m_Protocol == DisplayProtocol.Mosaic)
                    com.BaudRate = 115200;
                else 
                    com.BaudRate = 19200;
                com.Open();
                return com;
            } catch {
                // On any failure the partly set up port is closed and null returned; later writes
                // through it then fail inside ComPortWriteLine and come back as empty replies.
                CloseComPort(com);
                return null;
            }
        }

        private void CloseComPort(ComPort com) {
            try {
                try {
                    // Errors from Close are reported and swallowed, so this can run in finally
                    // blocks without replacing the caller's outcome.
                    com.Close();
                } catch (Exception e) {
                    ErrorReport.ReportException(e, "whence");
                }
            }
            finally {
            }
        }

        private string ComPortWriteLine(ComPort com, string cmd) {
            try {
                // Stale input is discarded first so the line read afterwards is the reply to this
                // command.
                com.ClearInputBuffer();
                com.WriteLine(cmd);
                // Fixed 200 ms pause for the device to answer before the read.
                System.Threading.Thread.Sleep(200); // ms
                return com.ReadLine();
            } catch {
                // Any failure, including a null port, yields an empty reply instead of an
                // exception.
                return "";
            }
        }

        public void ClearTilePTZ(Tile t, int nComPort) {
            ComPort com = null;
            try {
                try {
                    // Sends zeros for the tile's PTZ values in the design's protocol; replies are
                    // not checked.
                    if (m_Protocol == DisplayProtocol.Mosaic) {
                        com = OpenComPort(nComPort);
                        // Mosaic commands start with the tile ID and a space.
                        string pfx = t.ID;
                        ComPortWriteLine(com, pfx + " wall.mode=ptz");
                        ComPortWriteLine(com, pfx + " ptz = 0 0 0 0");
                    }
                    else if (m_Protocol == DisplayProtocol.Matrix) {
                        // Matrix commands take the form OP, tile ID, then register=value, using
                        // registers 1430 to 1432, the same ones SetTilePTZ fills with x, y and w.
                        string pfx = "OP " + t.ID + " ";
                        com = OpenComPort(nComPort);
                        ComPortWriteLine(com, pfx + "1430=0");
                        ComPortWriteLine(com, pfx + "1431=0");
                        ComPortWriteLine(com, pfx + "1432=0");
                    }
                    else if (m_Protocol == DisplayProtocol.DHD) {
                        // DHD commands carry no tile ID; the four zeroed values are sent between
                        // AIA=0 and AIA=1, the same bracket SetTilePTZ uses.
                        com = OpenComPort(nComPort);
                        ComPortWriteLine(com, "(AIA=0)");
                        ComPortWriteLine(com, "(TLX=0)");
                        ComPortWriteLine(com, "(TLY=0)");
                        ComPortWriteLine(com, "(TRX=0)");
                        ComPortWriteLine(com, "(BRX=0)");
                        ComPortWriteLine(com, "(AIA=1)");
                    }
                } catch (Exception e) {
                    ErrorReport.ReportException(e, "ClearTilePTZ");
                }
            } finally {
                CloseComPort(com);
            }
        }
        /// <summary>
        /// Computes PTZ values from the tile's active upper-left corner and inner width as
        /// fractions of the content projection, scaled to the protocol's integer range, plus an
        /// angle. All four stay 0 when there is no tile, no projection, or an exception.
        /// </summary>
        private void GetTilePTZ(Tile t, out int x, out int y, out int w, out int a) {
            a = x = y = w = 0;
            if (t != null && ContentProjectionExists) {
                try {
                    // Full scale is 65535 for Mosaic and DHD and 32767 for Matrix.
                    float floatMax = ushort.MaxValue;
                    if (m_Protocol == DisplayProtocol.Matrix)
                        floatMax = short.MaxValue;
                    float aRot;
                    PointF ul;
                    // For rotated content the tile corner is rotated back about the projection's
                    // location by the content angle, and the angle is taken relative to it, so the
                    // values are in the content's unrotated frame.
                    if (s_Content.Rotated) {
                        aRot = t.degRotation - s_Content.degRotation;
                        ul = t.mmActiveUL;
                        Trig.RotatePoint(ref ul, -s_Content.degRotation, s_Content.mmLocation);
                    } else {
                        aRot = t.degRotation;
                        ul = t.mmActiveUL;
                    }
                    // Fractions of the projection: a corner at the projection's origin gives 0 and
                    // one at its far edge gives 1.
                    float px = (ul.X - s_Content.mmLocation.X) / s_Content.mmSize.Width;
                    float py = (ul.Y - s_Content.mmLocation.Y) / s_Content.mmSize.Height;
                    float pw = t.Display.mmInner.Width / s_Content.mmSize.Width;
                    x = (int)Math.Round(px * floatMax, MidpointRounding.AwayFromZero);
                    // y is scaled by full scale divided by AspectRatio. Example in Mosaic with the
                    // projection at 0,0 sized 2000 by 1000 mm, AspectRatio 2, corner 500, 250 and
                    // inner width 1000: x = round(16383.75) = 16384, y = round(8191.875) = 8192, w
                    // = round(32767.5) = 32768, midpoints rounding away from zero.
                    y = (int)Math.Round(py * (floatMax / s_Content.AspectRatio), MidpointRounding.AwayFromZero);
                    w = (int)Math.Round(pw * floatMax, MidpointRounding.AwayFromZero);
                    if (m_Protocol == DisplayProtocol.Mosaic) {
                        // Angle in hundredths of a degree for Mosaic and Matrix and tenths for
                        // DHD, so 1.5 degrees becomes 150 or 15.
                        a = (int)Math.Round(aRot * 100, MidpointRounding.AwayFromZero);
                    } else if (m_Protocol == DisplayProtocol.Matrix) {
                        a = (int)Math.Round(aRot * 100, MidpointRounding.AwayFromZero);
                        // Matrix still computes the angle, but SetTilePTZ sends it only x, y and
                        // w; the notice appears on the first nonzero angle in the process.
                        if (a != 0 && !bAlreadyShowedMatrixRotationWarning) {
                            bAlreadyShowedMatrixRotationWarning = true;
                            MessageBox.Show("Matrix protocol does not support rotation. Rotation parameter ignored.", "Rotation Not Supported");
                        }
                    } else if (m_Protocol == DisplayProtocol.DHD) {
                        a = (int)Math.Round(aRot * 10, MidpointRounding.AwayFromZero);
                    }
                } catch (Exception e) {
                    ErrorReport.ReportException(e, "GetTilePTZ");
                }
            }
        }
        /// <summary>
        /// Space-separated x, y, w and a, the order SetTilePTZ sends for Mosaic, and the text
        /// WriteTileToXML stores as the PTZ attribute.
        /// </summary>
        private string GetTilePTZ(Tile t) {
            int x, y, w, a;
            GetTilePTZ(t, out x, out y, out w, out a);
            return x.ToString() + " " + y.ToString() + " " + w.ToString() + " " + a.ToString();
        }
        /// <summary>
        /// Computes the values first and opens the port only inside the branch for the design's
        /// protocol; nothing is sent without a tile and a content projection.
        /// </summary>
        public void SetTilePTZ(Tile t, int nComPort) {
            if (t != null && ContentProjectionExists) {
                ComPort com = null;
                try {
                    try {
                        int x, y, w, a;
                        GetTilePTZ(t, out x, out y, out w, out a);
                        if (m_Protocol == DisplayProtocol.Mosaic) {
                            com = OpenComPort(nComPort);
                            string pfx = t.ID;
                            ComPortWriteLine(com, pfx + " wall.mode=ptz");
                            ComPortWriteLine(com, pfx + " ptz = " + x.ToString() + " " + y.ToString() + " " + w.ToString() + " " + a.ToString());
                        } else if (m_Protocol == DisplayProtocol.Matrix) {
                            string pfx = "OP " + t.ID + " ";
                            com = OpenComPort(nComPort);
                            ComPortWriteLine(com, pfx + "1430=" + x.ToString());
                            ComPortWriteLine(com, pfx + "1431=" + y.ToString());
                            ComPortWriteLine(com, pfx + "1432=" + w.ToString());
                        } else if (m_Protocol == DisplayProtocol.DHD) {
                            com = OpenComPort(nComPort);
                            ComPortWriteLine(com, "(AIA=0)");
                            // DHD receives x, y, w and the angle on TLX, TLY, TRX and BRX, in that
                            // order.
                            ComPortWriteLine(com, "(TLX=" + x.ToString() + ")");
                            ComPortWriteLine(com, "(TLY=" + y.ToString() + ")");
                            ComPortWriteLine(com, "(TRX=" + w.ToString() + ")");
                            ComPortWriteLine(com, "(BRX=" + a.ToString() + ")");
                            ComPortWriteLine(com, "(AIA=1)");
                        }
                    } catch (Exception e) {
                        ErrorReport.ReportException(e, "SetTilePTZ");
                    }
                } finally {
                    CloseComPort(com);
                }
            }
        }

        /// <summary>
        /// Only the Mosaic branch for the AD55 model and the DHD branch talk to the port; the
        /// remaining cases just show a message box.
        /// </summary>
        public void SetupVideoInputAndOutput(Tile t, int nComPort) {
            ComPort com = null;
            try {
                try {
                    if(this.m_Protocol==DisplayProtocol.Mosaic) {
                        if (t.Display.Model == "AD55") {
                            MessageBox.Show("Warning: applying post-DSE AD55 workaround.", "WORKAROUND WARNING");
                            com = OpenComPort(nComPort);
                            string cmdPrefix = t.ID;
                            ComPortWriteLine(com, cmdPrefix + " panel.select = AD22");
                            // Half-second pauses between the three commands, on top of the 200 ms
                            // wait inside each write.
                            System.Threading.Thread.Sleep(500); // ms
                            ComPortWriteLine(com, cmdPrefix + " gray.balance(red) = 16");
                            System.Threading.Thread.Sleep(500); // ms
                            ComPortWriteLine(com, cmdPrefix + " panel.select = AD55");
                        } else {
                            MessageBox.Show("Mosaic protocol is not implemented.", "Error Not Supported");
                        }
                    }
                    else if (this.m_Protocol == DisplayProtocol.Matrix) {
                        MessageBox.Show("Nothing implemented for Matrix video input/output setup.", "Warning Not Implemented");
                    }
                    else if (this.m_Protocol == DisplayProtocol.DHD) {
                        // A fixed DHD command sequence, followed by a message box about the fixed
                        // output timing.
                        com = OpenComPort(nComPort);
                        ComPortWriteLine(com, "(PAS=\"DEVICE_PASSWORD\")");
                        ComPortWriteLine(com, "(APO=1)");
                        ComPortWriteLine(com, "(CND=1)");
                        ComPortWriteLine(com, "(INS=7)");
                        ComPortWriteLine(com, "(OUR=1)");
                        ComPortWriteLine(com, "(OUT=11)");
                        MessageBox.Show("WARNING: DHD output timing is hardcoded to WXGA");
                    }
                } catch (Exception e) {
                    ErrorReport.ReportException(e, "SetupVideoInputAndOutput");
                }
            } finally {
                CloseComPort(com);
            }
        }

        /// <summary>
        /// Millimetres become meters before the size check, so the 10 mm minimum applies here too.
        /// </summary>
        public void SetWorkspaceSizeMm(float mmWidth, float mmHeight) {
            SetWorkspaceSizeMeters(mmWidth / 1000.0f, mmHeight / 1000.0f);
        }
        public void SetWorkspaceSizeMeters(float metersWidth, float metersHeight) {
            // Both sides fall back together: 3.0 by 0.005 m becomes 4.00 by 2.50, not 3.0 by the
            // default height.
            if (metersWidth <= kMinWorkspaceDimension || metersHeight <= kMinWorkspaceDimension) {
                m_Workspace.Width = kDefWorkspaceWidth;
                m_Workspace.Height = kDefWorkspaceHeight;
            }
            else {
                m_Workspace.Width = metersWidth;
                m_Workspace.Height = metersHeight;
            }
        }
        /// <summary>
        /// Parse failures are reported and leave the workspace unchanged.
        /// </summary>
        private void SetWorkspaceSizeMeters(string sMetersWidth, string sMetersHeight) {
            try {
                float w = Utilities.str2sng(sMetersWidth);
                float h = Utilities.str2sng(sMetersHeight);
                SetWorkspaceSizeMeters(w, h);
            } catch (Exception e) {
                ErrorReport.ReportException(e, "SetWorkspaceSize");
            }
        }

        private void SetAutoWorkspace(string sAuto) {
            try {
                // A missing attribute gives null, which converts to false; non-boolean text is
                // reported and leaves AutoWorkspace as it was.
                this.AutoWorkspace = Convert.ToBoolean(sAuto);
            } catch (Exception e) {
                ErrorReport.ReportException(e, "SetAutoWorkspace");
            }
        }

        /// <summary>
        /// Supplies a default pixel resolution and a fitted physical size when the content
        /// projection has none; s_Content must exist.
        /// </summary>
        private void FixupContentProjection() {
            bool bRefreshUI = false;
            if (s_Content.Resolution.Width <= 0 || s_Content.Resolution.Height <= 0) {
                s_Content.SetDefaultResolution();
                bRefreshUI = true;
            }
            // A nonpositive size is refitted around the tiles, or to the full workspace when there
            // are none.
            if (s_Content.mmSize.Width <= 0 || s_Content.mmSize.Height <= 0) {
                if (m_Tiles.Count > 0)
                    FitContentAroundTiles();
                else
                    Content.Fit(0, 0, mmWorkspaceWidth, mmWorkspaceHeight,true);
                
                // When the size was refitted the explicit view update below is skipped, even if
                // the resolution was also reset.
                bRefreshUI = false;
            }
            if (bRefreshUI)
                Content.UpdateView();
        }

        /// <summary>
        /// bWriteSelectedTilesOnly produces a fragment holding only the mosaic element, its
        /// protocol and the tiles, with no workspace, background or content.
        /// </summary>
        private void WriteXML(XmlWriter xw, bool bWriteSelectedTilesOnly = false) {
            xw.WriteStartElement("mosaic");
            xw.WriteAttributeString("rev", "0");
            WriteProtocolAttribute(xw);
            if (!bWriteSelectedTilesOnly) {
                xw.WriteStartElement("workspace");
                xw.WriteAttributeString("w", this.m_Workspace.Width.ToString());
                xw.WriteAttributeString("h", this.m_Workspace.Height.ToString());
                xw.WriteAttributeString("auto", this.AutoWorkspace.ToString());
                if (this.SnapGridExists) {
                    xw.WriteAttributeString("gap", this.s_snapGrid.mmActiveToActiveGap.ToString());
                }
                xw.WriteEndElement();
                if (s_bgImage != null && m_bgImageFilepath != null && m_bgImageFilepath.Length > 0) {
                    xw.WriteStartElement("background");
                    xw.WriteStartElement("img");
                    xw.WriteAttributeString("href", m_bgImageFilepath);
                    xw.WriteAttributeString("tile", m_bTileBackground.ToString());
                    xw.WriteEndElement();   // "img"
                    xw.WriteEndElement();   // "background"
                }
                if (ContentProjectionExists) {
                    // Writing changes the projection in place first, so saving can alter the
                    // design's content size and resolution.
                    this.FixupContentProjection();
                    xw.WriteStartElement("content");
                    xw.WriteStartElement("resolution");
                    xw.WriteAttributeString("w", s_Content.Resolution.Width.ToString());
                    xw.WriteAttributeString("h", s_Content.Resolution.Height.ToString());
                    xw.WriteEndElement();   // "resolution"
                    xw.WriteStartElement("projection");
                    xw.WriteAttributeString("x", s_Content.mmLocation.X.ToString());
                    xw.WriteAttributeString("y", s_Content.mmLocation.Y.ToString());
                    xw.WriteAttributeString("w", s_Content.mmSize.Width.ToString());
                    xw.WriteAttributeString("h", s_Content.mmSize.Height.ToString());
                    xw.WriteAttributeString("rot", s_Content.degRotation.ToString());
                    xw.WriteEndElement();   // "projection"
                    if (s_Content.ImageFilepathIsSet) {
                        xw.WriteStartElement("img");
                        xw.WriteAttributeString("href", s_Content.ImageFilepath);
                        xw.WriteEndElement();   // "img"
                    }
                    xw.WriteEndElement();   // "content"
                }
            }
            
            // A group is written once, where its first member appears in layer order, with all
            // members nested inside, so its tiles become contiguous in the file and in the list
            // ReadXML rebuilds.
            HashSet<int> groupIDsProcessedAlready = new HashSet<int>();
            for (int i = 0; i < m_Tiles.Count; ++i) {
                LinkedListNode<Tile> node;
                Tile t = TileAt(i, out node);
                if (!bWriteSelectedTilesOnly || t.Selected) {
                    if (t.GroupID == Group.INVALID) {
                        WriteTileToXML(xw, t);
                    } else if (!groupIDsProcessedAlready.Contains(t.GroupID)) {
                        xw.WriteStartElement("group");
                        // Members are taken from the whole list regardless of selection, so in
                        // selection-only mode one selected tile brings its entire group along.
                        foreach (Tile tMember in m_Tiles) {
                            if (tMember.GroupID == t.GroupID) {
                                WriteTileToXML(xw, tMember);
                            }
                        }
                        xw.WriteEndElement(); // "group"
                        groupIDsProcessedAlready.Add(t.GroupID);
                    }
                }
            }
            xw.WriteEndElement();   // "mosaic"
        }

        /// <summary>
        /// The viewBox is the projection's size in mm while width and height are its pixel
        /// resolution, so viewers scale millimetres to output pixels.
        /// </summary>
        private void WriteSVG(XmlWriter xw) {
            if (!ContentProjectionExists) throw new Exception("Content projection must exist.");
            FixupContentProjection();

            xw.WriteStartElement("svg", "http://www.w3.org/2000/svg");
            xw.WriteAttributeString("version", "1.1");
            xw.WriteAttributeString("width", this.s_Content.Resolution.Width.ToString()+"px");
            xw.WriteAttributeString("height", this.s_Content.Resolution.Height.ToString()+"px");
            
            string mmw = this.s_Content.mmSize.Width.ToString();
            string mmh = this.s_Content.mmSize.Height.ToString();
            xw.WriteAttributeString("viewBox", "0 0 "+mmw+" "+mmh);

            xw.WriteAttributeString("enable-background", "new");

            xw.WriteStartElement("path");
            xw.WriteStartAttribute("d");

            // The outer rectangle runs down, right, then up, while each tile outline below runs
            // upper-left, upper-right, lower-right, lower-left, the opposite turning direction, so
            // under SVG's default nonzero fill rule the tile areas become holes in the filled
            // background.
            xw.WriteString("M0,0v" + mmh + "h" + mmw + "v-" + mmh + "z"); // background

            PointF cpUL;
            this.Content.GetAnchorMm(RectAnchor.UpLeft, out cpUL);
            bool rotated = this.s_Content.Rotated;

            foreach (Tile t in m_Tiles) {
                xw.WriteRaw("\n"); // each tile on its own line
                
                // Transforms go to tMosaic, the Tile constructed from t: rotated back by the
                // content angle about the projection's upper-left corner, then shifted so that
                // corner is the SVG origin.
                Tile tMosaic = new Tile(t);
                if (rotated) {
                    tMosaic.IncrementRotation(-s_Content.degRotation, cpUL);
                }
                tMosaic.MoveByOffsetMm(-cpUL.X, -cpUL.Y);

                PointF pt;
                tMosaic.GetActiveAnchorMm(RectAnchor.UpLeft, out pt);
                xw.WriteString("M" + pt.X.ToString() + "," + pt.Y.ToString());

                tMosaic.GetActiveAnchorMm(RectAnchor.UpRight, out pt);
                xw.WriteString("L" + pt.X.ToString() + "," + pt.Y.ToString());

                tMosaic.GetActiveAnchorMm(RectAnchor.DownRight, out pt);
                xw.WriteString("L" + pt.X.ToString() + "," + pt.Y.ToString());

                tMosaic.GetActiveAnchorMm(RectAnchor.DownLeft, out pt);
                xw.WriteString("L" + pt.X.ToString() + "," + pt.Y.ToString() + "z");
            }
            xw.WriteEndAttribute(); // "d"
            xw.WriteEndElement(); // "path"

            xw.WriteEndElement(); // "svg"
        }
        
        private void WriteToSVG(string filePath) {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // The writer is disposed, completing the file, when the using block ends.
            using (XmlWriter xw = XmlWriter.Create(filePath, settings)) {
                this.WriteSVG(xw);
            }
        }

        /// <summary>
        /// Writes the full design to a file; unlike ToXML, exceptions reach the caller.
        /// </summary>
        public void WriteToXML(string filePath) {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter xw = XmlWriter.Create(filePath, settings)) {
                this.WriteXML(xw);
            }
        }

        /// <summary>
        /// Writes what ReadXML reads back (model, ID, x, y, rot) plus the PTZ string and the centre
        /// in mm and in feet and inches, which ReadXML ignores.
        /// </summary>
        private void WriteTileToXML(XmlWriter xw, Tile t) {
            xw.WriteStartElement("tile");
            xw.WriteAttributeString("model", t.Display.Model);
            xw.WriteAttributeString("ID", t.ID);
            xw.WriteAttributeString("x", t.mmLocation.X.ToString());
            xw.WriteAttributeString("y", t.mmLocation.Y.ToString());
            xw.WriteAttributeString("rot", t.degRotation.ToString());
            
            // Comes out as zeros when the design has no content projection.
            string sPTZ = GetTilePTZ(t);
            xw.WriteAttributeString("PTZ", sPTZ);

            PointF ctr;
            t.GetAnchorMm(RectAnchor.Center, out ctr);
            xw.WriteAttributeString("ctrX", ctr.X.ToString());
            xw.WriteAttributeString("ctrY", ctr.Y.ToString());

            // Dividing mm by 25.4 gives inches for FormatFtIn; a centre at 1524 mm is 60 inches.
            string sCtrXftin = Utilities.FormatFtIn(ctr.X / 25.4, false, false, true, false);
            string sCtrYftin = Utilities.FormatFtIn(ctr.Y / 25.4, false, false, true, false);
            xw.WriteAttributeString("ctrXftin", sCtrXftin);
            xw.WriteAttributeString("ctrYftin", sCtrYftin);

            xw.WriteEndElement();   // tile
        }

        /// <summary>
        /// Inverse of ReadProtocolAttribute, so all three protocols round-trip.
        /// </summary>
        private void WriteProtocolAttribute(XmlWriter xw) {
            string sProtocol = "";
            if (m_Protocol == DisplayProtocol.Matrix)
                sProtocol = "matrix";
            else if (m_Protocol == DisplayProtocol.DHD)
                sProtocol = "dhd";
            else
                sProtocol = "mosaic";
            xw.WriteAttributeString("protocol", sProtocol);
        }

        /// <summary>
        /// Writes into a StringBuilder and returns null instead of throwing when writing fails.
        /// </summary>
        public string ToXML(bool bWriteSelectedTilesOnly = false) {
            try {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                using (System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(sb, settings)) {
                    this.WriteXML(xw, bWriteSelectedTilesOnly);
                }
                return sb.ToString();
            } catch (Exception e) {
                ErrorReport.ReportException(e, "ToXML");
                return null;
            }
        }

        public string WriteSelectionToXML() {
            return this.ToXML(true);
        }

        /// <summary>
        /// Counts selected tiles, returning 0 if enumeration throws.
        /// </summary>
        public int SelectionCount() {
            try {
                int ret = 0;
                foreach (Tile t in m_Tiles)
                    if (t.Selected) ret++;
                return ret;
            } catch {
                return 0;
            }
        }
        /// <summary>
        /// Counts each group once: three loose tiles plus four grouped tiles from two groups give
        /// 5.
        /// </summary>
        public int SelectionCountGroups() {
            try {
                int nSinglesCount = 0;
                HashSet<int> nGrps = new HashSet<int>();
                foreach (Tile t in m_Tiles) {
                    if (t.Selected) {
                        if(t.GroupID == Group.INVALID) 
                            nSinglesCount++;
                        else 
                            nGrps.Add(t.GroupID);
                    }
                }
                return nSinglesCount + nGrps.Count;
            } catch {
                return 0;
            }
        }
        /// <summary>
        /// One pass returns both the count and the backmost selected tile; t_out stays null when
        /// nothing is selected.
        /// </summary>
        public int SelectionCountAndGetFirstSelected(out Tile t_out) {
            t_out = null;
            try {
                int ret = 0;
                foreach (Tile t in m_Tiles) {
                    if (t.Selected) {
                        if (ret == 0)
                            t_out = t;
                        ret++;
                    }
                }
                return ret;
            } catch {
                return 0;
            }
        }
        /// <summary>
        /// Get the first selected tile, not necessarily the one that was selected first.
        /// </summary>
        /// <returns>The first selected tile in the design.</returns>
        public Tile SelectionGetFirstSelected() {
            try {
                foreach (Tile t in m_Tiles) {
                    if (t.Selected) return t;
                }
            } catch (Exception e) {
                ErrorReport.ReportException(e, "whence");
            }
            return null;
        }

        public bool SelectionIsEmpty {
            get {
                try {
                    return this.SelectionCount() == 0;
                } catch {
                    return true;
                }
            }
        }

        /// <summary>
        /// Group.INVALID is ignored so this never touches every ungrouped tile at once; only tiles
        /// whose state changes are invalidated.
        /// </summary>
        public void SelectGroup(int groupID, bool bSelect) {
            if (groupID != Group.INVALID) {
                foreach (Tile t in m_Tiles) {
                    if (t.GroupID == groupID) {
                        if (t.Selected != bSelect) {
                            t.Selected = bSelect;
                            t.Invalidate();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only tiles whose selection changes lose focus and are invalidated; when selecting, the
        /// backmost tile then receives focus.
        /// </summary>
        public void DoSelectAll(bool bSelected = true) {
            try {
                foreach (Tile t in m_Tiles) {
                    if (t.Selected != bSelected) {
                        t.Selected = bSelected;
                        t.Focused = false;
                        t.Invalidate();
                    }
                }
                if (bSelected && m_Tiles.Count > 0) {
                    m_Tiles.First.Value.Focused = true;
                }
            } catch (Exception e) {
                ErrorReport.ReportException(e, "DoSelectAll");
            }
        }
        public void DoSelectNone() {
            this.DoSelectAll(false);
        }
        /// <summary>
        /// Copies every selected tile, moves the selection onto the copies and offsets them by
        /// mmDx, mmDy.
        /// </summary>
        public void SelectionDuplicate(float mmDx, float mmDy) {
            try {
                System.Collections.ArrayList newTiles = new System.Collections.ArrayList();
                bool bMoveNewTiles = (mmDx != 0) || (mmDy != 0);
                // Maps each source group ID to one newly allocated ID, so copies of a group stay
                // together as a new group separate from the original.
                Dictionary<int, int> newGroups = new Dictionary<int,int>();
                foreach (Tile tSel in m_Tiles) {
                    if (tSel.Selected) {
                        Tile tNew = new Tile(tSel);
                        newTiles.Add(tNew);

                        tSel.Selected = false;  // deselect source list
                        tSel.Focused = false;
                        tNew.Selected = true;   // select new list

                        if (tSel.GroupID != Group.INVALID) { //re-group new tiles together with new group ID
                            int nGroupID;
                            if (newGroups.ContainsKey(tSel.GroupID)) {
                                nGroupID = newGroups[tSel.GroupID];
                            } else {
                                nGroupID = Group.Alloc();
                                newGroups.Add(tSel.GroupID, nGroupID);
                            }
                            tNew.GroupID = nGroupID;
                        }
                        
                        if (bMoveNewTiles)
                            tNew.MoveByOffsetMm(mmDx, mmDy);

                        if (this.SnapGridExists)
                            this.s_snapGrid.AddTile(tNew);
                    }
                }
                // Copies are appended after the loop because adding to m_Tiles while enumerating
                // it throws InvalidOperationException; they end up frontmost in their original
                // relative order.
                foreach (Tile tNew in newTiles) {
                    m_Tiles.AddLast(tNew);
                }
            } catch (Exception e) {
                ErrorReport.ReportException(e, "SelectionDuplicate");
            }
        }
        /// <summary>
        /// Passing Group.INVALID ungroups the selection; any other ID merges it into that group.
        /// </summary>
        public void SelectionSetGroupID(int groupID) {
            foreach (Tile t in m_Tiles) {
                if (t.Selected) {
                    t.GroupID = groupID;
                    t.Invalidate();
                }
            }
        }

        // Returns the number of tiles found within the selection bounds.
        public int SelectionGetBounds(out float x, out float y, out float w, out float h) {
            return this.TilesGetBounds(out x, out y, out w, out h, true, false);
        }
        /// <summary>
        /// Same as SelectionGetBounds but over active areas, through GetActiveMinMax.
        /// </summary>
        public int SelectionGetActiveBounds(out float x, out float y, out float w, out float h) {
            return this.TilesGetBounds(out x, out y, out w, out h, true, true);
        }
        /// <summary>
        /// Returns bounds in mm as corner and extent, treating the third and fourth outputs of
        /// GetMinMax as maximum edges. Example: tiles spanning 0 to 500 by 0 to 300 and 600 to 1100
        /// by 100 to 400 give x 0, y 0, w 1100, h 400.
        /// </summary>
        public int TilesGetBounds(out float x, out float y, out float w, out float h, bool bSelectedTilesOnly = false, bool bActiveArea = false) {
            int nTilesFound = 0;
            // Sentinels of plus and minus 1e8; when no tile matches they remain, w and h come out
            // as -2e8, and callers go by the returned count.
            float minx = 1e8f, miny = 1e8f, maxx = -1e8f, maxy = -1e8f;
            foreach (Tile t in m_Tiles) {
                if (!bSelectedTilesOnly || t.Selected) {
                    float tx, ty, tw, th;
                    if (bActiveArea)
                        t.GetActiveMinMax(out tx, out ty, out tw, out th);
                    else
                        t.GetMinMax(out tx, out ty, out tw, out th);
                    if (tx < minx) minx = tx;
                    if (tw > maxx) maxx = tw;
                    if (ty < miny) miny = ty;
                    if (th > maxy) maxy = th;
                    nTilesFound++;
                }
            }
            x = minx;
            y = miny;
            w = maxx - minx;
            h = maxy - miny;
            return nTilesFound;
        }

        public void SetGap(float mmNewGap) {
            if (this.SnapGridExists) {
                // A new gap moves the snap positions, so the grid is rebuilt; the call does
                // nothing without a snap grid.
                this.s_snapGrid.mmActiveToActiveGap = mmNewGap;
                this.DoRebuildSnapGrid();
            }
        }

        /// <summary>
        /// Hands the view to every tile and the projection; the snap tolerance is 8 screen pixels
        /// in mm, so it stays the same on screen at any zoom.
        /// </summary>
        public void SetView(View newView) {
            this.s_View = newView;
            foreach (Tile t in m_Tiles)
                t.SetView(newView);
            if (ContentProjectionExists)
                s_Content.SetView(newView);

            if (SnapGridExists && newView != null)
                s_snapGrid.mmTolerance = newView.PixelsToMmSize(8f);
        }

        /// <summary>
        /// Refreshes tiles and projection and recomputes the 8-pixel snap tolerance from the stored
        /// view, whose zoom may have changed since SetView.
        /// </summary>
        public void UpdateView() {
            foreach (Tile t in m_Tiles)
                t.UpdateView();
            if (ContentProjectionExists)
                s_Content.UpdateView();

            if (SnapGridExists && s_View != null)
                s_snapGrid.mmTolerance = s_View.PixelsToMmSize(8f);
        }
    }
}
