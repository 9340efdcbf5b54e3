/*
 * Snaps a millimetre point to nearby tile anchor positions, searching X and Y independently. Snap
 * points are kept in two indexes, sorted by X and by Y. Each float key holds the list of points
 * sharing that exact coordinate. AddTile computes positions from the tile at the time of the call,
 * so a moved tile needs UpdateTile. Changing the active gap clears both indexes, and tiles must
 * then be added again. SnapGrid.Snap asks each index for its nearest non-empty key within the
 * tolerance and returns the matching lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MosaicDesigner
{
  #region SnapPoint, List, & Index Classes

  // --------------------------------------------------------------------------------------

    public class SnapPoint
  {
    /// <summary>
    /// Fixed when the point is constructed. _pxLoc is filled only by Render.
    /// </summary>
    private PointF _mmLoc;
    private Point _pxLoc;
    private Tile _tile;
    private RectAnchor _refPt;

    public PointF mmLoc { get { return _mmLoc; }}
    public Point pxLoc { get { return _pxLoc; } }

    public Tile tile { get { return _tile; } }
    public RectAnchor refPt { get { return _refPt; } }

    /// <summary>
    /// The position of the tile's active anchor itself, with no offset.
    /// </summary>
    public SnapPoint(Tile t, RectAnchor anchor)
    {
      _tile = t;
      _refPt = anchor;
      t.GetActiveAnchorMm(_refPt, out _mmLoc);
    }

    /// <summary>
    /// Only the four side-middle anchors are accepted; any other anchor throws. The offset pushes
    /// away from the tile by mmActiveGap: -Y for UpMid, +Y for DownMid, -X for LeftCtr, +X for
    /// RightCtr.
    /// </summary>
    public SnapPoint(Tile t, RectAnchor anchor, float mmActiveGap)
    {
      _tile = t;
      _refPt = anchor;

      PointF OffsetPt = new PointF();

           if (anchor == RectAnchor.UpMid  ) OffsetPt.Y = -mmActiveGap;
      else if (anchor == RectAnchor.DownMid) OffsetPt.Y =  mmActiveGap;
      else if (anchor == RectAnchor.LeftCtr) OffsetPt.X = -mmActiveGap;
      else if (anchor == RectAnchor.RightCtr)OffsetPt.X =  mmActiveGap;
      else 
        throw new ArgumentOutOfRangeException("anchor", "anchor value not supported");

      t.GetActiveOffsetAnchorMm(_refPt, OffsetPt, out _mmLoc);
    }

    public void Render(View toView)
    {
      // Must be called again after the View's scale or origin changes, since pxLoc is not updated
      // on its own.
      _pxLoc.X = toView.MmToPixelsXclient(_mmLoc.X);
      _pxLoc.Y = toView.MmToPixelsYclient(_mmLoc.Y);
    }
  }

  // --------------------------------------------------------------------------------------


  public class SnapList : List<SnapPoint>
  {
    /// <summary>
    /// The list starts with room for 10 points.
    /// </summary>
    public SnapList() : base(10) // Minimum support is smallest typical list...
    {
    }

    public SnapList(int capacity) : base(capacity)
    {
    }
  }

  // --------------------------------------------------------------------------------------

  public class SnapListIndex : SortedList<float, SnapList>
  {
    /// <summary>
    /// Keys match only on exact float equality, so coordinates differing by rounding get separate
    /// lists.
    /// </summary>
    public void AddPoint(SnapPoint pt, float loc)
    {
      SnapList list = null;

      if (ContainsKey(loc))
      {
        list = this[loc];
      }
      else
      {
        list = new SnapList();
        Add(loc, list);
      }

      list.Add(pt);
    }

    public void AddPointX(SnapPoint pt)
    {
      AddPoint(pt, pt.mmLoc.X);
    }

    public void AddPointY(SnapPoint pt)
    {
      AddPoint(pt, pt.mmLoc.Y);
    }

    /// <summary>
    /// Removes the tile's points from every list but leaves emptied lists under their keys. GetList
    /// treats an empty list as absent, so those keys never produce a snap.
    /// </summary>
    public void DelTile(Tile t)
    {
      foreach (KeyValuePair<float, SnapList> kv in this)
      {
        List<SnapPoint> sl = kv.Value;
        if (sl != null)
        {
          SnapPoint pt;
          do
          {
            // Find returns one match at a time, so the loop repeats until no point of this tile is
            // left in the list.
            pt = sl.Find(delegate(SnapPoint pt2) { return pt2.tile == t; });
            if (pt != null)
            {
              sl.Remove(pt);
            }
          } while (pt != null);
        }
      }
    }

    /// <summary>
    /// Returns true only when a non-empty list lies within mmWithin. Otherwise toLoc stays equal to
    /// fromLoc and toList is null.
    /// </summary>
    public bool Snap(float fromLoc, float mmWithin, out float toLoc, out SnapList toList)
    {
      toList = null;
      toLoc = fromLoc;
      if (this.Count > 0)
      {
        try
        {
          toList = SearchForLocInRange(0, this.Keys.Count - 1, fromLoc, mmWithin, out toLoc);
          return (toList != null);
        }
        catch (Exception e)
        {
          Veltevan.ErrorReport.ReportException(e, "whence");
        }
      }
      return false;
    }

    private SnapList GetList(int i)
    {
      // An empty list is reported as null, so callers never snap to a key whose points were all
      // deleted.
      SnapList l = Values[i];
      if ((l != null) && (l.Count == 0))
        l = null;
      return l;
    }

    /// <summary>
    /// Recursive search over the key indices iMin..iMax, both inclusive. It returns the list of the
    /// nearest non-empty key within mmWithin, or null, and any exception yields null with toLoc
    /// unchanged.
    /// </summary>
    private SnapList SearchForLocInRange(int iMin, int iMax, float fromLoc, float mmWithin, out float toLoc)
    {
      SnapList sl = null;
      toLoc = fromLoc;

      try
      {
        float minEnd = Keys[iMin];
        // Quick reject when fromLoc lies more than mmWithin outside the range's end keys.
        if (fromLoc < minEnd - mmWithin)
          return null;

        float maxEnd = Keys[iMax];
        if (fromLoc > maxEnd + mmWithin)
          return null;

        int n = iMax - iMin + 1;
        // A reversed range throws here, and the catch below turns that into a null result.
        if (n < 1)
          throw new ArgumentOutOfRangeException("iMax", "iMax must be strictly greater or equal to iMin");

        if (n == 1)
        {
          // We get here if the range has only one element and reject it if it is too far away...
          if (Math.Abs(fromLoc - minEnd) <= mmWithin)
          {
            sl = GetList(iMin);
            toLoc = minEnd;
          }
        }

        else if (n == 2)
        {
          float diffMin = Math.Abs(fromLoc - minEnd);
          float diffMax = Math.Abs(fromLoc - maxEnd);
          SnapList slMin = GetList(iMin);
          SnapList slMax = GetList(iMax);

          bool bMinWithin = (slMin != null) && (diffMin <= mmWithin);
          bool bMaxWithin = (slMax != null) && (diffMax <= mmWithin);

          // One of the cases we need to handle is the range has two locations
          // and they are both too far away.
          // >> Must not just return SL from iMin (because otherwise we get a false snap)

          // Another case is the two locations have different descriptors...

          if (bMinWithin && bMaxWithin)
          {
            // When both keys are equally close, the lower key wins.
            if (diffMin <= diffMax)
            {
              sl = slMin;
              toLoc = minEnd;
            }
            else
            {
              sl = slMax;
              toLoc = maxEnd;
            }
          }
          else if (bMinWithin)
          {
            sl = slMin;
            toLoc = minEnd;
          }
          else if (bMaxWithin)
          {
            sl = slMax;
            toLoc = maxEnd;
          }
        }
        else
        {
          float minWithin = fromLoc - mmWithin;
          float maxWithin = fromLoc + mmWithin;

          // Case: the first key is at or above the window's low edge, and the last key reaches at
          // least the window's high edge. Keys are ascending, so a forward scan from iMin stays
          // inside the window until the first key beyond the tolerance, where CheckLoc stops it.
          if ((minWithin <= minEnd) && (maxEnd >= maxWithin))
          {
            // Starts beyond the tolerance so any in-range non-empty key replaces it.
            float distClosest = (float)(mmWithin + 1.0);
            float locClosest = fromLoc;
            SnapList listClosest = null;

            for (int i = iMin; i <= iMax; i++)
            {
              if (CheckLoc(i, fromLoc, mmWithin, ref distClosest, ref listClosest, ref locClosest))
                break; // Dist Closest must be within given mmWithin
            }

            // This establishes a match for the the case where both ends can report nulls,
            // because in this case the first value in the range must be non-null.

            if (listClosest != null)
            {
              sl = listClosest;
              toLoc = locClosest;
            }
            return sl;
          }
          // For example, iMin 0 and iMax 9 give n 10 and iMid 5. Each half keeps iMid, so the
          // range shrinks to two or one elements.
          int iMid = iMin + n / 2;
          float mid = Keys[iMid];

          // The window lies wholly above mid, so only the upper half (including mid) can match.
          if (mid <= minWithin)
          {
            sl = SearchForLocInRange(iMid, iMax, fromLoc, mmWithin, out toLoc);
          }
          else if (mid >= maxWithin)
          {
            sl = SearchForLocInRange(iMin, iMid, fromLoc, mmWithin, out toLoc);
          }
          else
          {
            // Mid falls inside the window. Scanning starts at mid and walks outward in both
            // directions, and each walk stops at its first key beyond the tolerance.
            float distClosest = Math.Abs(fromLoc - mid);
            float locClosest = mid;
            SnapList listClosest = GetList(iMid);
            if (listClosest == null)
            {
              distClosest = (float)(mmWithin + 1.0);
              locClosest = fromLoc;
            }

            // This establishes a match for the case where both ends return nulls,
            // in the case where we will not execute the opposing for loop below...

            for (int i = iMid + 1; i <= iMax; i++)
            {
              if (CheckLoc(i, fromLoc, mmWithin, ref distClosest, ref listClosest, ref locClosest))
                break; // Dist Closest must be within given mmWithin
            }

            for (int i = iMid - 1; i >= iMin; i--)
            {
              if (CheckLoc(i, fromLoc, mmWithin, ref distClosest, ref listClosest, ref locClosest))
                break; // dist Closest must be within given mmWithin
            }

            if (listClosest != null)
            {
              sl = listClosest;
              toLoc = locClosest;
            }
          }
        } 
      }
      catch
      {
        sl = null;
        toLoc = fromLoc;
      }
      return sl;
    }

    private bool CheckLoc(int i, float fromLoc, float mmWithin, ref float distClosest, ref SnapList listClosest, ref float locClosest)
    {
      // Returns true to stop the caller's scan once a key is out of range. It records a key only
      // if the key is strictly closer and its list is non-empty, so on ties the key found first is
      // kept.
      float loc = Keys[i];
      float dist = Math.Abs(fromLoc - loc);
      if (dist > mmWithin)
      {
        // We traverse the sorted list in the order where we will get more distant locations...
        // All subsequent locations will be further away, so there is no point continuing...
        return true;
      }
      if (dist < distClosest)
      {
        SnapList nextList = GetList(i);
        if (nextList != null)
        {
          distClosest = dist;
          listClosest = nextList;
          locClosest = loc;
        }
      }
      return false;
    }
  }

  // --------------------------------------------------------------------------------------

  #endregion


  public class SnapGrid
  {
    /// <summary>
    /// Default for the outward offset used by the gap snap points.
    /// </summary>
    public const float mmActiveToActiveGapDefault = 10.8f;

    public float mmActiveToActiveGap
    {
      get { return _mmActiveToActiveGap; }
      set
      {
        // Stored as a magnitude, so -5 becomes 5.
        _mmActiveToActiveGap = Math.Abs(value);
        Clear(); // New active to active gap requires we clear old design's SnapPoints...
      }
    }

    private float _mmActiveToActiveGap = mmActiveToActiveGapDefault;
    private SnapListIndex xIndex = new SnapListIndex();
    private SnapListIndex yIndex = new SnapListIndex();

    public float mmTolerance
    {
      get { return _mmTolerance; }
      // Stored as a magnitude, like the gap.
      set { _mmTolerance = Math.Abs(value); }
    }
    /// <summary>
    /// Tolerance in mm, applied to X and Y separately.
    /// </summary>
    private float _mmTolerance = 10.0f;

    public void AddTile(Tile t)
    {
      // Each tile contributes 17 points: the nine plain anchors (corners, side middles, centre).
      SnapPoint ptUL = new SnapPoint(t, RectAnchor.UpLeft);
      SnapPoint ptUM = new SnapPoint(t, RectAnchor.UpMid);
      SnapPoint ptUR = new SnapPoint(t, RectAnchor.UpRight);

      SnapPoint ptDL = new SnapPoint(t, RectAnchor.DownLeft);
      SnapPoint ptDM = new SnapPoint(t, RectAnchor.DownMid);
      SnapPoint ptDR = new SnapPoint(t, RectAnchor.DownRight);

      SnapPoint ptLC = new SnapPoint(t, RectAnchor.LeftCtr);
      SnapPoint ptC  = new SnapPoint(t, RectAnchor.Center);
      SnapPoint ptRC = new SnapPoint(t, RectAnchor.RightCtr);

      // The four side-middle anchors pushed out by the full active gap.
      SnapPoint ptUMA = new SnapPoint(t, RectAnchor.UpMid, _mmActiveToActiveGap);
      SnapPoint ptDMA = new SnapPoint(t, RectAnchor.DownMid, _mmActiveToActiveGap);
      SnapPoint ptLCA = new SnapPoint(t, RectAnchor.LeftCtr, _mmActiveToActiveGap);
      SnapPoint ptRCA = new SnapPoint(t, RectAnchor.RightCtr, _mmActiveToActiveGap);

      float halfGap = _mmActiveToActiveGap / 2.0f;
      // The same four anchors pushed out by half the gap.
      SnapPoint ptUMH = new SnapPoint(t, RectAnchor.UpMid, halfGap);
      SnapPoint ptDMH = new SnapPoint(t, RectAnchor.DownMid, halfGap);
      SnapPoint ptLCH = new SnapPoint(t, RectAnchor.LeftCtr, halfGap);
      SnapPoint ptRCH = new SnapPoint(t, RectAnchor.RightCtr, halfGap);

      // Every point is added to both indexes, so it can snap in X, in Y, or both.
      xIndex.AddPointX(ptUL);
      xIndex.AddPointX(ptUM);
      xIndex.AddPointX(ptUR);
      xIndex.AddPointX(ptDL);
      xIndex.AddPointX(ptDM);
      xIndex.AddPointX(ptDR);

      xIndex.AddPointX(ptLC);
      xIndex.AddPointX(ptC);
      xIndex.AddPointX(ptRC);

      xIndex.AddPointX(ptUMA);
      xIndex.AddPointX(ptDMA);
      xIndex.AddPointX(ptLCA);
      xIndex.AddPointX(ptRCA);

      xIndex.AddPointX(ptUMH);
      xIndex.AddPointX(ptDMH);
      xIndex.AddPointX(ptLCH);
      xIndex.AddPointX(ptRCH);

      yIndex.AddPointY(ptUL);
      yIndex.AddPointY(ptUM);
      yIndex.AddPointY(ptUR);
      yIndex.AddPointY(ptDL);
      yIndex.AddPointY(ptDM);
      yIndex.AddPointY(ptDR);

      yIndex.AddPointY(ptLC);
      yIndex.AddPointY(ptC);
      yIndex.AddPointY(ptRC);

      yIndex.AddPointY(ptUMA);
      yIndex.AddPointY(ptDMA);
      yIndex.AddPointY(ptLCA);
      yIndex.AddPointY(ptRCA);

      yIndex.AddPointY(ptUMH);
      yIndex.AddPointY(ptDMH);
      yIndex.AddPointY(ptLCH);
      yIndex.AddPointY(ptRCH);
    }

    public void Clear()
    {
      xIndex.Clear();
      yIndex.Clear();
    }

    public void DelTile(Tile t)
    {
      xIndex.DelTile(t);
      yIndex.DelTile(t);
    }

    public void UpdateTile(Tile t)
    {
      // Removing then re-adding recomputes every point from the tile's current position and the
      // current gap.
      DelTile(t);
      AddTile(t);
    }

    /// <summary>
    /// X and Y snap independently. For example, from (103, 47) with an X key at 100 and no Y key
    /// within 10 mm, toPt becomes (100, 47), snapListX is set, snapListY stays null and the result
    /// is true.
    /// </summary>
    public bool Snap(float fromX, float fromY, out PointF toPt, out SnapList snapListX, out SnapList snapListY)
    {
      toPt = new PointF(fromX, fromY);

      snapListX = null;
      snapListY = null;

      float toX;
      if (xIndex.Snap(fromX, mmTolerance, out toX, out snapListX))
        toPt.X = toX;

      float toY;
      if (yIndex.Snap(fromY, mmTolerance, out toY, out snapListY))
        toPt.Y = toY;

      return (snapListX != null || snapListY != null);
    }
  }
}
