/*
 * Stand-in for the Windows system functions GarbeBex calls through P/Invoke (kernel32, msvcrt's
 * _controlfp, Shell32, hhctrl.ocx), for Mono on Linux. Built into libwinstubs.so and mapped with
 * <dllmap> entries in the assemblies' .config files.
 */
#define _GNU_SOURCE
#include <stddef.h>
#include <stdint.h>
#include <string.h>
#include <fenv.h>
#include <errno.h>
#include <sys/utsname.h>

/* kernel32 GetLongPathNameW: Linux paths have no 8.3 form, so the long path is the path itself.
 * Returns the length copied, or the size needed (with the terminator) when the buffer is short. */
uint32_t GetLongPathNameW(const uint16_t *lpszShortPath, uint16_t *lpszLongPath, uint32_t cchBuffer)
{
	uint32_t n = 0;

	if (lpszShortPath == NULL)
		return 0;
	while (lpszShortPath[n] != 0)
		n++;
	if (lpszLongPath == NULL || cchBuffer <= n)
		return n + 1;
	memmove(lpszLongPath, lpszShortPath, (n + 1) * sizeof(uint16_t));
	return n;
}

/* kernel32 GetShortPathName (CharSet.Auto: Mono passes UTF-8 on Linux); same rule as above. */
uint32_t GetShortPathName(const char *lpszLongPath, char *lpszShortPath, uint32_t cchBuffer)
{
	uint32_t n;

	if (lpszLongPath == NULL)
		return 0;
	n = (uint32_t)strlen(lpszLongPath);
	if (lpszShortPath == NULL || cchBuffer <= n)
		return n + 1;
	memmove(lpszShortPath, lpszLongPath, n + 1);
	return n;
}

/* kernel32 GetVersionEx with OSVERSIONINFOEX in its ANSI form (szCSDVersion is 128 chars). */
typedef struct {
	int32_t dwOSVersionInfoSize;
	int32_t dwMajorVersion;
	int32_t dwMinorVersion;
	int32_t dwBuildNumber;
	int32_t dwPlatformId;
	char szCSDVersion[128];
	uint16_t wServicePackMajor;
	uint16_t wServicePackMinor;
	uint16_t wSuiteMask;
	uint8_t wProductType;
	uint8_t wReserved;
} OSVERSIONINFOEXA;

#define VER_PLATFORM_WIN32_NT 2
#define VER_NT_WORKSTATION 1

int GetVersionEx(OSVERSIONINFOEXA *osvi)
{
	struct utsname u;
	int32_t size;

	if (osvi == NULL)
		return 0;
	size = osvi->dwOSVersionInfoSize;
	/* the plain OSVERSIONINFO ends after szCSDVersion */
	if (size != (int32_t)sizeof(OSVERSIONINFOEXA) && size != (int32_t)offsetof(OSVERSIONINFOEXA, wServicePackMajor))
		return 0;
	memset((char *)osvi + sizeof(int32_t), 0, size - sizeof(int32_t));
	/* the kernel's release stands in for the Windows version: "6.1.0-..." gives 6, 1, 0 */
	if (uname(&u) == 0) {
		const char *p = u.release;
		int32_t *part[3];
		int i;

		part[0] = &osvi->dwMajorVersion;
		part[1] = &osvi->dwMinorVersion;
		part[2] = &osvi->dwBuildNumber;
		for (i = 0; i < 3 && *p >= '0' && *p <= '9'; i++) {
			while (*p >= '0' && *p <= '9')
				*part[i] = *part[i] * 10 + (*p++ - '0');
			if (*p == '.')
				p++;
		}
		strncpy(osvi->szCSDVersion, u.version, sizeof(osvi->szCSDVersion) - 1);
	}
	osvi->dwPlatformId = VER_PLATFORM_WIN32_NT;
	if (size == (int32_t)sizeof(OSVERSIONINFOEXA))
		osvi->wProductType = VER_NT_WORKSTATION;
	return 1;
}

/* msvcrt _controlfp: the Windows control word bits, kept over the C99 floating point environment.
 * Exception mask bits set = exception masked (the Linux default). */
#define _EM_INEXACT    0x00000001
#define _EM_UNDERFLOW  0x00000002
#define _EM_OVERFLOW   0x00000004
#define _EM_ZERODIVIDE 0x00000008
#define _EM_INVALID    0x00000010
#define _RC_DOWN       0x00000100
#define _RC_UP         0x00000200
#define _RC_CHOP       0x00000300
#define _MCW_RC        0x00000300

static const struct { unsigned int em; int fe; } fp_excepts[] = {
#ifdef FE_INEXACT
	{ _EM_INEXACT, FE_INEXACT },
#endif
#ifdef FE_UNDERFLOW
	{ _EM_UNDERFLOW, FE_UNDERFLOW },
#endif
#ifdef FE_OVERFLOW
	{ _EM_OVERFLOW, FE_OVERFLOW },
#endif
#ifdef FE_DIVBYZERO
	{ _EM_ZERODIVIDE, FE_DIVBYZERO },
#endif
#ifdef FE_INVALID
	{ _EM_INVALID, FE_INVALID },
#endif
};
#define N_EXCEPTS (sizeof(fp_excepts) / sizeof(fp_excepts[0]))

/* bits with no counterpart here (precision, denormal, infinity control) are only remembered */
static unsigned int fp_other_bits = 0x00090000; /* _PC_53 | _EM_DENORMAL, the Windows x64 default */

static unsigned int read_control_word(void)
{
	unsigned int cw = fp_other_bits;
	int enabled = fegetexcept();
	size_t i;

	for (i = 0; i < N_EXCEPTS; i++)
		if (enabled < 0 || !(enabled & fp_excepts[i].fe))
			cw |= fp_excepts[i].em;
	switch (fegetround()) {
#ifdef FE_DOWNWARD
	case FE_DOWNWARD: cw |= _RC_DOWN; break;
#endif
#ifdef FE_UPWARD
	case FE_UPWARD: cw |= _RC_UP; break;
#endif
#ifdef FE_TOWARDZERO
	case FE_TOWARDZERO: cw |= _RC_CHOP; break;
#endif
	default: break;
	}
	return cw;
}

unsigned int _controlfp(unsigned int newControl, unsigned int mask)
{
	unsigned int cw = (read_control_word() & ~mask) | (newControl & mask);
	size_t i;

	for (i = 0; i < N_EXCEPTS; i++) {
		if (!(mask & fp_excepts[i].em))
			continue;
		if (cw & fp_excepts[i].em)
			fedisableexcept(fp_excepts[i].fe);
		else
			feenableexcept(fp_excepts[i].fe);
	}
	if (mask & _MCW_RC) {
		switch (cw & _MCW_RC) {
#ifdef FE_DOWNWARD
		case _RC_DOWN: fesetround(FE_DOWNWARD); break;
#endif
#ifdef FE_UPWARD
		case _RC_UP: fesetround(FE_UPWARD); break;
#endif
#ifdef FE_TOWARDZERO
		case _RC_CHOP: fesetround(FE_TOWARDZERO); break;
#endif
		default: fesetround(FE_TONEAREST); break;
		}
	}
	fp_other_bits = (fp_other_bits & ~mask) | (newControl & mask & ~0x0000031Fu);
	return read_control_word();
}

/* Shell32 Shell_NotifyIcon: there is no notification area; the icon's presence is tracked so
 * that a modify or delete of an icon never added fails as it does in Windows. */
#define NIM_ADD        0
#define NIM_MODIFY     1
#define NIM_DELETE     2
#define NIM_SETFOCUS   3
#define NIM_SETVERSION 4

typedef struct {
	int32_t cbSize;
	void *hwnd;
	int32_t uID;
} NOTIFYICONDATA_HEAD;

#define MAX_ICONS 16
static struct { void *hwnd; int32_t uID; } icons[MAX_ICONS];
static int icon_count = 0;

static int find_icon(const NOTIFYICONDATA_HEAD *d)
{
	int i;

	for (i = 0; i < icon_count; i++)
		if (icons[i].hwnd == d->hwnd && icons[i].uID == d->uID)
			return i;
	return -1;
}

int Shell_NotifyIcon(int32_t dwMessage, const NOTIFYICONDATA_HEAD *lpData)
{
	int i;

	if (lpData == NULL)
		return 0;
	i = find_icon(lpData);
	switch (dwMessage) {
	case NIM_ADD:
		if (i >= 0 || icon_count == MAX_ICONS)
			return 0;
		icons[icon_count].hwnd = lpData->hwnd;
		icons[icon_count].uID = lpData->uID;
		icon_count++;
		return 1;
	case NIM_MODIFY:
	case NIM_SETFOCUS:
	case NIM_SETVERSION:
		return i >= 0;
	case NIM_DELETE:
		if (i < 0)
			return 0;
		icons[i] = icons[--icon_count];
		return 1;
	default:
		return 0;
	}
}

/* hhctrl.ocx HtmlHelpA: there is no help viewer, so no window is created (returns no handle). */
int HtmlHelpA(int hwndCaller, const char *pszFile, int uCommand, void *dwData)
{
	return 0;
}
