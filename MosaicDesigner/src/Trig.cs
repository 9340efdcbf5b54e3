/*
 * Static plane-geometry helpers convert angles between degrees and radians, measure distances
 * between points, place a point from polar form and turn a point about a centre; RotatePoint
 * converts its angle with Degrees2Radians.
 */
using System;
using System.Drawing;

namespace MosaicDesigner
{
	public static class Trig
	{
		public static double Degrees2Radians(float degrees) { return (Math.PI * degrees) / 180.0; }
		public static float Radians2Degrees(double radians) { return (float)((radians * 180.0) / Math.PI); }

		/// <summary>
		/// Sum of the absolute axis differences, so (0,0) to (3,4) gives 7 where Distance gives 5.
		/// </summary>
		public static float ManhattanDistance(PointF pt1, PointF pt2)
		{
			return Math.Abs(pt2.X - pt1.X) + Math.Abs(pt2.Y - pt1.Y);
		}

		public static float Distance(PointF pt1, PointF pt2)
		{
			double sqX = (pt2.X - pt1.X) * (pt2.X - pt1.X);
			double sqY = (pt2.Y - pt1.Y) * (pt2.Y - pt1.Y);
			return (float)Math.Sqrt(sqX + sqY);
		}

		/// <summary>
		/// theta is taken in radians, so an angle in degrees must go through Degrees2Radians first.
		/// </summary>
		public static void PolarToCartesian(double theta, float r, out PointF pt)
		{
			pt = new PointF();
			pt.X = (float)(r * Math.Cos(theta));
			pt.Y = (float)(r * Math.Sin(theta));
		}

		/// <summary>
		/// Standard 2D rotation about ctr. With the screen's y axis pointing down, positive angles
		/// turn clockwise on screen. For example, (1,0) turned 90 degrees about (0,0) becomes
		/// (0,1).
		/// </summary>
		public static void RotatePoint(ref PointF pt, float degAngle, PointF ctr)
		{
			float angle = (float)Degrees2Radians(degAngle);
			float sinTheta = (float)Math.Sin(angle);
			float cosTheta = (float)Math.Cos(angle);
			PointF rectPt = new PointF();
			// Working relative to ctr makes the turn pivot on ctr rather than on the origin.
			rectPt.X = pt.X - ctr.X;
			rectPt.Y = pt.Y - ctr.Y;
			pt.X = ctr.X + (cosTheta * rectPt.X) - (sinTheta * rectPt.Y);
			pt.Y = ctr.Y + (sinTheta * rectPt.X) + (cosTheta * rectPt.Y);
		}
	}
}
