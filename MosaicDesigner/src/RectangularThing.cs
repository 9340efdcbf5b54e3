/*
 * Models a rectangle in millimetre coordinates by its upper-left location, its size and a rotation
 * in degrees, and keeps two cached corner arrays, one in millimetres and one in client pixels,
 * that drawing, hit-testing and repaint requests all read. The setters only store values, and the
 * caches change only when Render runs. The move, rotate, inflate, radius and view methods call
 * Render after the setters, so code that sets location, size or rotation directly sees stale
 * corners until one of those methods runs. In Render and GetAnchorMm, rotation pivots on the
 * upper-left location. Anchors name nine grid points of the rectangle, and a click is mapped to
 * one of them by splitting the rectangle into edge bands.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

using Veltevan;

namespace MosaicDesigner
{
	public class RectangularThing
	{
		protected PointF m_mmLocation;
		protected SizeF m_mmSize;
		protected float m_degRotation;	// CCW + degrees relative to east
		/// <summary>
		/// Null until SetView or Copy sets it; Render then skips the pixel conversion and
		/// Invalidate does nothing, but the pixel-based anchor and move methods use it without a
		/// check.
		/// </summary>
		protected View  s_View;

		public PointF mmLocation
		{
			get {return m_mmLocation;}
			set {SetLocation(value.X, value.Y);}
		}
		public SizeF mmSize
		{
			get {return m_mmSize;}
			set {SetSize(value.Width, value.Height);}
		}
		public float mmRight
		{
			get {return m_mmLocation.X+m_mmSize.Width;}
		}
		public float mmBottom
		{
			get {return m_mmLocation.Y+m_mmSize.Height;}
		}
		public float degRotation
		{
			get {return m_degRotation;}
			set {SetRotation(value);}
		}
		public View View
		{
			get {return s_View;}
		}

		/// <summary>
		/// Copies the cached corner arrays as well as the geometry, so the copy draws and hit-tests
		/// at once without a Render; visibility is set to true whatever the source had, and the
		/// same View object is shared.
		/// </summary>
		virtual public void Copy(RectangularThing src)
		{
			m_mmLocation  = src.m_mmLocation;
			m_mmSize      = src.m_mmSize;
			m_degRotation = src.m_degRotation;
			System.Array.Copy(src.mmCorners, this.mmCorners, src.mmCorners.Length);
			System.Array.Copy(src.pxCorners, this.pxCorners, src.pxCorners.Length);
			m_Visible = true;
			s_View = src.s_View;
		}
		/// <summary>
		/// Builds a polygon from the pixel corners and tests the point against it; any exception is
		/// swallowed and reported as not contained.
		/// </summary>
		public bool Contains(Point loc)
		{	// point is in px
			try
			{
				using (System.Drawing.Drawing2D.GraphicsPath gp =
					new System.Drawing.Drawing2D.GraphicsPath())
				{
					gp.AddPolygon(pxCorners);
					return gp.IsVisible(loc);
				}
			}
			catch {}
			return false;
		}
		/// <summary>
		/// Finds the rotated anchor in millimetres and maps each axis through the view's client
		/// conversion; the work variant below uses the work conversion with a zero offset instead.
		/// </summary>
		public void GetAnchorPxClient(RectAnchor which, out PointF pxAnchor)
		{
			pxAnchor = new PointF(0f, 0f);
			PointF mmAnchorLoc;
			GetAnchorMm(which, out mmAnchorLoc);
			pxAnchor.X = s_View.fMmToPixelsXclient(mmAnchorLoc.X);
			pxAnchor.Y = s_View.fMmToPixelsYclient(mmAnchorLoc.Y);
		}
		public void GetAnchorPxWork(RectAnchor which, out PointF pxAnchor)
		{
			pxAnchor = new PointF(0f, 0f);
			PointF mmAnchorLoc;
			GetAnchorMm(which, out mmAnchorLoc);
			pxAnchor.X = s_View.MmToPixelsWorkX(mmAnchorLoc.X, 0f);
			pxAnchor.Y = s_View.MmToPixelsWorkY(mmAnchorLoc.Y, 0f);
		}
		public void GetAnchorMm(RectAnchor which, out PointF mmAnchor)
		{
			GetAnchorMmUnrotated(which, out mmAnchor);
			// UpLeft is the rotation pivot, so rotating it would leave it unchanged and the call
			// is skipped.
			if (this.Rotated && which != RectAnchor.UpLeft)
			{
				Trig.RotatePoint(ref mmAnchor, m_degRotation, m_mmLocation);
			}
		}
		public void GetOffsetAnchorMm(RectAnchor which, PointF mmOffset, out PointF mmAnchor)
		{
			GetAnchorMmUnrotated(which, out mmAnchor);
			// The offset is added before rotating, so it is measured along the rectangle's own
			// unrotated axes and turns with the shape.
			mmAnchor = new PointF(mmAnchor.X + mmOffset.X, mmAnchor.Y + mmOffset.Y);
			if (this.Rotated && which != RectAnchor.UpLeft)
			{
				Trig.RotatePoint(ref mmAnchor, m_degRotation, m_mmLocation);
			}
		}
		public static RectAnchor NextAnchor(RectAnchor afterAnchor)
		{
			// This steps through the anchors in order and wraps to Center once the value passes
			// LastCorner, so it relies on the order of the RectAnchor values.
			int x = ((int)afterAnchor) + 1;
			if (x > (int)RectAnchor.LastCorner)
				return RectAnchor.Center;
			return (RectAnchor)x;
		}
		/// <summary>
		/// Unrotates the click about the location, then splits each side into edge bands a quarter
		/// of the size wide with a middle band of half; at location (0,0) and size 100x40 the bands
		/// are 25 and 10 mm, so (10,5) gives UpLeft, (50,35) gives DownMid and (50,20) gives
		/// Center. The unrotated click is passed back for distance tests.
		/// </summary>
		protected RectAnchor PickAnchorByQuarters(PointF mmNearLoc, out PointF mmUseLoc)
		{
			mmUseLoc = mmNearLoc;
			try
			{
				if (this.Rotated)
				{	// unrotate the click
					Trig.RotatePoint(ref mmUseLoc, -m_degRotation, m_mmLocation);
				}
				float mmCellWidth = m_mmSize.Width/4;
				float mmCellHeight = m_mmSize.Height/4;
				float lx = this.m_mmLocation.X+mmCellWidth;
				float ly = this.m_mmLocation.Y+mmCellHeight;
				if (mmUseLoc.X < lx)
				{
					if (mmUseLoc.Y < ly)
						return RectAnchor.UpLeft;
					float gy = this.m_mmLocation.Y + m_mmSize.Height - mmCellHeight;
					if (mmUseLoc.Y > gy)
						return RectAnchor.DownLeft;
					return RectAnchor.LeftCtr;
				}
				float gx = this.m_mmLocation.X + m_mmSize.Width - mmCellWidth;
				if (mmUseLoc.X > gx)
				{
					if (mmUseLoc.Y < ly)
						return RectAnchor.UpRight;
					float gy = this.m_mmLocation.Y + m_mmSize.Height - mmCellHeight;
					if (mmUseLoc.Y > gy)
						return RectAnchor.DownRight;
					return RectAnchor.RightCtr;
				}
				if (mmUseLoc.Y < ly)
					return RectAnchor.UpMid;
				float gyMid = this.m_mmLocation.Y + m_mmSize.Height - mmCellHeight;
				if (mmUseLoc.Y > gyMid)
					return RectAnchor.DownMid;
				return RectAnchor.Center;
			}
			catch (Exception x)
			{
				ErrorReport.ReportException(x, "PickAnchorByQuarters");
			}
			// Reached only after an exception has been reported.
			return RectAnchor.Invalid;
		}
		// got a point like the user clicked near a point, and we want to grab it and drag it along
		public RectAnchor PickNearestAnchor(PointF mmNearLoc)
		{
			PointF mmUseLoc;
			RectAnchor which = PickAnchorByQuarters(mmNearLoc, out mmUseLoc);
			return which;
		}
		/// <summary>
		/// Picks the anchor by bands, then accepts it only if the unrotated click is within the
		/// limit by the sum of the x and y distances; with limit 5, a click 3 mm right and 3 mm
		/// below a corner scores 6 and yields Invalid.
		/// </summary>
		public RectAnchor PickAnchorManhattan(PointF mmNearLoc, float mmManhattanLimit)
		{
			try
			{
				PointF mmUseLoc;
				RectAnchor which = PickAnchorByQuarters(mmNearLoc, out mmUseLoc);
				if (which != RectAnchor.Invalid)
				{
					PointF mmAnchorLoc;
					GetAnchorMmUnrotated(which, out mmAnchorLoc);
					float d = Trig.ManhattanDistance(mmUseLoc, mmAnchorLoc);
					if (d <= (mmManhattanLimit))
						return which;
				}
			}
			catch (Exception x)
			{
				ErrorReport.ReportException(x, "PickAnchorManhattan");
			}
			return RectAnchor.Invalid;
		}
		public void GetAnchorMmUnrotated(RectAnchor which, out PointF mmAnchor)
		{
			// An anchor value with no case below, such as Invalid, leaves the result at (0,0).
			mmAnchor = new PointF(0f, 0f);	// initial guess
			switch (which)
			{
				case RectAnchor.UpLeft:
					mmAnchor.X = m_mmLocation.X;
					mmAnchor.Y = m_mmLocation.Y;
					return;

				case RectAnchor.UpMid:
					mmAnchor.X = m_mmLocation.X + (m_mmSize.Width /2);
					mmAnchor.Y = m_mmLocation.Y;
					return;

				case RectAnchor.UpRight:
					mmAnchor.X = m_mmLocation.X + m_mmSize.Width;
					mmAnchor.Y = m_mmLocation.Y;
					return;

				case RectAnchor.LeftCtr:
					mmAnchor.X = m_mmLocation.X;
					mmAnchor.Y = m_mmLocation.Y + (m_mmSize.Height /2);
					return;

				case RectAnchor.Center:
					mmAnchor.X = m_mmLocation.X + (m_mmSize.Width /2);
					mmAnchor.Y = m_mmLocation.Y + (m_mmSize.Height /2);
					return;

				case RectAnchor.RightCtr:
					mmAnchor.X = m_mmLocation.X + m_mmSize.Width;
					mmAnchor.Y = m_mmLocation.Y + (m_mmSize.Height /2);
					return;

				case RectAnchor.DownLeft:
					mmAnchor.X = m_mmLocation.X;
					mmAnchor.Y = m_mmLocation.Y + m_mmSize.Height;
					return;

				case RectAnchor.DownMid:
					mmAnchor.X = m_mmLocation.X + (m_mmSize.Width /2);
					mmAnchor.Y = m_mmLocation.Y + m_mmSize.Height;
					return;

				case RectAnchor.DownRight:
					mmAnchor.X = m_mmLocation.X + m_mmSize.Width;
					mmAnchor.Y = m_mmLocation.Y + m_mmSize.Height;
					return;
			}
		}
		/// <summary>
		/// Gives the axis-aligned millimetre bounds of the rotated corners; the starting values
		/// assume coordinates within plus or minus 100000000.
		/// </summary>
		public void GetMinMax(out float lx, out float ly, out float gx, out float gy)
		{
			float minx = +100000000;
			float miny = +100000000;
			float maxx = -100000000;
			float maxy = -100000000;
			for (int i=0; i<4; i+=1)
			{
				if (this.mmCorners[i].X < minx)
					minx = this.mmCorners[i].X;
				if (this.mmCorners[i].X > maxx)
					maxx = this.mmCorners[i].X;
				if (this.mmCorners[i].Y < miny)
					miny = this.mmCorners[i].Y;
				if (this.mmCorners[i].Y > maxy)
					maxy = this.mmCorners[i].Y;
			}
			lx = minx;
			ly = miny;
			gx = maxx;
			gy = maxy;
		}
		/// <summary>
		/// The argument is a fraction, not a percent: 0.1 turns a 100 mm width into 110. Only
		/// values from -0.99 to 99 are used, so the size stays positive and grows at most a
		/// hundredfold; others are ignored without notice.
		/// </summary>
		public void Inflate(float percentIncrement)
		{
			try
			{
				if ((percentIncrement >= -99/100f) && (percentIncrement <= 99f))
				{		// prevents negative size or 100x larger
					PointF ctr;
					GetAnchorMm(RectAnchor.Center, out ctr);

					SizeF mmNewSize = new SizeF();
					mmNewSize.Width  = m_mmSize.Width  * (1+percentIncrement);
					mmNewSize.Height = m_mmSize.Height * (1+percentIncrement);
						// the loc must be adjusted by half the change because loc refers to UpLeft
					PointF mmUpLeft = new PointF();
					// The corner is placed around the rotated center in unrotated terms and then
					// turned about that center, so the center stays put at any angle.
					mmUpLeft.X = ctr.X - mmNewSize.Width /2;
					mmUpLeft.Y = ctr.Y - mmNewSize.Height/2;
					if (Rotated)
					{
						Trig.RotatePoint(ref mmUpLeft, m_degRotation, ctr);
					}
					SetLocation(mmUpLeft);
					SetSize(mmNewSize);
					Render();
				}
			}
			catch (Exception x)
			{
				ErrorReport.ReportException(x, "whence");
			}
		}
		/// <summary>
		/// Region.IsVisible with a rectangle is true when any part of it overlaps the polygon, so a
		/// partial overlap counts.
		/// </summary>
		public bool IntersectsWith(Rectangle pxRect)
		{
			try
			{
				using (System.Drawing.Drawing2D.GraphicsPath gp =
					new System.Drawing.Drawing2D.GraphicsPath())
				{
					gp.AddPolygon(pxCorners);
					using (Region region = new Region(gp))
						return region.IsVisible(pxRect);
				}
			}
			catch {}
			return false;
		}

		// ======== Location and Size ===========================================================

		public void MoveByOffsetMm(float mmDx, float mmDy)
		{
			SetLocation(this.m_mmLocation.X + mmDx, this.m_mmLocation.Y + mmDy);
			Render();
		}
		/// <summary>
		/// Deltas are rounded away from zero, so 2.5 becomes 3, and converted as lengths, not
		/// positions, so no view offset enters; the meters result is scaled by 1000 to millimetres.
		/// </summary>
		public void MoveByOffsetPx(float pxDx, float pxDy)
		{	// in pixels, clientorigin is mm(0,0)
			int pxDXint = (int)Math.Round(pxDx, MidpointRounding.AwayFromZero);
			int pxDYint = (int)Math.Round(pxDy, MidpointRounding.AwayFromZero);

			float metersDx = s_View.PixelsToMetersSize(pxDXint);  // do not depend on resolution
			float metersDy = s_View.PixelsToMetersSize(pxDYint);
			SetLocation(this.m_mmLocation.X + (metersDx*1000f),
				        this.m_mmLocation.Y + (metersDy*1000f));
			Render();
		}
		/// <summary>
		/// Work pixels go to client pixels and then to work millimetres, both with zero offsets.
		/// </summary>
		public void MoveTo(float pxWorkX, float pxWorkY)
		{
			int pxClientX = s_View.PixelsWorkToClientX(pxWorkX, 0f);
			int pxClientY = s_View.PixelsWorkToClientY(pxWorkY, 0f);
			SetLocation(s_View.PixelsClientToMmWorkX(pxClientX, 0),
				        s_View.PixelsClientToMmWorkY(pxClientY, 0));
			Render();
		}
		public void MoveToLocMm(float mmWorkX, float mmWorkY)
		{
			SetLocation(mmWorkX, mmWorkY);
			Render();
		}

		public void MoveTo(RectangularThing src)
		{
			SetLocation(src.m_mmLocation);
			Render();
		}

		/// <summary>
		/// Invalidating before and after repaints both the old and the new area. The location is
		/// rotated about the given point, and the angle is kept strictly between -360 and 360, so
		/// 350 plus 20 becomes 10.
		/// </summary>
		public void IncrementRotation(float incr, PointF mmCtr)
		{	// CCW is positive
			try
			{
				Invalidate();
				// incr is degrees more to rotate
				Trig.RotatePoint(ref m_mmLocation, incr, mmCtr);
				SetLocation(m_mmLocation);
				m_degRotation += incr;
				if (m_degRotation >= 360) m_degRotation -= 360;
				if (m_degRotation <= -360) m_degRotation += 360;
				SetRotation(m_degRotation);
				Render();
				Invalidate();
			}
			catch (Exception x)
			{
				ErrorReport.ReportException(x, "IncrementRotation");
			}
		}
		public void RotateAboutCenterTo(float newDegRotationAboutCtr)
		{
			// The target angle is 90 minus the argument, so 0 gives 90 and 90 gives 0; with a
			// current angle of 30 and an argument of 45 the increment is 15.
			float newDegRotation = 90 - newDegRotationAboutCtr;
			float incr = newDegRotation - this.m_degRotation;
			PointF mmCtr;
			GetAnchorMm(RectAnchor.Center, out mmCtr);
			IncrementRotation(incr, mmCtr);
		}
		public void RotateAboutPointTo(PointF mmCtr, float newDegRotationAboutCtr)
		{
			float newDegRotation = 90 - newDegRotationAboutCtr;
			float incr = newDegRotation - this.m_degRotation;
			IncrementRotation(incr, mmCtr);
		}
		/// <summary>
		/// Only the angle changes, so the rectangle turns about its upper-left location, and no
		/// repaint is requested.
		/// </summary>
		public void RotateTo(float newDegRotation)
		{
			SetRotation(newDegRotation);
			Render();
		}

		public void PaintOutline(Graphics g, Pen pen)
		{
			g.DrawPolygon(pen, pxCorners);
		}
		public void PaintFill50pct(Graphics g, Color fillColor)
		{
			PaintFillAlphaBlend(g, fillColor, 0.5f);
		}
		public void PaintFillAlphaBlend(Graphics g, Color fillColor, float percentOpacity)
		{
			// The argument is a fraction: 0.5 gives alpha 128, and 1.0 gives 256, clamped to 255.
			int alpha = Math.Max(0, Math.Min(255, (int)(percentOpacity*256d)));
			using (Brush fill = new SolidBrush(Color.FromArgb(alpha, fillColor)))
				g.FillPolygon(fill, pxCorners);
		}

		/// <summary>
		/// Corners run upper-left, upper-right, lower-right, lower-left, an order around the edge
		/// that keeps the polygon from crossing itself in the path, fill and outline calls. Corners
		/// 1 to 3 are rotated about corner 0, the location.
		/// </summary>
		protected virtual void Render()
		{
			mmCorners[0] = m_mmLocation;
			GetAnchorMmUnrotated(RectAnchor.UpRight, out mmCorners[1]);
			GetAnchorMmUnrotated(RectAnchor.DownRight, out mmCorners[2]);
			GetAnchorMmUnrotated(RectAnchor.DownLeft, out mmCorners[3]);
			if (this.Rotated)
			{
				Trig.RotatePoint(ref mmCorners[1], m_degRotation, mmCorners[0]);
				Trig.RotatePoint(ref mmCorners[2], m_degRotation, mmCorners[0]);
				Trig.RotatePoint(ref mmCorners[3], m_degRotation, mmCorners[0]);
			}
			// Without a view the pixel corners keep their previous values, which are zeros for a
			// new instance.
			if (s_View != null)
			{
				for (int i=0; i<=3; i+=1)
				{
					pxCorners[i].X = s_View.fMmToPixelsXclient(mmCorners[i].X);
					pxCorners[i].Y = s_View.fMmToPixelsYclient(mmCorners[i].Y);
				}
			}
		}
		public bool Rotated
		{
			// Convert.ToInt32 rounds halves to even, so angles from -0.5 to 0.5 count as unrotated
			// and skip rotation in the corner and anchor math, while 360 counts as rotated.
			get {return (Convert.ToInt32(m_degRotation) != 0);}
		}
		public void SetLocation(PointF loc)
		{
			SetLocation(loc.X, loc.Y);
		}
		virtual public void SetLocation(float x, float y)
		{
			m_mmLocation.X = x;
			m_mmLocation.Y = y;
		}
		public void SetLocation(string sx, string sy)
		{
			try
			{
				// If parsing throws, the location falls back to (0,0); the matching size and
				// rotation setters fall back to 100 by 100 and to 0.
				SetLocation(Utilities.str2sng(sx), Utilities.str2sng(sy));
			}
			catch {SetLocation(0f, 0f);}
		}
		public void SetRadius(PointF mmPt)
		{	// adjust size to meet the point, keeping center fixed
			PointF ctr;
			GetAnchorMm(RectAnchor.Center, out ctr);
			// The radius is the point's distance from the center. The direction runs from the
			// unrotated center toward the upper-left corner, so the new corner stays on the same
			// diagonal and the aspect ratio is kept.
			float mmRadius = Trig.Distance(mmPt, ctr);
			PointF vector;	// relative to center
			PointF ctrUnrotated;	// unrotated cartesian reference location, relative to location
			GetAnchorMmUnrotated(RectAnchor.Center, out ctrUnrotated);
			double dy = m_mmLocation.Y - ctrUnrotated.Y;
			double dx = m_mmLocation.X - ctrUnrotated.X;
			double polarCartesianAngle = Math.Atan2(dy, dx);
			Trig.PolarToCartesian(polarCartesianAngle, mmRadius, out vector);
			PointF newUpLeftLoc = new PointF();
			newUpLeftLoc.X = ctrUnrotated.X + vector.X;	// assume no rotation
			newUpLeftLoc.Y = ctrUnrotated.Y + vector.Y;
			PointF newLoc = newUpLeftLoc;
			// The unrotated corner is turned about the old location to give the location that is
			// stored.
			Trig.RotatePoint(ref newLoc, m_degRotation, m_mmLocation);
			float newWidth = 2 * (ctrUnrotated.X - newUpLeftLoc.X);
			float newHeight = 2 * (ctrUnrotated.Y - newUpLeftLoc.Y);
			SetLocation(newLoc);
			SetSize(newWidth, newHeight);
			Render();
		}
		

		/// <summary>
		/// Caches rewritten only by Render; pxCorners is read by outline, fill, hit-testing, bounds
		/// and invalidation.
		/// </summary>
		protected PointF[]		mmCorners = new PointF[4];
		public PointF[]			pxCorners = new PointF[4];

		protected bool m_Visible = true;
		public void SetSize(SizeF mmSize)
		{
			m_mmSize = mmSize;
		}
		public void SetSize(float w, float h)
		{
			m_mmSize.Width  = w;
			m_mmSize.Height = h;
		}
		public void SetSize(string sw, string sh)
		{
			try
			{
				SetSize(Utilities.str2sng(sw), Utilities.str2sng(sh));
			}
			catch {SetSize(100f, 100f);}
		}
		public virtual void SetRotation(float degrees)
		{
			m_degRotation = degrees;
		}
		public void SetRotation(string sr)
		{
			try
			{
				SetRotation(Utilities.str2sng(sr));
			}
			catch {SetRotation(0f);}
		}
		/// <summary>
		/// Asks the owning control to repaint the pixel bounds grown by 4 pixels on each side and
		/// rounded away from zero. It reads the cached pixel corners, so a call before Render
		/// repaints the previous area.
		/// </summary>
		public void Invalidate()
		{
			if (s_View != null)
			{
				RectangleF target = new RectangleF();
				System.Drawing.Drawing2D.GraphicsPath gp =
					new System.Drawing.Drawing2D.GraphicsPath();

				gp.AddPolygon(pxCorners);
				target = RectangleF.Inflate(gp.GetBounds(), 4f, 4f);
				gp.Dispose();

				Rectangle updateRect = new Rectangle();
				updateRect.X = (int)Math.Round(target.X, MidpointRounding.AwayFromZero);
				updateRect.Y = (int)Math.Round(target.Y, MidpointRounding.AwayFromZero);
				updateRect.Width = (int)Math.Round(target.Width, MidpointRounding.AwayFromZero);
				updateRect.Height = (int)Math.Round(target.Height, MidpointRounding.AwayFromZero);
				s_View.Owner.Invalidate(updateRect);
			}
		}
		public void SetView(View view)
		{
			// UpdateView re-renders, so the pixel corners match the new view at once.
			s_View = view;
			UpdateView();
		}
		virtual public void UpdateView()
		{
			Render();
		}
		/// <summary>
		/// Pixel bounds without the 4-pixel margin that Invalidate adds.
		/// </summary>
		public RectangleF GetBounds()
		{
			using (System.Drawing.Drawing2D.GraphicsPath gp =
				new System.Drawing.Drawing2D.GraphicsPath())
			{
				gp.AddPolygon(pxCorners);
				return gp.GetBounds();
			}
		}
		public bool Visible
		{
			get {return m_Visible;}
		}
		public void SetVisible(bool bVisible)
		{
			m_Visible = bVisible;
			Invalidate();
		}
	}
}
