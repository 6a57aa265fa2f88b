/* Stand-in for the device helper library native.dll, built into libnative.so.
   Speed dials: the device keeps them where the provisioning stand-in (DeviceHost,
   ConfigurationManager) keeps characteristics that are not registry keys, the file
   "provisioning.txt" in the working directory. A speed dial is the characteristic
   <characteristic type="SpeedDial"><characteristic type="NAME"><parm name="Key" value="3"/>
   <parm name="Number" value="555"/></characteristic></characteristic>, kept as the lines
   SpeedDial<TAB>NAME<TAB>Key<TAB>3 and SpeedDial<TAB>NAME<TAB>Number<TAB>555 (names of
   characteristic types and parms compare without case; the last line written wins).
   Outlook notifications: the contact store stand-in (DeviceHost, PocketOutlook) posts them to
   the program's message loop itself, so registering has nothing more to do. */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <stdlib.h>

#define BUFFER 1023 /* the callers' buffers hold 1024 */

int RegisterForOutlookNotifications(void *hwnd)
{
	return 0;
}

/* Splits a line at its tabs into at most 5 fields; returns how many there are. */
static int fields(char *line, char **field)
{
	int n = 0;
	char *p;
	line[strcspn(line, "\r\n")] = 0;
	for (p = strtok(line, "\t"); p && n < 5; p = strtok(NULL, "\t")) field[n++] = p;
	return n;
}

/* Name and number of speed dial key; both empty when the key has none. */
void GetSpeedDial(int key, char *name, char *number)
{
	char line[4096], *field[5], found[BUFFER + 1] = "";
	FILE *file = fopen("provisioning.txt", "r");
	name[0] = number[0] = 0;
	if (!file) return;
	while (fgets(line, sizeof line, file))
		if (fields(line, field) == 4 && !strcasecmp(field[0], "SpeedDial") && !strcasecmp(field[2], "Key") && atoi(field[3]) == key)
			snprintf(found, sizeof found, "%s", field[1]);
	rewind(file);
	while (found[0] && fgets(line, sizeof line, file))
		if (fields(line, field) == 4 && !strcasecmp(field[0], "SpeedDial") && !strcasecmp(field[1], found) && !strcasecmp(field[2], "Number"))
			snprintf(number, BUFFER + 1, "%s", field[3]);
	fclose(file);
	if (found[0]) snprintf(name, BUFFER + 1, "%s", found);
}
