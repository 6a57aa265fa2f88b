/* Stand-in for the Windows Mobile shell library (aygshell) that Prilevio's Helper calls.
   Off the device there is no navigation bar with a start icon and no soft-key menu bar window. */

/* Shows or hides the start icon: with no navigation bar there is nothing to change. */
int SHFullScreen(void *hwnd, unsigned int state)
{
	return 1;
}

/* The menu bar window of a form: there is none. */
void *SHFindMenuBar(void *hwnd)
{
	return 0;
}
