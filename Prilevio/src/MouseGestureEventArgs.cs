/*
 * Carries a mouse gesture's type and its start and end points to event handlers. These three are
 * fixed by the constructor, and AcceptGesture is the only value a handler can change, to report
 * whether it took the gesture.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace Prilevio
{
	public class MouseGestureEventArgs : EventArgs
	{

		#region Private Fields

		private MouseGestureTypes gestureType;
		private Point gestureStartPosition;
		private Point gestureEndPosition;
		private bool acceptGesture;
		
		#endregion


		#region Public Properties

		public MouseGestureTypes GestureType
		{
			get { return gestureType; }
		}

		public Point GestureStartPosition
		{
			get { return gestureStartPosition; }
		}

		public Point GestureEndPosition
		{
			get { return gestureEndPosition; }
		}

		public bool AcceptGesture
		{
			get { return acceptGesture; }
			set { acceptGesture = value; }
		}

		#endregion


		#region Constructor

		public MouseGestureEventArgs(MouseGestureTypes gestureType, 
			Point gestureStartPosition, 
			Point gestureEndPosition)
		{
			this.gestureType = gestureType;
			this.gestureStartPosition = gestureStartPosition;
			this.gestureEndPosition = gestureEndPosition;
			// Starts as declined, so a handler that leaves the flag alone leaves the gesture
			// unaccepted.
			this.acceptGesture = false;
		} 

		#endregion
	}
}
