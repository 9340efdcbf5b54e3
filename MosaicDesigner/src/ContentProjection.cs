/*
 * Models a movable, resizable rectangle in millimetres that holds an image, along with the pixel
 * resolution and aspect ratio that content is meant to have. The resolution setters keep the
 * aspect ratio in step, and ChangeResolution and Fit use it to size the rectangle before Render
 * refreshes the pixel-space image corners, the source rectangle and four triangular corner
 * handles. Paint draws the image through an alpha-scaling color matrix, or a blended fill when no
 * image is painted. PickDragState turns a mouse-down near a corner into sizing and anywhere else
 * into moving.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;


namespace MosaicDesigner
{
    public class ContentProjection : RectangularThing
    {
        #region Constructors

        /// <summary>
        /// SetOpacity must run to create the ImageAttributes that Paint draws with. The default
        /// 1920x1080 resolution gives a nonzero aspect ratio before any Fit or ChangeResolution.
        /// </summary>
        public ContentProjection()
        {
            SetOpacity(m_opacity);
            SetDefaultResolution();
        }

        public void Copy(ContentProjection src)
        {
            // Render afterwards rebuilds this object's pixel handles and image corners for the
            // copied geometry.
            base.Copy(src);
            Render();
        }
        #endregion Constructors

        #region Image

        public const int MIN_DIMENSION = 240;
        public const int MAX_DIMENSION = 32768;
        Size m_Resolution;
        float m_AspectRatio;


        /// <summary>
        /// Both sides must lie in 240..32768 inclusive; for example, 1920x1080 passes and 200x1080
        /// fails.
        /// </summary>
        public static bool IsValidResolution(int w, int h)
        {
            return (w >= MIN_DIMENSION && w <= MAX_DIMENSION && 
                h >= MIN_DIMENSION && h <= MAX_DIMENSION);
        }

        public System.Drawing.Size Resolution
        {
            get { return m_Resolution; }
        }

        public void SetResolution(int w, int h)
        {
            // Throws before changing anything, so an invalid size leaves the previous resolution
            // and aspect ratio in place. The float cast avoids integer division: 1920/1080 gives
            // about 1.778, not 1.
            if (!IsValidResolution(w, h))
                throw (new ArgumentOutOfRangeException("Invalid content resolution: " +
                    w.ToString() + "x" + h.ToString()));
            m_Resolution.Width = w;
            m_Resolution.Height = h;
            m_AspectRatio = (float)w / h;
        }

        public void SetResolution(string sw, string sh)
        {
            // Any failure, whether unparseable text, overflow or an out-of-range size, falls back
            // to 1920x1080 rather than keeping the previous resolution. A null string converts to
            // 0 and so also ends at the default.
            try
            {
                SetResolution(Convert.ToInt32(sw), Convert.ToInt32(sh));
            }
            catch     // reset to default
            {
                SetDefaultResolution();
            }
        }

        public void SetDefaultResolution()
        {
            SetResolution(1920, 1080);
        }


        public string ResolutionAsString
        {
            get
            {
                return m_Resolution.Width.ToString() + "x" + m_Resolution.Height.ToString();
            }
        }


        /// <summary>
        /// Keeps the millimetre width and recomputes the height from the new aspect ratio, but only
        /// when the ratio changed. Example: at 300 mm wide, going from 1920x1080 to 1024x768 gives
        /// 300/1.333 = 225 mm high, while 1280x720 has the same ratio and resizes nothing.
        /// </summary>
        public void ChangeResolution(int w, int h)
        {
            float fPrevAspect = m_AspectRatio;
            SetResolution(w, h);
            if (fPrevAspect != m_AspectRatio)
            {
                float fMmHeight = m_mmSize.Width / m_AspectRatio;
                SetSize(m_mmSize.Width, fMmHeight);
                Render(); 
            }
        }


        public float AspectRatio 
        { 
            get { return m_AspectRatio; }
        }

        string m_ImageFilepath;
        public string ImageFilepath
        {
            get { return m_ImageFilepath; }
        }
        public bool ImageFilepathIsSet
        {
            get
            {
                try
                {
                    return (m_ImageFilepath != null && m_ImageFilepath.Length > 0);
                }
                catch 
                { 
                    return false;
                }
            }
        }

        public void SetImage(string path, Image img)
        {
            // Render afterwards refreshes imgSrcRect to the new image's pixel size.
            m_ImageFilepath = path;
            m_Image = img;
            Render();
        }


        Image m_Image = null;

        public bool PaintImage = true;
        public bool PaintTransparent = false;

        public bool ImageWillBePainted
        {
            get { return PaintImage && m_Image != null; }
        }

        #endregion Image

        #region Rendering

        public bool PaintHandles = false;

        private ImageAttributes m_imageAttributesOpacity = null;
        float m_opacity = 0.2f;
        public void SetOpacity(float opacity)
        {
            // Builds a 5x5 color matrix that leaves RGB alone and multiplies each bitmap pixel's
            // alpha by opacity, so 0.2 draws the image at 20% of its own alpha. m_opacity is also
            // the blend factor for the plain fill when no image is painted.
            m_opacity = opacity;
            float[][] matrixItems ={
               new float[] {1, 0, 0, 0, 0},
               new float[] {0, 1, 0, 0, 0},
               new float[] {0, 0, 1, 0, 0},
               new float[] {0, 0, 0, opacity, 0},
               new float[] {0, 0, 0, 0, 1}};

            ColorMatrix colorMatrix = new ColorMatrix(matrixItems);
            m_imageAttributesOpacity = new ImageAttributes();
            m_imageAttributesOpacity.SetColorMatrix(colorMatrix,
                ColorMatrixFlag.Default,
                ColorAdjustType.Bitmap);
        }


        /// <summary>
        /// This will letterbox to preserve aspect ratios
        /// </summary>
        public void Fit(float mmDestX, float mmDestY, 
            float mmDestWidth, float mmDestHeight, bool bFitInside)
        {
            // Rotation is cleared so the result is an upright box. With bFitInside, all content
            // stays within the destination and bands are left on the short side; without it,
            // content covers the destination and overflows. Both cases centre the result. Example:
            // a 400x300 destination (1.333) with content at 1.778 is wider, so fitting inside
            // gives 400x225 at a Y offset of 37.5, while covering gives 533.3x300 at an X offset
            // of -66.7.
            SetRotation(0);
            float mmX, mmY, mmWidth, mmHeight;
            float destAspect = mmDestWidth / mmDestHeight;
            bool bWiderThanDest = destAspect < m_AspectRatio;

            bool bScaleToWidth = (bWiderThanDest && bFitInside) ||
                (!bWiderThanDest && !bFitInside);

            if (bScaleToWidth)
            {
                mmWidth = mmDestWidth;
                mmHeight = mmWidth / m_AspectRatio;
            }
            else
            {
                mmHeight = mmDestHeight;
                mmWidth = mmHeight * m_AspectRatio;
            }

            mmX = mmDestX + (mmDestWidth - mmWidth) / 2;
            mmY = mmDestY + (mmDestHeight - mmHeight) / 2;

            SetLocation(mmX, mmY);
            SetSize(mmWidth, mmHeight);
            Render();
        }

        public void PaintImageForTiles(Graphics g)
        {
            // Draws at full opacity, with no image attributes and no null check of its own, so it
            // expects an image to be set.
            g.DrawImage(m_Image, pxImgCorners, imgSrcRect, GraphicsUnit.Pixel);
        }


        public void Paint(Graphics g)
        {
            // Turning PaintImage off also takes the fill path, even when an image is loaded.
            if (PaintImage && m_Image != null)
            {
                g.DrawImage(m_Image, pxImgCorners, imgSrcRect, GraphicsUnit.Pixel, m_imageAttributesOpacity);
            }
            else
            {
                PaintFillAlphaBlend(g, Veltevan.VeltevanBrand.MediumBlue, m_opacity);
            }

            if (PaintHandles)
            {
                g.FillPolygon(Veltevan.VeltevanBrand.CoolGreyBrush, pxHandleUL);
                g.FillPolygon(Veltevan.VeltevanBrand.CoolGreyBrush, pxHandleUR);
                g.FillPolygon(Veltevan.VeltevanBrand.CoolGreyBrush, pxHandleDR);
                g.FillPolygon(Veltevan.VeltevanBrand.CoolGreyBrush, pxHandleDL);
            }
        }


        #endregion Rendering

        #region Rendering

        RectangleF imgSrcRect; // rect takes the whole image, in pixels
        PointF[] pxHandleUL = new PointF[3];
        PointF[] pxHandleUR = new PointF[3];
        PointF[] pxHandleDR = new PointF[3];
        PointF[] pxHandleDL = new PointF[3];
        PointF[] pxImgCorners = new PointF[3];

        float m_pxWidth;
        float m_pxHeight;


        /// <summary>
        /// Fills points 1 and 2 of a handle triangle; the caller sets point 0 to the corner. When
        /// the rectangle is rotated, both points pass through Trig.RotatePoint with m_degRotation
        /// and mmCorners[0] before conversion to client pixels. With no view they keep their
        /// previous values.
        /// </summary>
        void RenderCornerHandle(PointF mmHandlePt1, PointF mmHandlePt2,
            PointF[] pxHandle)
        {
            if (Rotated)
            {
                Trig.RotatePoint(ref mmHandlePt1, m_degRotation, mmCorners[0]);
                Trig.RotatePoint(ref mmHandlePt2, m_degRotation, mmCorners[0]);
            }
            if (s_View != null)
            {
                pxHandle[1].X = s_View.fMmToPixelsXclient(mmHandlePt1.X);
                pxHandle[1].Y = s_View.fMmToPixelsYclient(mmHandlePt1.Y);
                pxHandle[2].X = s_View.fMmToPixelsXclient(mmHandlePt2.X);
                pxHandle[2].Y = s_View.fMmToPixelsYclient(mmHandlePt2.Y);
            }
        }


        public float pxWidth { get { return m_pxWidth; } }
        public float pxHeight { get { return m_pxHeight; } }

        /// <summary>
        /// Expresses 24 screen pixels in millimetres, so the handles and their pick radius keep the
        /// same on-screen size at any zoom; without a view it is 100 mm.
        /// </summary>
        float mmDragHandleSize
        {
            get
            {
                return (s_View != null) ?
                    s_View.PixelsToMmSize(24) : 100;
            }
        }


        protected override void Render()
        {
            // base.Render runs first so mmCorners and pxCorners are current before the handles and
            // image corners are built from them. Handle points start from unrotated anchors and
            // are rotated later in RenderCornerHandle.
            base.Render();
            PointF mmUR;
            GetAnchorMmUnrotated(RectAnchor.UpRight, out mmUR);
            PointF mmDR;
            GetAnchorMmUnrotated(RectAnchor.DownRight, out mmDR);
            PointF mmDL;
            GetAnchorMmUnrotated(RectAnchor.DownLeft, out mmDL);

            float mmHandleSize = mmDragHandleSize;
            PointF mmHandlePt1 = new PointF();
            PointF mmHandlePt2 = new PointF();

            if (s_View != null)
            {
                // Pixel width and height come from unrotated edges, so they measure the
                // rectangle's own size rather than its on-screen bounding box.
                m_pxWidth = s_View.MmToPixelsSize(mmUR.X - mmCorners[0].X);
                m_pxHeight = s_View.MmToPixelsSize(mmDL.Y - mmCorners[0].Y);
            }

            // unrotated:
            //  handlePt1   |
            // _____________|
            //              |
            //          handlePt2   
            //  handle starts at UL corner
            pxHandleUL[0] = pxCorners[0];
            mmHandlePt1.X = mmCorners[0].X + mmHandleSize;
            mmHandlePt1.Y = mmCorners[0].Y;
            mmHandlePt2.X = mmCorners[0].X;
            mmHandlePt2.Y = mmCorners[0].Y + mmHandleSize;
            RenderCornerHandle(mmHandlePt1, mmHandlePt2, pxHandleUL);

            // unrotated:
            //                    |
            // handlePt1 __________
            //                    |
            //          handlePt2   
            //  handle starts at UR corner
            pxHandleUR[0] = pxCorners[1];
            mmHandlePt1.X = mmUR.X - mmHandleSize;
            mmHandlePt1.Y = mmUR.Y;
            mmHandlePt2.X = mmUR.X;
            mmHandlePt2.Y = mmUR.Y + mmHandleSize;
            RenderCornerHandle(mmHandlePt1, mmHandlePt2, pxHandleUR);

            // unrotated:
            //                    |
            //          handlePt2  
            //  ____________________
            //  handlePt1
            //  handle starts at DR corner
            pxHandleDR[0] = pxCorners[2];
            mmHandlePt1.X = mmDR.X - mmHandleSize;
            mmHandlePt1.Y = mmDR.Y;
            mmHandlePt2.X = mmDR.X;
            mmHandlePt2.Y = mmDR.Y - mmHandleSize;
            RenderCornerHandle(mmHandlePt1, mmHandlePt2, pxHandleDR);

            // unrotated:
            //  handlePt1   |
            //          handlePt2  
            //  ____________________
            //  handle starts at DL corner
            pxHandleDL[0] = pxCorners[3];
            mmHandlePt1.X = mmDL.X + mmHandleSize;
            mmHandlePt1.Y = mmDL.Y;
            mmHandlePt2.X = mmDL.X;
            mmHandlePt2.Y = mmDL.Y - mmHandleSize;
            RenderCornerHandle(mmHandlePt1, mmHandlePt2, pxHandleDL);

            // The three-point DrawImage form takes upper-left, upper-right and lower-left. Index 3
            // of pxCorners is the lower-left here, as the DL handle shows, so a rotated rectangle
            // maps the whole image as a parallelogram. The source rectangle is 0x0 when there is
            // no image.
            pxImgCorners[0] = pxCorners[0];
            pxImgCorners[1] = pxCorners[1];
            pxImgCorners[2] = pxCorners[3];
            imgSrcRect = new RectangleF(0, 0, ImageWidth, ImageHeight);
        }

        public int ImageWidth 
        { 
            get
            {
                return (m_Image == null) ? 0 : m_Image.Width;
            }
        }

        public int ImageHeight
        { 
            get
            {
                return (m_Image == null) ? 0 : m_Image.Height;
            }
        }

        public Image Image
        {
            get { return m_Image; }
        }

        #endregion Rendering

        #region Hit testing


        public DragType PickDragState(float mmMouseDownX, float mmMouseDownY)
        {
            PointF mmPickPoint = new PointF(mmMouseDownX, mmMouseDownY);
            // A corner counts as hit within the handle size in Manhattan distance, the same size
            // the drawn handles use. Each corner starts sizing; every other result, including no
            // hit, means moving.
            RectAnchor hitAnchor = PickAnchorManhattan(mmPickPoint, mmDragHandleSize);
            switch (hitAnchor)
            {
                case RectAnchor.UpLeft:
                case RectAnchor.UpRight:
                case RectAnchor.DownLeft:
                case RectAnchor.DownRight:
                    return DragType.SizeContent;
                default:
                    return DragType.MoveContent;
            }
        }

        #endregion Hit testing
    }
}
