using System;
using System.Collections;
using System.Drawing;

namespace Prilevio
{
	/// <summary>
	/// Follows the stylus from WM_LBUTTONDOWN through WM_MOUSEMOVE to WM_LBUTTONUP and raises
	/// MouseGesture when the stroke is one straight line or two lines at an angle. The button-up
	/// is swallowed only when a handler accepts the gesture.
	/// </summary>
	public class MouseGestureFilter : OpenNETCF.Windows.Forms.IMessageFilter
	{
		const int WM_MOUSEMOVE = 0x200;
		const int WM_LBUTTONDOWN = 0x201;
		const int WM_LBUTTONUP = 0x202;
		/// <summary>
		/// The shortest line, in pixels, that counts as a stroke.
		/// </summary>
		const int MinStroke = 30;

		public event MouseGestureEventHandler MouseGesture;

		private ArrayList Points = new ArrayList();
		private bool Tracking = false;

		/// <summary>
		/// Two-stroke gestures by their first and second direction.
		/// </summary>
		private static readonly MouseGestureTypes[,] Turns = {
			{ MouseGestureTypes.NorthGesture, MouseGestureTypes.EastGesture, MouseGestureTypes.NorthThenEastGesture },
			{ MouseGestureTypes.SouthGesture, MouseGestureTypes.EastGesture, MouseGestureTypes.SouthThenEastGesture },
			{ MouseGestureTypes.SouthGesture, MouseGestureTypes.WestGesture, MouseGestureTypes.SouthThenWestGesture },
			{ MouseGestureTypes.NorthGesture, MouseGestureTypes.WestGesture, MouseGestureTypes.NorthThenWestGesture },
			{ MouseGestureTypes.EastGesture, MouseGestureTypes.NorthGesture, MouseGestureTypes.EastThenNorthGesture },
			{ MouseGestureTypes.EastGesture, MouseGestureTypes.SouthGesture, MouseGestureTypes.EastThenSouthGesture },
			{ MouseGestureTypes.WestGesture, MouseGestureTypes.SouthGesture, MouseGestureTypes.WestThenSouthGesture },
			{ MouseGestureTypes.WestGesture, MouseGestureTypes.NorthGesture, MouseGestureTypes.WestThenNorthGesture } };

		public bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m)
		{
			switch (m.Msg)
			{
				case WM_LBUTTONDOWN:
					Points.Clear();
					Points.Add(PointOf(m));
					Tracking = true;
					break;
				case WM_MOUSEMOVE:
					if (Tracking)
						Points.Add(PointOf(m));
					break;
				case WM_LBUTTONUP:
					if (!Tracking)
						break;
					Tracking = false;
					Points.Add(PointOf(m));
					MouseGestureTypes type = Classify();
					if (type != MouseGestureTypes.NoGesture && MouseGesture != null)
					{
						MouseGestureEventArgs args = new MouseGestureEventArgs(type, (Point)Points[0], (Point)Points[Points.Count - 1]);
						MouseGesture(this, args);
						return args.AcceptGesture;
					}
					break;
			}
			return false;
		}

		/// <summary>
		/// The mouse messages carry x in the low word of lParam and y in the high word.
		/// </summary>
		private static Point PointOf(Microsoft.WindowsCE.Forms.Message m)
		{
			int l = m.LParam.ToInt32();
			return new Point((short)(l & 0xFFFF), (short)(l >> 16));
		}

		/// <summary>
		/// The corner is the point farthest from the line joining start and end. Within MinStroke
		/// of that line the stroke is one line; otherwise it is the two lines meeting there.
		/// </summary>
		private MouseGestureTypes Classify()
		{
			Point start = (Point)Points[0];
			Point end = (Point)Points[Points.Count - 1];
			double length = Math.Max(1.0, Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y)));
			Point corner = start;
			double farthest = 0;
			foreach (Point p in Points)
			{
				double distance = Math.Abs((end.X - start.X) * (start.Y - p.Y) - (start.X - p.X) * (end.Y - start.Y)) / length;
				if (distance > farthest)
				{
					farthest = distance;
					corner = p;
				}
			}
			if (farthest < MinStroke)
				return Direction(start, end);

			MouseGestureTypes first = Direction(start, corner);
			MouseGestureTypes second = Direction(corner, end);
			for (int i = 0; i < Turns.GetLength(0); i++)
				if (Turns[i, 0] == first && Turns[i, 1] == second)
					return Turns[i, 2];
			return MouseGestureTypes.NoGesture;
		}

		/// <summary>
		/// A line counts when it is at least MinStroke long and runs at least twice as far along
		/// one axis as along the other; screen y grows downward, so up is north.
		/// </summary>
		private static MouseGestureTypes Direction(Point from, Point to)
		{
			int dx = to.X - from.X;
			int dy = to.Y - from.Y;
			if (Math.Max(Math.Abs(dx), Math.Abs(dy)) < MinStroke)
				return MouseGestureTypes.NoGesture;
			if (Math.Abs(dx) >= 2 * Math.Abs(dy))
				return dx > 0 ? MouseGestureTypes.EastGesture : MouseGestureTypes.WestGesture;
			if (Math.Abs(dy) >= 2 * Math.Abs(dx))
				return dy > 0 ? MouseGestureTypes.SouthGesture : MouseGestureTypes.NorthGesture;
			return MouseGestureTypes.NoGesture;
		}
	}
}
