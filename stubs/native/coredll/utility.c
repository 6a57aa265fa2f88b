/* Stand-in for the Windows CE coredll calls AlvoVik's Utility makes (device settings, memory and
   battery status), answered from what the Linux host reports. */
#define _GNU_SOURCE
#include <glob.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>
#include <unistd.h>

#define SPI_GETPLATFORMTYPE 257
#define SPI_GETOEMINFO 258

/* The first line of a file without its newline; empty when it cannot be read. */
static void first_line(const char *path, char *line, int size)
{
	FILE *file = fopen(path, "r");
	line[0] = 0;
	if (file == NULL)
		return;
	if (fgets(line, size, file))
		line[strcspn(line, "\n")] = 0;
	fclose(file);
}

/* Platform type ("PocketPC" with a touch screen, else "SmartPhone") or OEM name, written as
   UTF-16 into pv, which holds size bytes. */
int SystemParametersInfo(unsigned int action, unsigned int size, unsigned short *pv, unsigned int winIni)
{
	char text[256], line[256];
	unsigned int i;
	if (action == SPI_GETPLATFORMTYPE) {
		FILE *devices = fopen("/proc/bus/input/devices", "r");
		strcpy(text, "SmartPhone");
		while (devices != NULL && fgets(line, sizeof line, devices))
			if (strcasestr(line, "touchscreen"))
				strcpy(text, "PocketPC");
		if (devices != NULL)
			fclose(devices);
	} else if (action == SPI_GETOEMINFO) {
		struct utsname host;
		first_line("/sys/class/dmi/id/product_name", text, sizeof text);
		if (text[0] == 0 && uname(&host) == 0)
			snprintf(text, sizeof text, "%s", host.machine);
	} else
		return 0;
	for (i = 0; text[i] && (i + 2) * 2 <= size; i++)
		pv[i] = (unsigned char)text[i];
	pv[i] = 0;
	return 1;
}

/* MEMORYSTATUS: fills dwAvailPhys, the free physical memory (a DWORD, so at most 4 GB - 1). */
void GlobalMemoryStatus(unsigned int *status)
{
	unsigned long long avail = (unsigned long long)sysconf(_SC_PAGESIZE) * sysconf(_SC_AVPHYS_PAGES);
	status[3] = avail > 0xFFFFFFFFull ? 0xFFFFFFFFu : (unsigned int)avail;
}

/* SYSTEM_POWER_STATUS_EX (24 bytes): fills BatteryLifePercent, 255 when there is no battery. */
int GetSystemPowerStatusEx(unsigned char *status, int update)
{
	glob_t batteries;
	char line[16];
	memset(status, 0, 24);
	status[2] = 255;
	if (glob("/sys/class/power_supply/*/capacity", 0, NULL, &batteries) == 0) {
		first_line(batteries.gl_pathv[0], line, sizeof line);
		status[2] = atoi(line);
		globfree(&batteries);
	}
	return 1;
}
