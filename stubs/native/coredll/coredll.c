/* Stand-in for the Windows CE core library (coredll.dll), built into libcoredll.so: the window
   functions the code imports. The program's windows belong to Mono's Windows Forms, which this
   library cannot see, so no window is known to hold the mouse capture. */
#include <stddef.h>

void *GetCapture(void)
{
	return NULL;
}
