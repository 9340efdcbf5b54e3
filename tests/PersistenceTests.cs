/*
 * Tests how designs leave and re-enter the model, and how they are drawn. A design with every
 * saved setting changed from its default is written to a file and to a string and read back from
 * both, and a selection is written with the whole of any group it touches. Damaged design text is
 * loaded to check which faults are refused and which fall back to defaults. The window mask is
 * exported as PNG and as SVG and its pixels and path checked, and tiles and content are painted
 * into a bitmap in design and mask modes. Each test works in its own temporary folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;
using MosaicDesigner;
using Veltevan;
using Xunit;
using View = MosaicDesigner.View;

namespace Tests
{
    public class SaveOpenTests
    {
        [Fact]
        public void M4_SavedDesignOpensTheSame()
        {
            DirectoryInfo dir = Ui.TempDir();
            View v = Designs.NewView();
            // g1 and g2 sit side by side with a 10 mm gap and become one group. One loose tile is
            // turned 90° and the other 1.5°, so rotation must survive the round trip.
            Tile g1 = Designs.NewTile(0, 0, "1"), g2 = Designs.NewTile(1225, 0, "2");
            Tile loose = Designs.NewTile(100, 900, "3", 90), other = Designs.NewTile(2600, 100, "4", 1.5f);
            MosaicDesign d = Designs.New(v, true, g1, g2, loose, other);
            g1.GroupID = g2.GroupID = Group.Alloc();
            // Every setting below is moved off its default, so that reading it back proves the
            // value was actually written.
            d.SetWorkspaceSizeMeters(5f, 3f);
            d.m_Protocol = DisplayProtocol.DHD;
            d.SetGap(12.5f);
            d.Content.SetResolution(1280, 720);
            d.FitContentAroundTiles();
            // The images are real PNG files in the temp folder, because the design stores their
            // paths.
            Assert.True(d.LoadContentImage(Designs.SolidPng(dir, "content.png", Color.Green)));
            Assert.True(d.LoadBgImage(Designs.SolidPng(dir, "bg.png", Color.Gray)));
            d.TileBackground = true;
            string path = Path.Combine(dir.FullName, "design.mox");
            d.WriteToXML(path);

            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            // Grouped tiles are written inside a group element, so the first tile of the first
            // group is g1.
            XmlElement first = (XmlElement)doc.SelectSingleNode("/mosaic/group/tile");
            // g1's centre lies W/2 = 607.5 mm from the left, which is 23.92 inches, written in
            // feet and inches.
            Assert.Equal("1' 11.92\"", first.GetAttribute("ctrXftin"));   // 607.5 mm
            Assert.Equal(4, first.GetAttribute("PTZ").Split(' ').Length);

            // A file is read in this order: ReadFromXML, then SetView, then
            // ApplyPostReadAndRenderFixups, the same order as for the string below.
            MosaicDesign back = new MosaicDesign(true, true);
            back.ReadFromXML(path);
            back.SetView(v);
            back.ApplyPostReadAndRenderFixups();
            AssertSame(d, back);

            MosaicDesign fromText = new MosaicDesign(true, true);
            Assert.True(fromText.LoadXML(d.ToXML()));
            fromText.SetView(v);
            fromText.ApplyPostReadAndRenderFixups();
            AssertSame(d, fromText);

            // the selection, with the whole of any group it touches
            d.DoSelectNone();
            g2.Selected = other.Selected = true;
            MosaicDesign part = new MosaicDesign(true, true);
            // Selecting g2 brings in g1, its group partner, along with the selected tile 4, while
            // the unselected loose tile 3 stays out. The tiles keep the design's order, and the
            // protocol travels with them.
            Assert.True(part.LoadXML(d.WriteSelectionToXML()));
            Assert.Equal(new[] { "1", "2", "4" }, part.m_Tiles.Select(t => t.ID));
            Assert.Equal(DisplayProtocol.DHD, part.m_Protocol);
        }

        /// <summary>
        /// Positions are compared to 1 or 2 decimal places because they pass through text. Group
        /// numbers are not compared with the original, because reading can give a group a new
        /// number. Only the facts that the first two tiles share one nonzero group and the last two
        /// add up to 0 are checked.
        /// </summary>
        static void AssertSame(MosaicDesign d, MosaicDesign back)
        {
            Assert.Equal(d.mmWorkspaceWidth, back.mmWorkspaceWidth, 1);
            Assert.Equal(d.mmWorkspaceHeight, back.mmWorkspaceHeight, 1);
            Assert.Equal(d.m_Protocol, back.m_Protocol);
            Assert.Equal(12.5f, back.Grid.mmActiveToActiveGap);
            Assert.Equal(d.Content.Resolution, back.Content.Resolution);
            Assert.Equal(d.Content.mmLocation.X, back.Content.mmLocation.X, 1);
            Assert.Equal(d.Content.mmSize.Height, back.Content.mmSize.Height, 1);
            Assert.Equal(d.Content.ImageFilepath, back.Content.ImageFilepath);
            // ImageWillBePainted shows that the content image was loaded again from its saved
            // path, not just that the path was kept.
            Assert.True(back.Content.ImageWillBePainted);
            Assert.NotNull(back.BgImage);
            Assert.True(back.TileBackground);
            Tile[] a = d.m_Tiles.ToArray(), b = back.m_Tiles.ToArray();
            Assert.Equal(a.Select(t => t.ID + t.Model + t.degRotation), b.Select(t => t.ID + t.Model + t.degRotation));
            for (int i = 0; i < a.Length; i++)
            {
                Assert.Equal(a[i].mmLocation.X, b[i].mmLocation.X, 2);
                Assert.Equal(a[i].mmLocation.Y, b[i].mmLocation.Y, 2);
            }
            Assert.NotEqual(0, b[0].GroupID);
            Assert.Equal(b[0].GroupID, b[1].GroupID);
            Assert.Equal(0, b[2].GroupID + b[3].GroupID);
        }

        [Fact]
        public void Rules_OpeningBadDesigns()
        {
            ErrorReport.ShowMsgBox = false;
            // The error count is taken first so that exactly one new report can be checked for.
            int errors = ErrorReport.ErrorLog.LineCount;
            MosaicDesign d = new MosaicDesign(true, true);
            // Only revision 0 is read. Another revision is refused and logged, even when its tiles
            // are valid.
            Assert.False(d.LoadXML("<mosaic rev=\"1\"><tile model=\"AD55\" ID=\"1\" x=\"0\" y=\"0\" rot=\"0\"/></mosaic>"));
            Assert.Equal(errors + 1, ErrorReport.ErrorLog.LineCount);  // unknown revision, reported
            // An unknown tile model makes the whole load fail.
            Assert.False(d.LoadXML("<mosaic rev=\"0\"><tile model=\"XX1\" ID=\"1\" x=\"0\" y=\"0\" rot=\"0\"/></mosaic>"));
            // Values that cannot be read fall back instead of failing: x "bad" gives 0, width "x"
            // gives the 4000 mm default, and an empty rotation is accepted.
            Assert.True(d.LoadXML("<mosaic rev=\"0\"><workspace w=\"x\" h=\"2\" auto=\"True\" gap=\"1\"/>"
                + "<tile model=\"AD55\" ID=\"7\" x=\"bad\" y=\"3\" rot=\"\"/></mosaic>"));
            Tile t = d.FirstTile;
            Assert.Equal(new PointF(0, 0), t.mmLocation);              // unreadable place falls back to 0,0
            Assert.Equal(10.8f, d.Grid.mmActiveToActiveGap);           // gaps below 10.8 are raised
            Assert.True(d.AutoWorkspace);
            Assert.Equal(4000, d.mmWorkspaceWidth, 1);
        }
    }

    public class MaskExportTests
    {
        [Fact]
        public void M5_MaskExportsAsPngAndSvg()
        {
            DirectoryInfo dir = Ui.TempDir();
            View v = Designs.NewView();
            MosaicDesign d = Designs.New(v, true, Designs.NewTile(0, 0, "1"), Designs.NewTile(1300, 0, "2"));
            // The two tiles span 0 to 2515 mm, and the 16:9 content is 2515 × 9 / 16 = 1414.7 mm
            // tall. It is centred on the tiles, so their tops lie (1414.7 − 685.8) / 2 = 364.5 mm
            // below its top.
            d.FitContentAroundTiles();                                  // 2515 mm wide, 16:9, centred on the tiles

            FileInfo png = new FileInfo(Path.Combine(dir.FullName, "mask.png"));
            d.ExportMaskBitmap(png);
            using (Bitmap b = new Bitmap(png.FullName))
            {
                Assert.Equal(new Size(1920, 1080), b.Size);
                // At 1920 pixels over 2515 mm there are about 0.763 pixels to the mm. px converts
                // mm from the content's corner into mask pixels.
                float px = 1920 / 2515f, top = (d.Content.mmSize.Height - 685.8f) / 2;
                // Screens are holes in the mask: at screen 1's centre (607.5 mm across, 342.9 mm
                // down the tile) the pixel is fully transparent.
                Assert.Equal(0, b.GetPixel((int)(607.5f * px), (int)((top + 342.9f) * px)).A);        // screen 1
                Assert.Equal(0, b.GetPixel((int)(1907.5f * px), (int)((top + 342.9f) * px)).A);       // screen 2
                // 1257.5 mm falls in the 85 mm between the tiles (1215 to 1300), and that space
                // stays black.
                Assert.Equal(Color.Black.ToArgb(), b.GetPixel((int)(1257.5f * px), 540).ToArgb());    // between them
                // Pixel row 40 is about 52 mm down, well above the tiles' top at 364.5 mm.
                Assert.Equal(Color.Black.ToArgb(), b.GetPixel(960, 40).ToArgb());                      // above them
            }

            FileInfo svg = new FileInfo(Path.Combine(dir.FullName, "mask.svg"));
            // The same call chooses SVG from the file extension.
            d.ExportMaskBitmap(svg);
            XmlDocument doc = new XmlDocument();
            doc.Load(svg.FullName);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("s", "http://www.w3.org/2000/svg");
            Assert.Equal("1920px", doc.DocumentElement.GetAttribute("width"));
            XmlNodeList paths = doc.SelectNodes("/s:svg/s:path", ns);
            Assert.Equal(1, paths.Count);
            string[] parts = ((XmlElement)paths[0]).GetAttribute("d").Split('\n');
            Assert.Equal(3, parts.Length);                                // background, then one hole a tile
            // The background subpath starts at the content's origin.
            Assert.StartsWith("M0,0v", parts[0]);
            float top2 = (d.Content.mmSize.Height - 685.8f) / 2;
            // The text between M and the first L is the first hole's starting point: tile 1's
            // active upper-left corner, 2.7 mm in from its outer corner, measured from the
            // content's corner.
            string[] m = parts[1].Substring(1).Split('L')[0].Split(',');
            Assert.Equal(2.7f, float.Parse(m[0]), 2);
            Assert.Equal(top2 + 2.7f, float.Parse(m[1]), 2);

            // An extension that is neither PNG nor SVG is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => d.ExportMaskBitmap(new FileInfo(Path.Combine(dir.FullName, "mask.jpg"))));
            // A design made without content cannot export a mask, and the failure is a plain
            // Exception.
            Assert.Throws<Exception>(() => Designs.New(v, false).ExportMaskBitmap(png));
        }
    }

    public class RenderingTests
    {
        /// <summary>
        /// Float coordinates are truncated to whole pixels.
        /// </summary>
        static Color At(Bitmap b, float x, float y) { return b.GetPixel((int)x, (int)y); }

        [Fact]
        public void M6_TilesAndContentPaint()
        {
            DirectoryInfo dir = Ui.TempDir();
            // At 1 mm a pixel, mm coordinates are bitmap pixels. The tile covers 100 to 1315 by
            // 100 to 785.8, and its active area starts at 102.7.
            View v = Designs.NewView(1f);                                // 1 mm a pixel
            Tile t = Designs.NewTile(100, 100, "7");
            MosaicDesign d = Designs.New(v, true, t);
            d.FitContentAroundTiles();
            ContentProjection c = d.Content;
            using (Bitmap b = new Bitmap(1500, 1000))
            using (Graphics g = Graphics.FromImage(b))
            {
                int blue = VeltevanBrand.MediumBlue.ToArgb(), orange = VeltevanBrand.BrightOrange.ToArgb();
                // design mode: not selected, no image: blue screen inside a black bezel
                t.Paint(c, g);
                Assert.Equal(blue, At(b, 700, 440).ToArgb());
                // Pixel 101 lies inside the 2.7 mm bezel.
                Assert.Equal(Color.Black.ToArgb(), At(b, 101, 101).ToArgb());

                // selected and focused: orange with a white outline; its ID on a white box
                t.Selected = t.Focused = t.PaintID = true;
                t.Paint(c, g);
                Assert.Equal(orange, At(b, 300, 300).ToArgb());
                // Pixel 103 lies just inside the active edge, where the focus outline is drawn.
                Assert.Equal(Color.White.ToArgb(), At(b, 103, 300).ToArgb());
                // This 20 by 20 square around the tile's centre holds the ID label, so both its
                // white box and its black text must appear there.
                var centre = from x in Enumerable.Range(698, 20) from y in Enumerable.Range(433, 20) select At(b, x, y).ToArgb();
                Assert.Contains(Color.White.ToArgb(), centre);                  // the ID, black on a white box
                Assert.Contains(Color.Black.ToArgb(), centre);

                // another mode: the content image shows only through the screen
                Assert.True(d.LoadContentImage(Designs.SolidPng(dir, "c.png", Color.Lime)));
                // In mask mode the content image is drawn clipped to the screen: lime inside the
                // screen, a black bezel, and the white background from Clear left untouched beyond
                // the tile.
                v.Mode = ViewMode.WindowMask;
                g.Clear(Color.White);
                t.Paint(c, g);
                Assert.Equal(Color.Lime.ToArgb(), At(b, 300, 300).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), At(b, 101, 101).ToArgb());
                Assert.Equal(Color.White.ToArgb(), At(b, 700, 50).ToArgb());   // content beyond the tile is not drawn

                d.ClearFgImage();
                // With the image cleared and PaintTransparent set, the screen is filled with
                // magenta.
                c.PaintTransparent = true;
                t.Paint(c, g);
                Assert.Equal(Color.Magenta.ToArgb(), At(b, 300, 300).ToArgb());

                // the content itself, translucent, with grey corner handles
                g.Clear(Color.White);
                c.PaintHandles = true;
                c.Paint(g);
                // pxCorners[0] is the content's first corner in view pixels, and the grey handle
                // starts there.
                Assert.Equal(VeltevanBrand.CoolGrey.ToArgb(), At(b, c.pxCorners[0].X + 3, c.pxCorners[0].Y + 3).ToArgb());
                Color mid = At(b, 700, 440);
                // Red between 200 and 255 with more blue than red shows translucent blue laid over
                // white.
                Assert.True(mid.B > mid.R && mid.R < 255 && mid.R > 200);      // 20% blue over white

                // the mask: the screen in white, in content pixels
                g.Clear(Color.Black);
                t.PaintMask(c, g);
                // PaintMask draws in content pixels, so mm positions are scaled by resolution
                // width over the content's on-screen pixel width. X is measured from the content's
                // left edge, which fitting put on the tile's left edge, so x = 1 falls in the
                // bezel.
                float scale = c.Resolution.Width / c.pxWidth;
                Assert.Equal(Color.White.ToArgb(), At(b, 300 * scale, (300 - c.mmLocation.Y) * scale).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), At(b, 1 * scale, (101 - c.mmLocation.Y) * scale).ToArgb());
            }
        }
    }
}
