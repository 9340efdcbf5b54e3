/*
 * Converts between millimeters, meters and three kinds of pixel coordinates for the drawing
 * surface. World pixels add the world margin before dividing by the mm-per-pixel scale. Client
 * pixels subtract the world-pixel position of the view origin and add the client offset. Work
 * pixels are measured from an origin in meters supplied by the caller. Origin and margins are kept
 * in meters while most inputs are millimeters, so methods scale by 1000 where units meet, and
 * integer variants round the float results half away from zero.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MosaicDesigner
{
	/// <summary>
	/// Tile painting treats Design differently from every other mode.
	/// </summary>
	public enum ViewMode
	{
		[System.ComponentModel.Description("Startup Mode")]
		Startup = 0,
		[System.ComponentModel.Description("Design Mode")]
		Design = 1,
		WindowMask = 2,
		FullscreenMask = 3,
	}

	public class View
	{
		private Control m_Owner;
		/// <summary>
		/// Private, so every View is built with its owner control.
		/// </summary>
		private View()
		{ }
		public View(Control owner)
		{
			m_Owner = owner;
		}
		public Control Owner
		{
			get { return m_Owner; }
		}

		private ViewMode m_Mode = ViewMode.Startup;
		public ViewMode Mode
		{
			get { return m_Mode; }
			set { m_Mode = value; }
		}

		private PointF m_ViewOrigin; // meters
		public void SetOrigin(float mx, float my) { m_ViewOrigin.X = mx; m_ViewOrigin.Y = my; }
		/// <summary>
		/// Divides by 1000 so the origin stays in meters: SetOriginMm(250, 0) stores 0.25.
		/// </summary>
		public void SetOriginMm(float mmx, float mmy) { m_ViewOrigin.X = mmx / 1000.0f; m_ViewOrigin.Y = mmy / 1000.0f; }
		public void OffsetOriginMm(float mmOffsetX, float mmOffsetY) { m_ViewOrigin.X += (mmOffsetX / 1000.0f); m_ViewOrigin.Y += (mmOffsetY / 1000.0f); }
		public float OriginX
		{
			get { return m_ViewOrigin.X; }
			set { m_ViewOrigin.X = value; }
		}
		public float OriginY
		{
			get { return m_ViewOrigin.Y; }
			set { m_ViewOrigin.Y = value; }
		}

		public float mmOriginX { get { return m_ViewOrigin.X * 1000f; } }
		public float mmOriginY { get { return m_ViewOrigin.Y * 1000f; } }

		/// <summary>
		/// The margin is added to every world coordinate before scaling, so world pixel 0 lies one
		/// margin before world 0.
		/// </summary>
		private SizeF m_World; // meters
		private SizeF m_WorldMargin; // meters
		public float WorldWidth
		{
			get { return m_World.Width; }
			set { m_World.Width = value; }
		}
		public float WorldHeight
		{
			get { return m_World.Height; }
			set { m_World.Height = value; }
		}
		public float WorldMarginWidth
		{
			get { return m_WorldMargin.Width; }
			set { m_WorldMargin.Width = value; }
		}
		public float WorldMarginHeight
		{
			get { return m_WorldMargin.Height; }
			set { m_WorldMargin.Height = value; }
		}
		public float WorldMarginWidthMm { get { return m_WorldMargin.Width * 1000f; } }
		public float WorldMarginHeightMm { get { return m_WorldMargin.Height * 1000f; } }

		private float m_ScaleMmPerPixel; // millimeters per pixel
		public float ScaleMmPerPixel
		{
			get { return m_ScaleMmPerPixel; }
			set { m_ScaleMmPerPixel = value; } // must update when mmPerPixel or World___ changes
		}

		private Point m_ClientOffsetPx;	// client offset from top-left corner in client pixels
		public void SetClientOffset(int x, int y) { m_ClientOffsetPx.X = x; m_ClientOffsetPx.Y = y; }
		public int ClientOffsetPxX
		{
			get { return m_ClientOffsetPx.X; }
			set { m_ClientOffsetPx.X = value; }
		}
		public int ClientOffsetPxY
		{
			get { return m_ClientOffsetPx.Y; }
			set { m_ClientOffsetPx.Y = value; }
		}

		/// <summary>
		/// Size conversions only scale lengths and ignore both margin and origin.
		/// </summary>
		public float PixelsToMmSize(float pixels)
		{
			try { return pixels * m_ScaleMmPerPixel; }
			catch { return 0; }
		}

		public float PixelsToMetersSize(int pixels)
		{
			try { return (pixels * m_ScaleMmPerPixel) / 1000.0f; }
			catch { return 0; }
		}

		/// <summary>
		/// Half-way values round away from zero: 5 mm at 2 mm/px is 2.5, giving 3 rather than 2.
		/// </summary>
		public int MmToPixelsSize(float mm)
		{
			try { return (int)Math.Round(mm / m_ScaleMmPerPixel, MidpointRounding.AwayFromZero); }
			catch { return 0; } 
		}

		public int MetersToPixelsSize(float meters)
		{
			try { return (int)Math.Round(((meters * 1000.0f) / m_ScaleMmPerPixel), MidpointRounding.AwayFromZero); }
			catch { return 0; }
		}

		/// <summary>
		/// World pixel X is (mm + margin in mm) / scale: with a 0.1 m margin and 2 mm/px, 300 mm
		/// gives 200.
		/// </summary>
		public float fMmToPixelsX(float mmX)
		{
			try { return (mmX + WorldMarginWidthMm) / m_ScaleMmPerPixel; }
			catch { return 0; }
		}
		public int MmToPixelsX(float mmX)
		{
			return (int)Math.Round(fMmToPixelsX(mmX), MidpointRounding.AwayFromZero);
		}

		public float fMmToPixelsY(float mmY)
		{
			try { return (mmY + WorldMarginHeightMm) / m_ScaleMmPerPixel; }
			catch { return 0; }
		}
		public int MmToPixelsY(float mmY)
		{
			return (int)Math.Round(fMmToPixelsY(mmY), MidpointRounding.AwayFromZero);
		}

		public float fMetersToPixelsX(float metersX) 
		{
			try { return ((metersX + m_WorldMargin.Width) * 1000.0f) / m_ScaleMmPerPixel; }
			catch { return 0; }
		}
		public int MetersToPixelsX(float metersX)
		{
			return (int)Math.Round(fMetersToPixelsX(metersX), MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Inverse of MetersToPixelsX: 200 px at 2 mm/px with a 0.1 m margin gives 0.4 - 0.1 = 0.3
		/// m.
		/// </summary>
		public float PixelsToMetersX(int pixels)
		{
			try { return ((pixels * m_ScaleMmPerPixel) / 1000.0f) - m_WorldMargin.Width; }
			catch { return 0; }
		}

		public float fMetersToPixelsY(float metersY) 
		{
			try { return ((metersY + m_WorldMargin.Height) * 1000.0f) / m_ScaleMmPerPixel; }
			catch { return 0; }
		}
		public int MetersToPixelsY(float metersY)
		{
			return (int)Math.Round(fMetersToPixelsY(metersY), MidpointRounding.AwayFromZero);
		}

		public float PixelsToMetersY(int pixels)
		{
			try { return ((pixels * m_ScaleMmPerPixel) / 1000.0f) - m_WorldMargin.Height; }
			catch { return 0; }
		}

		public int MmToPixelsXclient(float mmX)
		{
			return (int)Math.Round(fMmToPixelsXclient(mmX), MidpointRounding.AwayFromZero);
		}
		/// <summary>
		/// Subtracting the origin's world pixels cancels the margin. With scale 2, margin 0.1 m,
		/// origin 0.2 m (150 px) and offset 10, 300 mm (200 px) lands at client 60.
		/// </summary>
		public float fMmToPixelsXclient(float mmX)
		{
			try
			{
				float mm2px = fMmToPixelsX(mmX);
				float clientOrigin = fMetersToPixelsX(m_ViewOrigin.X);
				return mm2px - clientOrigin + m_ClientOffsetPx.X;
			}
			catch { return 0; }
		}

		public float fMetersToPixelsXclient(float metersX)
		{
			try
			{
				float met2px = fMetersToPixelsX(metersX);
				float clientOrigin = fMetersToPixelsX(m_ViewOrigin.X);
				return met2px - clientOrigin + m_ClientOffsetPx.X;
			}
			catch { return 0; }
		}

		public int MetersToPixelsXclient(float metersX)
		{
			return (int)Math.Round(fMetersToPixelsXclient(metersX), MidpointRounding.AwayFromZero);
		}

		public float fMmToPixelsYclient(float mmY)
		{
			try
			{
				float mm2px = fMmToPixelsY(mmY);
				float clientOrigin = fMetersToPixelsY(m_ViewOrigin.Y);
				return mm2px - clientOrigin + m_ClientOffsetPx.Y;
			} 
			catch { return 0; }
		}
		public int MmToPixelsYclient(float mmY)
		{
			return (int)Math.Round(fMmToPixelsYclient(mmY), MidpointRounding.AwayFromZero);
		}

		public float fMetersToPixelsYclient(float metersY)
		{
			try
			{
				float met2px = fMetersToPixelsY(metersY);
				float clientOrigin = fMetersToPixelsY(m_ViewOrigin.Y);
				return met2px - clientOrigin + m_ClientOffsetPx.Y;
			}
			catch { return 0; }
		}
		public int MetersToPixelsYclient(float metersY)
		{
			return (int)Math.Round(fMetersToPixelsYclient(metersY), MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Reverses the client mapping, but the origin is rounded to whole pixels first.
		/// </summary>
		public int PixelsClientToWorldX(int pxClientX)
		{
			try
			{
				int clientOrigin = MetersToPixelsX(m_ViewOrigin.X);
				return pxClientX + clientOrigin - m_ClientOffsetPx.X;
			}
			catch { return 0; }
		}
		public int PixelsClientToWorldY(int pxClientY)
		{
			try
			{
				int clientOrigin = MetersToPixelsY(m_ViewOrigin.Y);
				return pxClientY + clientOrigin - m_ClientOffsetPx.Y;
			}
			catch { return 0; }
		}

		/// <summary>
		/// Adds the client position of the given origin to a work coordinate: work 12 with an
		/// origin at client 60 gives 72.
		/// </summary>
		public int PixelsWorkToClientX(float pxWorkX, float metersOrigX)
		{
			try
			{
				int clientOrigin = MetersToPixelsXclient(metersOrigX);
				return (int)Math.Round(pxWorkX + clientOrigin, MidpointRounding.AwayFromZero);
			}
			catch { return 0; }
		}
		public int PixelsWorkToClientY(float pxWorkY, float metersOrigY)
		{
			try
			{
				int clientOrigin = MetersToPixelsYclient(metersOrigY);
				return (int)Math.Round(pxWorkY + clientOrigin, MidpointRounding.AwayFromZero);
			}
			catch { return 0; }
		}

		/// <summary>
		/// Inverse of PixelsWorkToClientX: subtracts the origin's client position.
		/// </summary>
		public int PixelsClientToWorkX(int pxClientX, float metersOrigX)
		{
			try
			{
				int clientOrigin = MetersToPixelsXclient(metersOrigX);
				return pxClientX - clientOrigin;
			}
			catch { return 0; }
		}
		public int PixelsClientToWorkY(int pxClientY, float metersOrigY)
		{
			try
			{
				int clientOrigin = MetersToPixelsYclient(metersOrigY);
				return pxClientY - clientOrigin;
			}
			catch { return 0; }
		}

		/// <summary>
		/// Only the given origin is involved, not the margin or view origin: 320 mm, origin 0.3 m,
		/// 2 mm/px gives 10.
		/// </summary>
		public int MmToPixelsWorkX(float mmX, float metersOrigX)
		{
			try
			{
				float mmOrig = metersOrigX * 1000.0f;
				return (int)Math.Round((mmX - mmOrig) / m_ScaleMmPerPixel, MidpointRounding.AwayFromZero);
			}
			catch { return 0; }
		}
		public int MmToPixelsWorkY(float mmY, float metersOrigY)
		{
			try
			{
				float mmOrig = metersOrigY * 1000.0f;
				return (int)Math.Round((mmY - mmOrig) / m_ScaleMmPerPixel, MidpointRounding.AwayFromZero);
			}
			catch { return 0; }
		}
		/// <summary>
		/// Returns unrounded millimeters relative to the given origin.
		/// </summary>
		public float PixelsClientToMmWorkX(int pxClientX, float metersOrigX)
		{
			try
			{
				int clientOrigin = MetersToPixelsXclient(metersOrigX);
				return (pxClientX - clientOrigin) * m_ScaleMmPerPixel;
			}
			catch { return 0; }
		}
		public float PixelsClientToMmWorkY(int pxClientY, float metersOrigY)
		{
			try
			{
				int clientOrigin = MetersToPixelsYclient(metersOrigY);
				return (pxClientY - clientOrigin) * m_ScaleMmPerPixel;
			}
			catch { return 0; }
		}
	}
}
