/*
 * Shows a design of tiles in a WinForms control that owns both the MosaicDesign and a View mapping
 * millimetre design coordinates to client pixels. InitDesign has to run first. It rebuilds the
 * design around one tile, hands it the View and fits the view to the workspace. Several public
 * methods use m_Design without a null check. Every change to the View's scale or origin is
 * followed by m_Design.UpdateView, so tiles recompute pixel positions before they are painted.
 * Hovering over a tile shows a drag-handle overlay at its nearest anchor. A left-button drag past
 * the system drag size starts a copy drag-and-drop carrying the design.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Veltevan;

namespace MosaicDesigner
{
  public class MosaicDesignUserControl : UserControl
  {
    #region Private Variables

    // --------------------------------------------------------------------------------------

    private MosaicDesign m_Design; // This user control wraps this mosaic design instance...

    /// <summary>
    /// CenterView and CenterViewOnRect set its origin. The constructor sets its client offset.
    /// </summary>
    private View s_View;     // Maps between tile design locations (mm) and pixel coordinates
    /// <summary>
    /// Recorded only when the left button goes down. MouseMove measures drag distance from this
    /// point.
    /// </summary>
    private Point s_MouseDownLoc;

    /// <summary>
    /// Paint draws s_DragHandleRect while this is true. DrawDragHandle sets it and EraseDragHandle
    /// clears it.
    /// </summary>
    private bool s_bPaintDragHandle = false;
    private Rectangle s_DragHandleRect = new Rectangle();
    /// <summary>
    /// Back color from before the mouse entered, restored when the mouse leaves.
    /// </summary>
    private Color s_saveBackColor = Color.White;

    /// <summary>
    /// A left drag must move farther than this Manhattan distance before drag-and-drop starts. For
    /// example, a 4x4 drag size gives 8, so moving 5 right and 4 down (9) starts a drag.
    /// </summary>
    private int s_ManhattanDragLimit = SystemInformation.DragSize.Width + SystemInformation.DragSize.Height;
    /// <summary>
    /// Lets MouseMove redraw the handle only when the anchor under the cursor changes. Invalid
    /// means no handle is shown.
    /// </summary>
    private RectAnchor s_LastAnchor = RectAnchor.Invalid;

    private System.ComponentModel.IContainer components = null;

    #endregion

    // --------------------------------------------------------------------------------------

    #region Constructor

    // --------------------------------------------------------------------------------------

    public MosaicDesignUserControl()
    {
      InitializeComponent();
      BackColor = VeltevanBrand.DeepBlue;

      s_View = new View(this);
      s_View.SetClientOffset(0, 14); // Hardware Rendering Mode has trouble with the default Point size set to 0,0

    }

    #endregion

    // --------------------------------------------------------------------------------------

    #region Public Properties and Methods

    // --------------------------------------------------------------------------------------

    public float ViewScaleMmPerPixel
    {
      get { return s_View.ScaleMmPerPixel; }
    }

    // --------------------------------------------------------------------------------------

    public void SetViewScale(float newScaleMmPerPixel)
    {
      // Only the scale changes and the origin stays put, so the view zooms about its top-left
      // corner. m_Design must already exist.
      s_View.ScaleMmPerPixel = newScaleMmPerPixel;
      m_Design.UpdateView(); // Forces tiles to recalculate their locations in pixel space
    }

    // --------------------------------------------------------------------------------------

    public Tile FirstTile
    {
      // Null until InitDesign has built a design.
      get { return (m_Design != null) ? m_Design.FirstTile : null; } 
    }
    
    // --------------------------------------------------------------------------------------

    // Side Effect: Viewport height decrements by 16 px (for View Title Overlay)
    private void GetViewportSizePx(out SizeF viewportSizePx)
    {
      // For example, an 800x600 client area with offset (0,14) gives an 800x570 viewport.
      viewportSizePx = new SizeF();
      viewportSizePx.Width = ClientRectangle.Width - s_View.ClientOffsetPxX;
      viewportSizePx.Height = ClientRectangle.Height - s_View.ClientOffsetPxY;
      viewportSizePx.Height -= 16;
    }

    // --------------------------------------------------------------------------------------

    public int GetWorkspacePixelHeight()
    {
      // Converted with the View's current scale. Valid only after InitDesign, since m_Design is
      // not checked for null.
      return s_View.MetersToPixelsSize(m_Design.mWorkspaceHeight); 
    }

    // --------------------------------------------------------------------------------------

    public void InitDesign(TileableDisplay display, float rotDegrees)
    {
      // Exceptions are reported and swallowed. A null display leaves any existing design
      // untouched.
      try
      {
        if (display != null)
        {
          // The design is created once and reused, and ClearAll drops earlier tiles, so each call
          // starts over with a single tile.
          if (m_Design == null) m_Design = new MosaicDesign(false, false);
          m_Design.ClearAll();

          Tile First = new Tile(display);
          First.SetRotation(rotDegrees);
          m_Design.Add(First);
          m_Design.SetView(s_View);
          m_Design.FitWorkspaceAroundTiles(); // Adjust current workspace dimensions to snugly surround the group

          // Uses a 10% margin rather than the 3% default.
          CenterViewOnWorkspace(0.1f);
        }
      }
      catch (Exception e)
      {
        ErrorReport.ReportException(e, "MosaicDesignUserControl.InitDesign");
      }
    }

    // --------------------------------------------------------------------------------------

    public void CenterViewOnWorkspace(float marginPct = 0.03f)
    {
      // The workspace rectangle starts at (0,0) mm.
      CenterViewOnRect(0, 0, m_Design.mmWorkspaceWidth, m_Design.mmWorkspaceHeight, marginPct);
    }

    // --------------------------------------------------------------------------------------

    public void CenterViewOnDesign()
    {
      float xMin, yMin, width, height;
      // Keeps the current scale and only moves the origin so the tiles' bounding box sits in the
      // middle of the viewport.
      m_Design.TilesGetBounds(out xMin, out yMin, out width, out height);
      float CenterX = xMin + width / 2.0f;
      float CenterY = yMin + height / 2.0f;

      CenterView(CenterX, CenterY);
    }

    private void CenterView(float mmCtrOnX, float mmCtrOnY)
    {
      SizeF ViewportSizePx;
      GetViewportSizePx(out ViewportSizePx);

      // For example, a centre at 500 mm and an 800 px viewport at 0.5 mm/px (400 mm wide) give a
      // left edge of 500 - 200 = 300 mm.
      float mmLeft = mmCtrOnX - s_View.PixelsToMmSize(ViewportSizePx.Width) / 2.0f;
      float mmTop = mmCtrOnY - s_View.PixelsToMmSize(ViewportSizePx.Height) / 2.0f;

      s_View.SetOriginMm(mmLeft, mmTop);
      m_Design.UpdateView(); // Forces tiles to recalculate their locations in pixel space
    }

    /// <summary>
    /// The first two arguments act as the rectangle's top-left corner in mm. The method picks a
    /// scale that fits the rectangle inside the viewport with a margin, then sets the origin so the
    /// rectangle is centred.
    /// </summary>
    private void CenterViewOnRect(float mmCtrOnX, float mmCtrOnY, float mmCtrOnWidth, float mmCtrOnHeight, float marginPct = 0.03f)
    {
      SizeF ViewportSizePx;
      GetViewportSizePx(out ViewportSizePx);

      //
      // First we adjust scale...
      //
      float rectAR = mmCtrOnWidth / mmCtrOnHeight;
      float viewportAR = ViewportSizePx.Width / ViewportSizePx.Height;
      bool IsLandscape = viewportAR > 1.0f;
      // Underfill means the rectangle is relatively taller than the viewport, so height limits the
      // fit; otherwise width does.
      bool bUnderfill = rectAR < viewportAR;
      // The margin is a fraction of the viewport's shorter side, and the same pixel margin is used
      // on both ends.
      float marginDeltaPx = marginPct * ((IsLandscape) ? ViewportSizePx.Height : ViewportSizePx.Width); 

      SizeF TargetSizePx = new SizeF();
      // Example: an 800x570 viewport (AR 1.40) and a 1000x500 mm rectangle (AR 2) are not
      // underfill. The margin is 17.1 px, so the target is 765.8 x 382.9 px and the scale is
      // 1000/765.8, about 1.306 mm/px.
      if (bUnderfill)
      {
        TargetSizePx.Height = ViewportSizePx.Height - 2.0f * marginDeltaPx;
        TargetSizePx.Width = TargetSizePx.Height * rectAR;
      }
      else
      {
        TargetSizePx.Width = ViewportSizePx.Width - 2.0f * marginDeltaPx;
        TargetSizePx.Height = TargetSizePx.Width / rectAR;
      }

      // Both branches keep the rectangle's aspect ratio, so scaling from the width also fits the
      // height.
      float scale = mmCtrOnWidth / TargetSizePx.Width;
      s_View.ScaleMmPerPixel = scale;

      //
      // ...then we center it at our previous parameters.
      //
      PointF TargetLocPx = new PointF();
      // The pixel offset of the rectangle's top-left corner in a centred layout. In the example
      // above it is (17.1, 93.55) px, and the origin is moved that many mm left and up of the
      // rectangle.
      TargetLocPx.X = (ViewportSizePx.Width - TargetSizePx.Width) / 2f;
      TargetLocPx.Y = (ViewportSizePx.Height - TargetSizePx.Height) / 2f;

      float mmLeft = mmCtrOnX - s_View.PixelsToMmSize(TargetLocPx.X);
      float mmTop = mmCtrOnY - s_View.PixelsToMmSize(TargetLocPx.Y);

      s_View.SetOriginMm(mmLeft, mmTop);
      m_Design.UpdateView(); // Forces tiles to recalculate their locations in pixel space
    }

    // --------------------------------------------------------------------------------------

    #endregion

    #region Private Methods

    // --------------------------------------------------------------------------------------

    private void DrawDragHandle(Tile t, RectAnchor refAnchor)
    {
      // The rectangle is kept in a field so EraseDragHandle can invalidate the same area later.
      t.GetAnchorHandleRect(refAnchor, out s_DragHandleRect);
      Invalidate(s_DragHandleRect);
      s_bPaintDragHandle = true;
    }

    private void PaintDragHandle(Graphics g)
    {
      if (s_bPaintDragHandle)
      {
        // Paint calls this after all tiles, so the handle is drawn over them.
        g.FillRectangle(VeltevanBrand.CoolGreyBrush, s_DragHandleRect);
      }
    }

    private void EraseDragHandle()
    {
      if (s_bPaintDragHandle)
      {
        // The flag is cleared before invalidating, so the repaint of that area leaves the handle
        // out.
        s_bPaintDragHandle = false;
        Invalidate(s_DragHandleRect);
      }
    }

    // --------------------------------------------------------------------------------------

    private void MosaicDesignUserControl_Paint(object sender, PaintEventArgs e)
    {
      try
      {
        if (m_Design != null)
        {
          // Tiles paint in list order, so later tiles cover earlier ones where they overlap.
          foreach (Tile t in m_Design.m_Tiles)
          {
            t.PaintForUserControl(e.Graphics, this);
          }
          PaintDragHandle(e.Graphics);
        }
      }
      catch
      {
        // Return gracefully from paint...
      }
    }

    private void MosaicDesignUserControl_MouseEnter(object sender, EventArgs e)
    {
      try
      {
        // Saved on every enter, so MouseLeave restores whatever color was set before the
        // highlight.
        s_saveBackColor = BackColor;
        this.BackColor = VeltevanBrand.LightLightBlue;
      }
      catch
      {
      }
    }

    private void MosaicDesignUserControl_MouseLeave(object sender, EventArgs e)
    {
      try
      {
        this.BackColor = s_saveBackColor;
      }
      catch
      {
      }
    }

    private void MosaicDesignUserControl_MouseDown(object sender, MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left)
      {
        s_MouseDownLoc = e.Location;
      }
    }

    private void MosaicDesignUserControl_MouseMove(object sender, MouseEventArgs e)
    {
      try
      {
        if (m_Design == null) return; // Nothing to hover over or drag before InitDesign...
        Point Loc = e.Location;

        // The anchor is found in mm work coordinates; PickTile takes raw pixels.
        float mmxloc = s_View.PixelsClientToMmWorkX(Loc.X, 0);
        float mmyloc = s_View.PixelsClientToMmWorkY(Loc.Y, 0);

        PointF mmLoc = new PointF(mmxloc, mmyloc);

        // Hovering only updates the drag-handle overlay; nothing in the design changes.
        if (e.Button == MouseButtons.None)  // Mouse is floating...
        {
          Tile t = m_Design.PickTile(e.Location);
          if (t != null)
          {
            RectAnchor anchor = t.PickNearestActiveAnchor(mmLoc);
            if (anchor != s_LastAnchor)  // Update dragHandle overlay only when necessary...
            {
              EraseDragHandle();  // Remove old drag handle...

              s_LastAnchor = anchor;
              // The tile also records which anchor currently carries the handle.
              t.DragHandle = s_LastAnchor;
              DrawDragHandle(t, s_LastAnchor);  // Draw new drag handle...
            }
          }
          else
          {
            // Cleanup any old dragHandle overlay...
            EraseDragHandle();
            // Resetting to Invalid makes the handle redraw even when the next tile's nearest
            // anchor is the same as before.
            s_LastAnchor = RectAnchor.Invalid;
          }
        }
        else if (e.Button == MouseButtons.Left)  // Mouse Drag...
        {
          // Manhattan distance from the last left-button press, compared with
          // s_ManhattanDragLimit.
          int iManhattanDrag = Math.Abs(e.X - s_MouseDownLoc.X) + Math.Abs(e.Y - s_MouseDownLoc.Y);
          if (iManhattanDrag > s_ManhattanDragLimit)
          {
            // Carries the design object under MosaicDesign.Format's name, plus its XML as plain
            // text for drop targets that accept text.
            DataObject objectData = new DataObject(MosaicDesign.Format.Name, m_Design);

            // xml generator indenting algorithm adds bogus blanks to drop text 
            // need xml without indent for good drop text...

            string strXml = m_Design.ToXML(false);
            objectData.SetText(strXml);

            // DoDragDrop does not return until the drag-and-drop operation ends.
            DoDragDrop(objectData, DragDropEffects.Copy);
          }
          else
          {
            // Wait for user to outpace drag threshold before launching drag & drop...
          }
        }
      }
      catch (Exception ee)
      {
        ErrorReport.ReportException(ee, "MosaicDesignUserControl_MouseMove");
      }
    }

    // --------------------------------------------------------------------------------------

    #endregion

    #region Component Designer generated code

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Releases designer components only on explicit disposal, then lets the base control dispose
      // itself.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.SuspendLayout();
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.DoubleBuffered = true; // Reduces flicker when panning...
      this.Name = "MosaicDesignUserControl";
      this.Paint += new PaintEventHandler(this.MosaicDesignUserControl_Paint);
      this.MouseDown += new MouseEventHandler(this.MosaicDesignUserControl_MouseDown);
      this.MouseEnter += new EventHandler(this.MosaicDesignUserControl_MouseEnter);
      this.MouseLeave += new EventHandler(this.MosaicDesignUserControl_MouseLeave);
      this.MouseMove += new MouseEventHandler(this.MosaicDesignUserControl_MouseMove);
      this.ResumeLayout(false);
    }
    #endregion

    // --------------------------------------------------------------------------------------

    #endregion

  }
}
