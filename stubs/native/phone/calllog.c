/* Stand-in for the call log part of the Windows Mobile phone API (phone.dll:
   PhoneOpenCallLog, PhoneGetCallLogEntry, PhoneCloseCallLog), built into libphone.so.
   The device's call log is the plain text file "calllog.txt" in the working directory,
   one call per line, newest first:
   start<TAB>end<TAB>missed|incoming|outgoing<TAB>number<TAB>name
   with start and end in seconds since 1970 (UTC). A missing file is an empty log. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define S_OK 0
#define S_FALSE 1
#define E_OUTOFMEMORY 0x8007000E

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
	uint32_t cbSize;
	FILETIME ftStartTime, ftEndTime;
	int32_t iom;                  /* 0 missed, 1 incoming, 2 outgoing */
	uint32_t flags;               /* bits: outgoing, connected, ended, roaming */
	int32_t cidt;
	uint16_t *pszNumber, *pszName, *pszNameType, *pszNote;
} CALLLOGENTRY;

typedef struct { FILE *file; uint16_t *number, *name; } CALLLOG;

static FILETIME filetime(long long seconds)
{
	uint64_t t = (uint64_t)(seconds + 11644473600LL) * 10000000ULL;
	FILETIME f = { (uint32_t)t, (uint32_t)(t >> 32) };
	return f;
}

/* UTF-8 text to a new UTF-16 string (characters of the basic plane, others as '?'). */
static uint16_t *wide(const char *s)
{
	const unsigned char *u = (const unsigned char *)s;
	uint16_t *w = calloc(strlen(s) + 1, sizeof(uint16_t)), *p = w;
	while (*u) {
		if (*u < 0x80) { *p++ = *u++; }
		else if ((*u & 0xE0) == 0xC0 && (u[1] & 0xC0) == 0x80) { *p++ = ((u[0] & 0x1F) << 6) | (u[1] & 0x3F); u += 2; }
		else if ((*u & 0xF0) == 0xE0 && (u[1] & 0xC0) == 0x80 && (u[2] & 0xC0) == 0x80) { *p++ = ((u[0] & 0x0F) << 12) | ((u[1] & 0x3F) << 6) | (u[2] & 0x3F); u += 3; }
		else { *p++ = '?'; u++; }
	}
	return w;
}

int PhoneOpenCallLog(CALLLOG **handle)
{
	CALLLOG *log = calloc(1, sizeof(CALLLOG));
	if (!log) return E_OUTOFMEMORY;
	log->file = fopen("calllog.txt", "r");
	*handle = log;
	return S_OK;
}

/* Fills the entry with the next call; its strings stay valid until the next call or close. */
int PhoneGetCallLogEntry(CALLLOG *log, CALLLOGENTRY *entry)
{
	char line[1024], *field[5], *p;
	int n;
	while (log->file && fgets(line, sizeof line, log->file)) {
		line[strcspn(line, "\r\n")] = 0;
		field[0] = p = line;
		for (n = 1; n < 5 && (p = strchr(p, '\t')); n++) { *p++ = 0; field[n] = p; }
		if (n < 4) continue;
		free(log->number);
		free(log->name);
		log->number = wide(field[3]);
		log->name = n > 4 && *field[4] ? wide(field[4]) : NULL;
		entry->ftStartTime = filetime(atoll(field[0]));
		entry->ftEndTime = filetime(atoll(field[1]));
		entry->iom = !strcmp(field[2], "outgoing") ? 2 : !strcmp(field[2], "incoming") ? 1 : 0;
		entry->flags = (entry->iom == 2) | (entry->iom != 0) << 1 | 1 << 2;
		entry->cidt = 0;
		entry->pszNumber = log->number;
		entry->pszName = log->name;
		entry->pszNameType = NULL;
		entry->pszNote = NULL;
		return S_OK;
	}
	return S_FALSE;
}

int PhoneCloseCallLog(CALLLOG *log)
{
	if (log->file) fclose(log->file);
	free(log->number);
	free(log->name);
	free(log);
	return S_OK;
}
