/*
 * Models one display tile as an outer rectangle with an inner active area that follows it. Setting
 * a display sizes both rectangles, and each SetLocation or SetRotation call places the active area
 * at the display's inside offset, turned by the tile's angle. UpdateView passes the shared view
 * down to the active area, and Render refreshes both pixel outlines, which the paint methods then
 * read. Paint draws the tile for the current view mode and clips any content image to the active
 * area. PaintMask briefly moves the tile into the content's unrotated frame to draw a white mask
 * polygon, then puts it back.
 */
using System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;

namespace MosaicDesigner
{
	public class Tile : RectangularThing
	{
		/// <summary>
		/// Shared fonts: x_NameFont draws the display name in PaintForUserControl, and x_IDfont
		/// draws the ID label in Paint.
		/// </summary>
		static public Font x_NameFont = new Font("arial", 10.25f);
		static public Font x_IDfont = new Font("arial", 9);

		private TileableDisplay		m_Display;
		public bool					Selected = false;
		public bool					Focused = false;
		public bool					PaintID = false;

		/// <summary>
		/// Marker drawn only in design mode; Invalid means no marker, and AnchorIsForRotation
		/// chooses the round rotation marker over the square grid marker.
		/// </summary>
		public RectAnchor			Anchor = RectAnchor.Invalid;
		public bool					AnchorIsForRotation = false;

		public RectAnchor			DragHandle = RectAnchor.Invalid;

		/// <summary>
		/// Inner region kept in step with the tile by SetRotation; its size comes from the
		/// display's mmInner, while the tile itself takes mmOuter.
		/// </summary>
		private RectangularThing	_activeArea = new RectangularThing();
		public int					GroupID = Group.INVALID;

		public Tile()
		{
			SetDisplay(new TileableDisplay());
		}

		/// <summary>
		/// Field initializers run before this body, so _activeArea already exists when Copy copies
		/// into it.
		/// </summary>
		public Tile(Tile t)
		{
			Copy(t);
		}

		public Tile(TileableDisplay d)
		{
			SetDisplay(new TileableDisplay(d));
		}

		/// <summary>
		/// Copies geometry and selection but gives this tile its own clone of the display and drops
		/// identity: ID, group and anchor are reset, so a duplicate needs new ones. Focused and
		/// PaintID keep this tile's own values.
		/// </summary>
		public void Copy(Tile t)
		{
			base.Copy(t);
			_activeArea.Copy(t._activeArea);
			SetDisplay(new TileableDisplay(t.m_Display));
			ID = "";
			Selected = t.Selected;
			GroupID = Group.INVALID;
			Anchor = RectAnchor.Invalid;
			AnchorIsForRotation = false;
		}

		public TileableDisplay Display
		{
			get { return m_Display; }
		}
		/// <summary>
		/// Stores d itself, not a copy, which is why the constructors pass fresh clones; outer and
		/// active sizes are both read from it.
		/// </summary>
		public void SetDisplay(TileableDisplay d)
		{
			m_Display =	d;
			m_mmSize = d.mmOuter;
			_activeArea.SetSize(d.mmInner);
		}

		/// <summary>
		/// Copies into the existing display object instead of replacing it, so every holder of
		/// Display sees the change; the sizes are then read again.
		/// </summary>
		public void DisplayCopyTemplate(TileableDisplay tileTemplate)
		{
			m_Display.Copy(tileTemplate);
			m_mmSize = m_Display.mmOuter;
			_activeArea.SetSize(m_Display.mmInner);
		}

		public string Name
		{
			get { return m_Display.Name; }
		}

		public string Model
		{
			get { return m_Display.Model; }
		}

		private string m_ID = "";
		public string ID
		{
			get { return m_ID; }
			set { m_ID = value; }
		}

		/// <summary>
		/// Rotation is truncated to int before comparing, so 90.6 degrees counts as portrait when
		/// PortraitAngle is 90; a PortraitAngle of 0 gives false.
		/// </summary>
		public bool IsPortrait
		{
			get
			{
				return (Display.PortraitAngle != 0) && ((int)degRotation == Display.PortraitAngle);
			}
		}

		public PointF mmActiveUL
		{
			get
			{
				PointF ptcActive;
				_activeArea.GetAnchorMm(RectAnchor.UpLeft, out ptcActive);
				return ptcActive;
			}
		}

		public void GetActiveAnchorMm(RectAnchor which, out PointF mmAnchor)
		{
			_activeArea.GetAnchorMm(which, out mmAnchor);
		}

		public void GetActiveMinMax(out float lx, out float ly, out float gx, out float gy)
		{
			_activeArea.GetMinMax(out lx, out ly, out gx, out gy);
		}

		public void GetActiveOffsetAnchorMm(RectAnchor which, PointF mmOffset, out PointF mmAnchor)
		{
			_activeArea.GetOffsetAnchorMm(which, mmOffset, out mmAnchor);
		}

		/// <summary>
		/// A 4-pixel square around the active anchor's client point, truncated first: (50.7, 20.2)
		/// gives X 48 and Y 18.
		/// </summary>
		public void GetAnchorHandleRect(RectAnchor which, out Rectangle rect)
		{
			rect = new Rectangle();

			PointF ptClient;
			_activeArea.GetAnchorPxClient(which, out ptClient);
			rect.X = (int)ptClient.X - 2;
			rect.Y = (int)ptClient.Y - 2;
			rect.Width = 4;
			rect.Height = 4;
		}

		public RectAnchor PickNearestActiveAnchor(PointF mmNearLoc)
		{
			return _activeArea.PickNearestAnchor(mmNearLoc);
		}

		/// <summary>
		/// Hands down the shared view so the active area converts coordinates the same way the tile
		/// does.
		/// </summary>
		public override void UpdateView()
		{
			base.UpdateView();
			_activeArea.SetView(s_View);
		}

		/// <summary>
		/// The base outline is refreshed first, then the active area's, so both are current before
		/// painting.
		/// </summary>
		override protected void Render()
		{
			base.Render();
			_activeArea.UpdateView();
		}

		private void PaintContentImage(ContentProjection content, Graphics g)
		{
			// If the active polygon falls wholly outside the current clip, the image is not
			// painted at all; otherwise the earlier clip is put back afterwards.
			Region saveClip = g.Clip;

			// intersect _activeArea with the content to make a clip region to paint
			Region clip = saveClip.Clone();
			Drawing2D.GraphicsPath gpActive = new Drawing2D.GraphicsPath();
			gpActive.AddPolygon(_activeArea.pxCorners);
			clip.Intersect(gpActive);

			if (!clip.IsEmpty(g))
			{
				// use the clip region to paint the image - the whole image will be painted, it just won't
				// be clipped until it reaches this clip region
				g.Clip = clip;
				content.PaintImageForTiles(g);
				g.Clip = saveClip;
			}
			gpActive.Dispose();
			clip.Dispose();
			saveClip.Dispose();
		}

		/// <summary>
		/// Order matters: the black outer fill goes first, the active area on top, then the outline
		/// and anchor marker last so they stay visible. Transparent content uses the transparency
		/// key fill outside design mode and skips the black outline.
		/// </summary>
		public void Paint(ContentProjection content, Graphics g)
		{
			if (!m_Visible)
				return;

			if (s_View.Mode != ViewMode.Design)
			{
				g.FillPolygon(Brushes.Black, pxCorners);

				if (content.ImageWillBePainted)
					PaintContentImage(content, g); 
				else
				{
					if (content.PaintTransparent)
						g.FillPolygon(Veltevan.VeltevanBrand.TransparentKeyBrush, _activeArea.pxCorners);
					else
						g.FillPolygon(Veltevan.VeltevanBrand.MediumBlueBrush, _activeArea.pxCorners);
				}
			}
			else
			{
				if (Selected)
				{
					g.FillPolygon(Brushes.Black, pxCorners);
					g.FillPolygon(Veltevan.VeltevanBrand.BrightOrangeBrush, _activeArea.pxCorners);
					if (Focused)
					{
						g.DrawPolygon(Pens.White, _activeArea.pxCorners);
					}
				}
				else
				{
					g.FillPolygon(Brushes.Black, pxCorners);

					if (content.ImageWillBePainted)
						PaintContentImage(content, g);
					else
						g.FillPolygon(Veltevan.VeltevanBrand.MediumBlueBrush, _activeArea.pxCorners);
				}

				// The label is centered on the corner average, with its white backing box shifted
				// 0.5 px left and 2 px up from the text origin.
				if (PaintID && !string.IsNullOrEmpty(m_ID))
				{
					float cx;
					float cy;
					FindCenter(out cx, out cy);

					g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
					SizeF size = g.MeasureString(m_ID, x_IDfont);
					float x = cx - (size.Width / 2.0f);
					float y = cy - (size.Height / 2.0f);
					g.FillRectangle(Brushes.White, x - 0.5f, y-2.0f, size.Width, size.Height);
					g.DrawString(m_ID, x_IDfont, Brushes.Black, x, y);
					g.SmoothingMode = Drawing2D.SmoothingMode.None;
				}
			}
			
			if (!content.PaintTransparent)
			{
				g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
				g.DrawPolygon(Pens.Black, pxCorners);
				g.SmoothingMode = Drawing2D.SmoothingMode.None;
			}

			if ((s_View.Mode == ViewMode.Design) && (Anchor != RectAnchor.Invalid))
			{
				if (AnchorIsForRotation)
					PaintRotationAnchor(Anchor, g);
				else
					PaintGridAnchor(Anchor, g);
			}
		}

		/// <summary>
		/// The mean of the four pixel corners is the rectangle's center at any rotation: (0,0),
		/// (10,0), (10,4), (0,4) give (5,2).
		/// </summary>
		private void FindCenter(out float cx, out float cy)
		{
			float sumx = 0;
			float sumy = 0;
			for (int i = 0; i < 4; i++)
			{
				sumx += pxCorners[i].X;
				sumy += pxCorners[i].Y;
			}
			cx = sumx / 4.0f;
			cy = sumy / 4.0f;
		}

		/// <summary>
		/// Preview drawing: the whole outer polygon is filled blue, the model is centered in white
		/// in the control's font, and the name is centered horizontally at y 2 of the surface,
		/// whatever the tile's position.
		/// </summary>
		public void PaintForUserControl(Graphics g, MosaicDesignUserControl uc)
		{
			if (!m_Visible)
				return;

			g.FillPolygon(Veltevan.VeltevanBrand.MediumBlueBrush, pxCorners);

			g.DrawPolygon(Pens.Black, pxCorners);

			float cx;
			float cy;
			FindCenter(out cx, out cy);

			g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
			SizeF size = g.MeasureString(m_Display.Model, uc.Font);
			g.DrawString(m_Display.Model, uc.Font, Brushes.White, cx - (size.Width/2.0f), cy - (size.Height/2.0f));
			size = g.MeasureString(m_Display.Name, x_NameFont);
			g.DrawString(m_Display.Name, x_NameFont, Brushes.Black, cx - (size.Width / 2.0f), 2);
			g.SmoothingMode = Drawing2D.SmoothingMode.None;
		}

		// paint an exclusion mask for a content image, given a content image projection view
		public void PaintMask(ContentProjection content, Graphics g)
		{
			if (!m_Visible)
				return;

			// find this Tile's active area
			PointF[] pxPolyPoints = new PointF[4];

			// world pixels per client pixel
			float scaleFactor = content.Resolution.Width / (float)content.pxWidth;

			// get this client offset
			float xCntCorner = content.pxCorners[0].X;
			float yCntCorner = content.pxCorners[0].Y;

			// save off properties about this tile to restore later
			float degRotationSave = m_degRotation;
			PointF mmLocationSave = m_mmLocation;

			// temporarily set this tile's rotation/location so that it can give us an unrotated measurement of the active area size
			PointF location = content.mmLocation;
			// Rotating the tile's location by minus the content angle about the content's
			// location, and subtracting that angle from the tile's own, puts the tile in the
			// content's unrotated frame; Render then refreshes the pixel corners for that pose.
			PointF tempLoc = m_mmLocation;
			Trig.RotatePoint(ref tempLoc, -content.degRotation, location);
			SetLocation(tempLoc);
			SetRotation(m_degRotation - content.degRotation);
			Render();

			// get this tile's active area converted to pixels, scaled and offset for the image size
			for (int i = 0; i < 4; i++)
			{
				// Corners are taken relative to content corner 0 and scaled to image pixels: a
				// Resolution.Width of 1920 over a pxWidth of 480 gives 4, so a corner 25 px right
				// of the content corner lands at x 100.
				pxPolyPoints[i].X = (_activeArea.pxCorners[i].X - xCntCorner)*scaleFactor;
				pxPolyPoints[i].Y = (_activeArea.pxCorners[i].Y - yCntCorner)*scaleFactor;
			}

			g.FillPolygon(Brushes.White, pxPolyPoints);

			// restore tile 'active' size and orientation
			SetLocation(mmLocationSave);
			// Restoring and rendering again returns the pixel corners to the real pose, so later
			// Paint calls see the tile where it belongs.
			SetRotation(degRotationSave);
			Render();
		}

		/// <summary>
		/// x and y are the client point minus 4, so the 16 px ring drawn at x-4 spans ±8 around the
		/// point and the 6 px dot at x+1 spans ±3. The earlier smoothing mode is restored.
		/// </summary>
		public static void PaintRotationAnchor(View view, PointF pxLoc, Graphics g)
		{
			Drawing2D.SmoothingMode prevSmoothing = g.SmoothingMode;
			g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
			float insetOutter = 4f;
			float sizeOutter = 16f; 
			float x = view.PixelsWorkToClientX(pxLoc.X, 0) - insetOutter;
			float y = view.PixelsWorkToClientY(pxLoc.Y, 0) - insetOutter;
			
			g.FillEllipse(Brushes.Black, x-insetOutter, y-insetOutter, sizeOutter, sizeOutter);
			g.FillEllipse(Veltevan.VeltevanBrand.CoolGreyBrush, x+1f, y+1f, 6f, 6f);
			g.DrawEllipse(Veltevan.VeltevanBrand.CoolGreyPen2, x-insetOutter, y-insetOutter, sizeOutter, sizeOutter);
			g.SmoothingMode = prevSmoothing;
		}

		private void PaintRotationAnchor(RectAnchor which, Graphics g)
		{
			PointF ptAnchor;
			GetAnchorPxWork(which, out ptAnchor);
			PaintRotationAnchor(s_View, ptAnchor, g);
		}

		/// <summary>
		/// Uses the tile's outer anchors, not the active area's; the 8 px fill spans ±4 and the 16
		/// px outline ±8 around the point.
		/// </summary>
		private void PaintGridAnchor(RectAnchor which, Graphics g)
		{
			float insetOutter = 4f;
			float sizeOutter = 16f;

			PointF ptAnchor;
			GetAnchorPxWork(which, out ptAnchor);
			float x = s_View.PixelsWorkToClientX(ptAnchor.X, 0) - insetOutter;
			float y = s_View.PixelsWorkToClientY(ptAnchor.Y, 0) - insetOutter;

			g.FillRectangle(Veltevan.VeltevanBrand.CoolGreyBrush, x, y, 8f, 8f);
			g.DrawRectangle(Veltevan.VeltevanBrand.CoolGreyPen, x - insetOutter, y - insetOutter, sizeOutter, sizeOutter);
		}

		/// <summary>
		/// Draws a 6 px white square centered on an active-area anchor; Invalid draws nothing.
		/// </summary>
		public void PaintActiveHandle(Graphics g, RectAnchor which)
		{
			if (which == RectAnchor.Invalid)
				return;

			PointF ptAnchor;
			_activeArea.GetAnchorPxWork(which, out ptAnchor);
			float x = s_View.PixelsWorkToClientX(ptAnchor.X, 0);
			float y = s_View.PixelsWorkToClientY(ptAnchor.Y, 0);

			g.DrawRectangle(Pens.White, x-3f, y-3f, 6f, 6f);
		}

		/// <summary>
		/// Writes the fields directly, then reapplies the current angle so the active area moves
		/// with the tile.
		/// </summary>
		public override void SetLocation(float x, float y)
		{
			m_mmLocation.X = x;
			m_mmLocation.Y = y;
			SetRotation(m_degRotation);
		}

		/// <summary>
		/// The active area sits at the location plus the display's inside offset, rotated about the
		/// tile's location by the same angle, so it keeps its place inside the tile as it turns; at
		/// 0 degrees, location (100,50) and offset (10,5) give (110,55).
		/// </summary>
		public override void SetRotation(float degrees)
		{
			base.SetRotation(degrees);

			PointF activeLoc = new PointF();
			activeLoc.X = m_mmLocation.X + m_Display.mmInsideOffset.X;
			activeLoc.Y = m_mmLocation.Y + m_Display.mmInsideOffset.Y;
			Trig.RotatePoint(ref activeLoc, degrees, m_mmLocation);
			_activeArea.SetLocation(activeLoc);
			_activeArea.SetRotation(degrees);
		}
	}
}
