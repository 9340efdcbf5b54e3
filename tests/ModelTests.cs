/*
 * Tests the design model the way the host program drives it. The Designs helpers build a view,
 * catalogue tiles and a design, and the test classes use them to load the catalogue, select, copy,
 * reorder and remove tiles, fit the workspace and the content, snap points and rotate a tile. Each
 * test builds its own view and design. Sizes are in millimetres, and the view's scale turns them
 * into client pixels at 10 mm a pixel unless a test sets another. The catalogue tile used here is
 * 1215 by 685.8 mm, with its active area 2.7 mm in from each outer edge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using MosaicDesigner;
using View = MosaicDesigner.View;
using Veltevan;
using Xunit;

namespace Tests
{
    /// <summary>Designs made as the host program makes them: catalogue tiles, a view on a control.</summary>
    static class Designs
    {
        /// <summary>
        /// The default of 10 mm a pixel is what the pixel coordinates in the picking and snapping
        /// tests are worked out from: a tile 1215 mm wide covers 121.5 pixels.
        /// </summary>
        public static View NewView(float mmPerPixel = 10f)
        {
            // The view needs a control to sit on; a bare Panel is enough and is never shown.
            View v = new View(new Panel());
            v.ScaleMmPerPixel = mmPerPixel;
            v.Mode = ViewMode.Design;
            return v;
        }

        public static Tile NewTile(float x, float y, string id = "", float rot = 0)
        {
            // Init is called on every tile so that the catalogue is loaded before MakeType looks a
            // model up, whichever test runs first.
            TileableDisplay.Init();
            // MakeType gives each tile its own copy of the catalogue type, as the catalogue test
            // shows with NotSame.
            Tile t = new Tile(TileableDisplay.MakeType("AD55"));
            t.ID = id;
            t.SetLocation(x, y);
            t.SetRotation(rot);
            return t;
        }

        /// <summary>A design holding the given tiles, joined to a view.</summary>
        public static MosaicDesign New(View view, bool content, params Tile[] tiles)
        {
            // Errors are then only logged, so no test blocks on a modal message box.
            ErrorReport.ShowMsgBox = false;
            MosaicDesign d = new MosaicDesign(content, true);
            foreach (Tile t in tiles) d.Add(t);
            // The view is joined only after every tile has been added.
            d.SetView(view);
            return d;
        }

        public static string SolidPng(DirectoryInfo dir, string name, Color c)
        {
            string path = Path.Combine(dir.FullName, name);
            // The 64 by 36 image has the same 16:9 shape as the default content resolution.
            using (Bitmap b = new Bitmap(64, 36))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
                b.Save(path, ImageFormat.Png);
            }
            return path;
        }
    }

    public class CatalogueTests
    {
        [Fact]
        public void M1_CatalogueLoadsFromBesideTheProgram()
        {
            TileableDisplay.Init();
            Assert.True(TileableDisplay.tilesList.ContainsKey("AD55"));
            bool portrait;
            // Adding the portrait suffix to a model name still finds the type, and it sets the out
            // flag.
            TileableDisplay ad55 = TileableDisplay.Find("AD55 (portrait)", out portrait);
            Assert.True(portrait);
            Assert.Equal(new Size(1920, 1080), ad55.Resolution);
            Assert.Equal(90, ad55.PortraitAngle);
            Assert.True(ad55.mmInner.Width < ad55.mmOuter.Width && ad55.mmInsideOffset.X > 0);

            TileableDisplay copy = TileableDisplay.MakeType("AD55");
            Assert.NotSame(ad55, copy);
            Assert.Equal(ad55.mmOuter, copy.mmOuter);
            Assert.Equal(ad55.Name, copy.Name);
            // An unknown name and a null name both give null rather than throwing, and Find also
            // clears the portrait flag.
            Assert.Null(TileableDisplay.MakeType("NoSuchModel"));
            Assert.Null(TileableDisplay.MakeType(null));
            Assert.Null(TileableDisplay.Find("NoSuchModel extra", out portrait));
            Assert.False(portrait);
        }
    }

    public class DesignEditingTests
    {
        [Fact]
        public void M2_SelectDuplicateReorderRemoveAndPick()
        {
            View v = Designs.NewView();
            Tile a = Designs.NewTile(0, 0, "1"), b = Designs.NewTile(1300, 0, "2");
            Tile c = Designs.NewTile(0, 800, "3"), d = Designs.NewTile(1300, 800, "4");
            // The tiles form a 2 by 2 wall: 1300 mm apart across and 800 mm apart down, so each
            // pair has a gap between the tiles.
            MosaicDesign design = Designs.New(v, false, a, b, c, d);

            design.DoSelectAll();
            Assert.Equal(4, design.SelectionCount());
            // After select-all, the focus goes to the first tile in the design's list.
            Assert.Same(a, design.GetFocusedTile());
            design.DoSelectNone();
            Assert.Equal(0, design.SelectionCount());
            Assert.Null(design.GetFocusedTile());

            c.Selected = d.Selected = true;
            // c and d share a newly allocated group number, while a and b stay at 0, which means
            // no group.
            int g = Group.Alloc();
            design.SelectionSetGroupID(g);
            design.DoSelectNone();
            b.Selected = true;
            // Passing true adds the group to the current selection, so b stays selected and the
            // count becomes 3.
            design.SelectGroup(g, true);
            Assert.Equal(3, design.SelectionCount());
            Assert.Equal(2, design.SelectionCountGroups());          // b, and the group
            Assert.Same(b, design.SelectionGetFirstSelected());
            Tile first;
            Assert.Equal(3, design.SelectionCountAndGetFirstSelected(out first));
            Assert.Same(b, design.GetFocusedTile());
            Assert.True(b.Focused);

            // The copies are offset by 2000 mm down and go to the end of the list in list order,
            // which is b, c, d. The b copy lands at 1300, 2000. The c and d copies get a new group
            // of their own, so they are not joined to the originals' group.
            design.SelectionDuplicate(0, 2000);
            Tile[] all = design.m_Tiles.ToArray();
            Assert.Equal(7, all.Length);
            Tile[] copies = all.Skip(4).ToArray();
            Assert.All(copies, t => Assert.True(t.Selected));
            Assert.All(all.Take(4), t => Assert.False(t.Selected));
            Assert.Equal(new PointF(1300, 2000), copies[0].mmLocation);
            Assert.Equal(0, copies[0].GroupID);
            Assert.NotEqual(g, copies[1].GroupID);
            Assert.NotEqual(0, copies[1].GroupID);
            Assert.Equal(copies[1].GroupID, copies[2].GroupID);
            Assert.Equal(new PointF(0, 2800), copies[1].mmLocation);

            // The copies are moved to the start of the list in their own order; passing true then
            // moves them back to the end.
            design.DoMoveSelectionToFrontOrBack(false);              // copies to the back, in order
            Assert.Equal(copies.Concat(new[] { a, b, c, d }), design.m_Tiles);
            design.DoMoveSelectionToFrontOrBack(true);
            Assert.Equal(new[] { a, b, c, d }.Concat(copies), design.m_Tiles);

            // picking in client pixels at 10 mm a pixel: b spans 130..251 x 0..68
            Assert.Same(b, design.PickTile(new Point(190, 30)));
            Assert.Null(design.PickTile(new Point(500, 30)));

            // Only the selected copies go, and the four originals keep their order.
            design.RemoveSelectedTiles();
            Assert.Equal(new[] { a, b, c, d }, design.m_Tiles);
            // 140, 210 pixels is 1400, 2100 mm, inside where the b copy lay (1300 to 2515 by 2000
            // to 2685.8), so a null result shows that the copy is gone and not just hidden.
            Assert.Null(design.PickTile(new Point(140, 210)));       // where the b copy was
        }

        [Fact]
        public void Rules_PickingAndSelectionEdges()
        {
            View v = Designs.NewView();
            Tile a = Designs.NewTile(0, 0, "1");
            MosaicDesign design = Designs.New(v, false, a);
            a.Selected = true;
            // Picking 60, 30 pixels, where both tiles lie, returns the later tile in the list,
            // which is the copy.
            design.SelectionDuplicate(0, 0);                         // an exact copy lies on top
            Tile top = design.m_Tiles.Last.Value;
            Assert.Same(top, design.PickTile(new Point(60, 30)));
            design.DoSelectAll();
            design.DoMoveSelectionToFrontOrBack(true);               // all selected: nothing to reorder
            Assert.Same(top, design.m_Tiles.Last.Value);
            design.SelectGroup(0, false);                            // group 0 is no group
            Assert.Equal(2, design.SelectionCount());
            design.RemoveSelectedTiles();
            // An empty design has no first tile and no first selected tile.
            Assert.Null(design.FirstTile);
            Assert.Null(design.SelectionGetFirstSelected());
        }
    }

    public class LayoutTests
    {
        /// <summary>
        /// These are the tile's outer width and height in mm.
        /// </summary>
        const float W = 1215.0f, H = 685.8f;

        [Fact]
        public void M3_FitCenterContentBoundsSchmearSnapAndRotation()
        {
            View v = Designs.NewView();
            // The tiles span 500 to 3800 + W, which is 3300 + W = 4515 mm.
            Tile a = Designs.NewTile(500, 300, "1"), b = Designs.NewTile(2000, 300, "2"), c = Designs.NewTile(3800, 300, "3");
            MosaicDesign d = Designs.New(v, true, a, b, c);

            // Fitting moves the tiles so that their bounds start at 0, 0 and sets the workspace to
            // those bounds, 4515 by 685.8 mm. It returns true only when something changed, which
            // is why the second call gives false.
            Assert.True(d.FitWorkspaceAroundTiles());
            Assert.Equal(new PointF(0, 0), a.mmLocation);
            Assert.Equal(3300 + W, d.mmWorkspaceWidth, 1);
            Assert.Equal(H, d.mmWorkspaceHeight, 1);
            Assert.False(d.FitWorkspaceAroundTiles());               // already fitted

            // In a 6000 by 2000 mm workspace, centring puts the 4515 mm design at x = 742.5 and y
            // = (2000 − 685.8) / 2 = 657.1.
            d.SetWorkspaceSizeMeters(6f, 2f);
            Assert.True(d.CenterDesignInWorkspace());
            float x, y, w, h;
            Assert.Equal(3, d.TilesGetBounds(out x, out y, out w, out h));
            Assert.Equal((6000 - w) / 2, x, 1);
            Assert.Equal((2000 - H) / 2, y, 1);
            PointF moved; SnapList mx, my;
            // The point lies 30 mm right of a's active left edge (x + 2.7), within the 80 mm
            // tolerance, so it is pulled back onto that edge. The grid has therefore followed the
            // centred tiles.
            d.Grid.Snap(x + 2.7f + 30, 5000, out moved, out mx, out my);   // the grid follows the tiles
            Assert.Equal(x + 2.7f, moved.X, 2);

            // The content takes the design's width, 4515 mm, and its height comes from the 1920 by
            // 1080 resolution, 2539.7 mm. It is centred on the tiles vertically, so its top lies
            // above them.
            Assert.True(d.FitContentAroundTiles());                  // fills: 16:9 over a wide design
            Assert.Equal(w, d.Content.mmSize.Width, 1);
            Assert.Equal(w * 1080 / 1920, d.Content.mmSize.Height, 1);
            Assert.Equal(y + (H - d.Content.mmSize.Height) / 2, d.Content.mmLocation.Y, 1);
            // Changing the resolution keeps the width and derives the height again: 4515 × 1024 /
            // 1280 = 4515 / 1.25.
            d.Content.ChangeResolution(1280, 1024);
            Assert.Equal(w / 1.25f, d.Content.mmSize.Height, 1);

            b.Selected = true;
            // The active bounds leave out the bezel, so the box starts 2.7 mm in and is 1215 − 2 ×
            // 2.7 = 1209.6 mm wide.
            Assert.Equal(1, d.SelectionGetActiveBounds(out x, out y, out w, out h));
            Assert.Equal(b.mmLocation.X + 2.7f, x, 2);
            Assert.Equal(1209.6f, w, 2);

            // schmear: three loose boxes spread evenly over the selection's width
            a.Selected = c.Selected = true;
            SortedList<float, BoundsRect> boxes; BoundsRect sel; float step;
            // The boxes come back sorted by their left edges. The step is the total free space
            // split over the two spaces: (4515 − 3 × 1215) / 2 = 435 mm.
            d.ComputeSchmear(out boxes, out sel, out step, false);
            Assert.Equal(new[] { a, b, c }, boxes.Values.Select(r => r.SourceTile));
            Assert.Equal((3300 + W - 3 * W) / 2, step, 1);
            Assert.Equal(3300 + W, sel.mmSize.Width, 1);
            MosaicDesign column = Designs.New(v, false, Designs.NewTile(0, 0), Designs.NewTile(0, 800), Designs.NewTile(0, 1600));
            column.DoSelectAll();
            // Equal left edges still give three separate entries, in the design's list order.
            column.ComputeSchmear(out boxes, out sel, out step, false);   // three boxes on one left edge
            Assert.Equal(column.m_Tiles, boxes.Values.Select(r => r.SourceTile));

            // b and c grouped: one box for the group, moved as one
            int g = Group.Alloc();
            b.GroupID = c.GroupID = g;
            List<BoundsRect> list;
            // Each group gives one box and each loose tile gives one, so a plus the b–c group
            // makes 2. The group box spans c's right edge minus b's left edge: 1800 + 1215 = 3015
            // mm.
            d.GetSelectionBoxes(out list, out sel);
            Assert.Equal(2, list.Count);
            BoundsRect group = list.Single(r => r.GroupID == g);
            Assert.Equal(1800 + W, group.mmSize.Width, 1);
            float bx = b.mmLocation.X, cx = c.mmLocation.X, ay = a.mmLocation.Y;
            // MoveLeft takes an absolute left edge, and every member of the group moves by the
            // same −100 mm.
            group.MoveLeft(group.mmLocation.X - 100);
            Assert.Equal(bx - 100, b.mmLocation.X, 2);
            Assert.Equal(cx - 100, c.mmLocation.X, 2);
            // The box with GroupID 0 is the loose tile a, and MoveTop sets its top edge directly.
            list.Single(r => r.GroupID == 0).MoveTop(ay + 50);
            Assert.Equal(ay + 50, a.mmLocation.Y, 2);

            // snapping to a's screen edge, and to the active-to-active gap beyond it (tolerance 8 px = 80 mm)
            MosaicDesign snap = Designs.New(v, false, Designs.NewTile(0, 0));
            PointF to; SnapList sx, sy;
            // The single tile's active right edge is 2.7 + 1209.6 = 1212.3 mm, and 1190 is 22.3 mm
            // from it. Y = 5000 is near nothing, so Y is unchanged and its snap list is null.
            Assert.True(snap.Grid.Snap(1190, 5000, out to, out sx, out sy));
            Assert.Equal(1212.3f, to.X, 2);                          // active right edge
            Assert.Equal(5000, to.Y);
            Assert.Null(sy);
            // 1230 is nearest the point one minimum gap (10.8 mm) beyond the active edge, 1223.1
            // mm, where the next tile's active area would start. Y = 10 snaps to the active top
            // edge, 2.7.
            snap.Grid.Snap(1230, 10, out to, out sx, out sy);
            Assert.Equal(1212.3f + 10.8f, to.X, 2);                  // one gap beyond it
            Assert.Equal(2.7f, to.Y, 2);
            // With a 20 mm gap that point moves to 1212.3 + 20 = 1232.3 mm.
            snap.SetGap(20);
            snap.Grid.Snap(1240, 0, out to, out sx, out sy);
            Assert.Equal(1232.3f, to.X, 2);
            // A point farther than the tolerance from every snap point gives false.
            Assert.False(snap.Grid.Snap(3000, 3000, out to, out sx, out sy));
            SnapListIndex lone = new SnapListIndex();
            // The point is added under key 0, so the snap reports 0 whatever the tile's real
            // position is.
            lone.AddPoint(new SnapPoint(a, RectAnchor.UpLeft), 0);
            float at; SnapList hit;
            Assert.True(lone.Snap(10, 10, out at, out hit));         // its one key right at the window's lower edge
            Assert.Equal(0, at);

            // a portrait tile turns about its upper-left corner
            Tile rt = Designs.NewTile(0, 0, "9", 90);
            rt.SetView(v);
            Assert.True(rt.IsPortrait);
            PointF p;
            // Turning 90° about the upper-left corner sends the lower-right corner from (W, H) to
            // (−H, W), and the centre to (−H/2, W/2).
            rt.GetAnchorMm(RectAnchor.DownRight, out p);
            Assert.Equal(-H, p.X, 2); Assert.Equal(W, p.Y, 2);
            rt.GetAnchorMm(RectAnchor.Center, out p);
            Assert.Equal(-H / 2, p.X, 2); Assert.Equal(W / 2, p.Y, 2);
            // The active upper-left corner, 2.7 mm in on each side, turns to (−2.7, 2.7).
            Assert.Equal(-2.7f, rt.mmActiveUL.X, 2);
            Assert.Equal(2.7f, rt.mmActiveUL.Y, 2);
            float lx, ly, gx, gy;
            // The turned tile spans x from −H to 0 and y from 0 to W.
            rt.GetMinMax(out lx, out ly, out gx, out gy);
            Assert.Equal(new[] { -H, 0, 0, W }, new[] { lx, ly, gx, gy }.Select(f => (float)Math.Round(f, 1)));
            Assert.Equal(RectAnchor.UpLeft, rt.PickNearestActiveAnchor(new PointF(-20, 20)));
        }

        [Fact]
        public void Rules_WorkspaceAndContentLimits()
        {
            // A 5 mm width is refused, and both sides go back to the 4000 by 2500 mm default, even
            // the 3 m height, which was acceptable.
            MosaicDesign d = Designs.New(Designs.NewView(), true);
            d.SetWorkspaceSizeMeters(0.005f, 3f);                     // too small: both go back to the default
            Assert.Equal(4000, d.mmWorkspaceWidth, 1);
            Assert.Equal(2500, d.mmWorkspaceHeight, 1);
            // With no tiles, the content takes the workspace height, 2500 mm, and its width
            // follows 16:9: 4444.4 mm.
            Assert.True(d.FitContentAroundTiles());                   // no tiles: covers the whole workspace
            Assert.Equal(2500, d.Content.mmSize.Height, 1);
            Assert.Equal(2500 * 16 / 9f, d.Content.mmSize.Width, 1);
            // Centring returns false because there are no tiles to move.
            Assert.False(d.CenterDesignInWorkspace());
            Assert.Throws<ArgumentOutOfRangeException>(() => d.Content.SetResolution(100, 100));
            // The string overload does not throw on text it cannot read; the resolution stays 1920
            // by 1080.
            d.Content.SetResolution("abc", "1");
            Assert.Equal(new Size(1920, 1080), d.Content.Resolution);
            // A point just inside the content's corner gives a resize drag, and a point well
            // inside it gives a move drag.
            Assert.Equal(DragType.SizeContent, d.Content.PickDragState(d.Content.mmLocation.X + 1, d.Content.mmLocation.Y + 1));
            Assert.Equal(DragType.MoveContent, d.Content.PickDragState(d.Content.mmLocation.X + 2000, d.Content.mmLocation.Y + 1000));
        }
    }
}
