/*
 * Keeps an axis-aligned box around one tile or a group of tiles, and moves those tiles when the
 * box is given a new left or top edge. The box starts from the first tile's min/max extents and
 * widens through Grow as group tiles are added. GroupID decides which tiles a move shifts:
 * SourceTile when it is Group.INVALID, otherwise every tile in GroupTiles.
 */
using System.Collections.Generic;

namespace MosaicDesigner
{
    /// <summary>
    /// This object is purely for aesthetics - it is entirely based on other 
    /// objects that do the actual work. 
    /// </summary>
    public class BoundsRect : RectangularThing
    {
        /// <summary>
        /// Box for a single ungrouped tile; GroupID stays Group.INVALID, so the moves below shift
        /// only SourceTile.
        /// </summary>
        public BoundsRect(Tile t) 
        {
            SourceTile = t;
            InitFromTile(t);
        }

        /// <summary>
        /// Group box: GroupTiles is created only here, so AddGroupTile and the group branch of the
        /// moves need this constructor.
        /// </summary>
        public BoundsRect(int tileGroupID, Tile t)
        {
            GroupID = tileGroupID;
            GroupTiles = new List<Tile>(10);
            GroupTiles.Add(t);
            InitFromTile(t);
        }
        /// <summary>
        /// Sets the location to the tile's min corner and the size to max minus min, and takes the
        /// tile's view for pixel conversion.
        /// </summary>
        void InitFromTile(Tile t)
        {
            float left, top, right, bottom;
            t.GetMinMax(out left, out top, out right, out bottom);
            SetLocation(left, top);
            SetSize((right - left), (bottom - top));
            SetView(t.View);
        }

        public int GroupID = Group.INVALID;
        public List<Tile> GroupTiles = null;
        public Tile SourceTile = null;


        /// <summary>
        /// Extends the box to enclose the tile and never shrinks it. When the left edge moves out,
        /// the saved right edge keeps the right side fixed, and the later width check measures from
        /// the possibly moved left. Example: a box at X=10 with W=20 and a tile spanning 5..40
        /// gives X=5 and W=25, then 40-5=35 becomes the width. Render runs only when something
        /// changed.
        /// </summary>
        public void Grow(Tile t)
        {
            bool bSetLocation = false;
            bool bSetSize = false;
            float fLocalLeft, fLocalTop, fLocalRight, fLocalBottom;

            t.GetMinMax(out fLocalLeft, out fLocalTop, out fLocalRight, out fLocalBottom);

            if (fLocalLeft < m_mmLocation.X)
            {
                bSetLocation = true;
                float fRight = mmRight;
                m_mmLocation.X = fLocalLeft;
                m_mmSize.Width = (fRight - fLocalLeft);
            }
            if (fLocalTop < m_mmLocation.Y)
            {
                bSetLocation = true;
                float fBottom = mmBottom;
                m_mmLocation.Y = fLocalTop;
                m_mmSize.Height = (fBottom - fLocalTop);
            }
            float fLocalWidth = fLocalRight - m_mmLocation.X;
            float fLocalHeight = fLocalBottom - m_mmLocation.Y;
            if (fLocalWidth > m_mmSize.Width)
            {
                bSetSize = true;
                m_mmSize.Width = fLocalWidth;
            }
            if (fLocalHeight > m_mmSize.Height)
            {
                bSetSize = true;
                m_mmSize.Height = fLocalHeight;
            }
            if (bSetLocation || bSetSize)
                Render();
        }
        public void AddGroupTile(Tile t)
        {
            // Grows before adding so the box already covers the new tile.
            Grow(t);
            GroupTiles.Add(t);
        }

        public void MoveLeft(float mmNewLeft)
        {
            // Shifts the tiles and the box by the same delta, so the box stays around them without
            // recomputing bounds. For example, a left edge at 10 moved to 25 gives a delta of 15.
            // With no tiles to shift, only the box moves.
            float fDeltaX = mmNewLeft - m_mmLocation.X;
            if (GroupID == Group.INVALID && SourceTile != null)
            {
                SourceTile.MoveByOffsetMm(fDeltaX, 0);
            }
            else if (GroupID != Group.INVALID && GroupTiles.Count > 0)
            {
                foreach (Tile t in GroupTiles)
                {
                    t.MoveByOffsetMm(fDeltaX, 0);
                }
            }
            MoveByOffsetMm(fDeltaX, 0);
        }
        public void MoveTop(float mmNewTop)
        {
            float fDeltaY = mmNewTop - m_mmLocation.Y;
            if (GroupID == Group.INVALID && SourceTile != null)
            {
                SourceTile.MoveByOffsetMm(0, fDeltaY);
            }
            else if (GroupID != Group.INVALID && GroupTiles.Count > 0)
            {
                foreach (Tile t in GroupTiles)
                {
                    t.MoveByOffsetMm(0, fDeltaY);
                }
            }
            MoveByOffsetMm(0, fDeltaY);
        }

    }

}
