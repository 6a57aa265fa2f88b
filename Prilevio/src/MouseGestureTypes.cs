/*
 * Gesture kinds as bit flags, one bit each, so several can be OR'd into one mask; AllGestureTypes,
 * 0xFFF, is exactly the twelve single bits combined, and a handler delegate carries the gesture
 * event.
 */
using System;

namespace Prilevio
{
	[Flags]
	public enum MouseGestureTypes: int {
		NoGesture				= 0,
		NorthGesture			= 0x00000001,
		SouthGesture			= 0x00000002,
		EastGesture				= 0x00000004,
		WestGesture				= 0x00000008,
		NorthThenEastGesture	= 0x00000010,
		SouthThenEastGesture	= 0x00000020,
		SouthThenWestGesture	= 0x00000040,
		NorthThenWestGesture	= 0x00000080,		
		EastThenNorthGesture	= 0x00000100,
		EastThenSouthGesture	= 0x00000200,
		WestThenSouthGesture	= 0x00000400,
		WestThenNorthGesture	= 0x00000800,
		AllGestureTypes			= 0x00000FFF,
	};

	public delegate void MouseGestureEventHandler(object sender, MouseGestureEventArgs args);
}
