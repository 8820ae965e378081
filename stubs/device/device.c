/*
 * Stand-in for the phone's native libraries (coredll, aygshell and the other DLLs the programs
 * import), built as libdevice.so and mapped with Mono's dllmap. Each call does the device's plain
 * part and writes one line to standard error naming the call and its arguments.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define WAIT_FAILED 0xFFFFFFFFu
#define MAX_QUEUES 64
#define QUEUE_BASE 0x1000

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static int queue_open[MAX_QUEUES];
static int queue_count;

static void say(const char *format, ...)
{
	va_list args;
	va_start(args, format);
	vfprintf(stderr, format, args);
	va_end(args);
	fputc('\n', stderr);
	fflush(stderr);
}

/* Writes a UTF-16 string of the caller as UTF-8 into out. */
static const char *narrow(const WCHAR *text, char *out, size_t size)
{
	size_t n = 0;
	if (text == NULL)
		return "(null)";
	for (; *text && n + 4 < size; text++) {
		WCHAR c = *text;
		if (c < 0x80) {
			out[n++] = (char)c;
		} else if (c < 0x800) {
			out[n++] = (char)(0xC0 | (c >> 6));
			out[n++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[n++] = (char)(0xE0 | (c >> 12));
			out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[n] = 0;
	return out;
}

static int queue_index(intptr_t h)
{
	intptr_t i = h - QUEUE_BASE;
	return (i >= 0 && i < queue_count) ? (int)i : -1;
}

/* Power notifications: a message queue that no power event ever reaches. */
typedef struct { int32_t dwSize, dwFlags, dwMaxMessages, cbMaxMessage, bReadAccess; } MSGQUEUEOPTIONS;

intptr_t CreateMsgQueue(const char *name, MSGQUEUEOPTIONS *options)
{
	intptr_t h = 0;
	int i;
	pthread_mutex_lock(&lock);
	for (i = 0; i < MAX_QUEUES && queue_open[i]; i++)
		;
	if (i < MAX_QUEUES) {
		queue_open[i] = 1;
		if (i >= queue_count)
			queue_count = i + 1;
		h = QUEUE_BASE + i;
	}
	pthread_mutex_unlock(&lock);
	say("CreateMsgQueue name=%s maxMessages=%d -> %ld", name ? name : "(null)", options ? options->dwMaxMessages : 0, (long)h);
	return h;
}

intptr_t RequestPowerNotifications(intptr_t queue, int32_t flags)
{
	say("RequestPowerNotifications queue=%ld flags=%d", (long)queue, flags);
	return queue + 0x100;
}

BOOL ReadMsgQueue(intptr_t queue, uint8_t *buffer, int32_t size, int32_t *read, int32_t timeout, int32_t *flags)
{
	say("ReadMsgQueue queue=%ld size=%d timeout=%d", (long)queue, size, timeout);
	*read = 0;
	*flags = 0;
	return 0;
}

/* A queue blocks its waiter until the queue is closed. */
uint32_t WaitForSingleObject(intptr_t h, uint32_t milliseconds)
{
	int i;
	say("WaitForSingleObject handle=%ld milliseconds=%u", (long)h, milliseconds);
	pthread_mutex_lock(&lock);
	i = queue_index(h);
	while (i >= 0 && queue_open[i])
		pthread_cond_wait(&changed, &lock);
	pthread_mutex_unlock(&lock);
	return WAIT_FAILED;
}

BOOL CloseHandle(intptr_t h)
{
	int i;
	say("CloseHandle handle=%ld", (long)h);
	pthread_mutex_lock(&lock);
	i = queue_index(h);
	if (i >= 0) {
		queue_open[i] = 0;
		pthread_cond_broadcast(&changed);
	}
	pthread_mutex_unlock(&lock);
	return 1;
}

/* Notification LEDs: the device reports none. */
BOOL NLedGetDeviceInfo(uint32_t id, int32_t *output)
{
	say("NLedGetDeviceInfo id=%u", id);
	if (id == 0) {
		output[0] = 0;
		return 1;
	}
	return 0;
}

typedef struct { int32_t LedNum, OnOffBlink, TotalCycleTime, OnTime, OffTime, MetaCycleOn, MetaCycleOff; } NLED_SETTINGS_INFO;

BOOL NLedSetDevice(uint32_t id, NLED_SETTINGS_INFO *info)
{
	say("NLedSetDevice id=%u led=%d state=%d", id, info->LedNum, info->OnOffBlink);
	return 1;
}

typedef struct {
	uint32_t cbSize, fMask;
	void *hwnd;
	WCHAR *lpVerb, *lpFile, *lpParameters, *lpDirectory;
	int32_t nShow;
	void *hInstApp, *lpIDList, *lpClass, *hkeyClass;
	uint32_t dwHotKey;
	void *hIcon, *hProcess;
} SHELLEXECUTEINFO;

BOOL ShellExecuteEx(SHELLEXECUTEINFO *info)
{
	char file[1024], parameters[1024];
	say("ShellExecuteEx file=%s parameters=%s", narrow(info->lpFile, file, sizeof file),
	    info->lpParameters ? narrow(info->lpParameters, parameters, sizeof parameters) : "");
	return 1;
}

BOOL SHFullScreen(intptr_t hwnd, int32_t state)
{
	say("SHFullScreen hwnd=%ld state=%d", (long)hwnd, state);
	return 1;
}

#define SPI_GETPLATFORMTYPE 257

BOOL SystemParametersInfo(uint32_t action, uint32_t param, char *buffer, uint32_t winIni)
{
	say("SystemParametersInfo action=%u param=%u", action, param);
	if (action != SPI_GETPLATFORMTYPE || buffer == NULL || param < sizeof "PocketPC")
		return 0;
	strcpy(buffer, "PocketPC");
	return 1;
}

/* Window metrics and window procedures: there is no native window here. */
#define SM_CYMENU 15
#define SOFT_KEY_BAR_HEIGHT 26

int32_t GetSystemMetrics(int32_t index)
{
	int32_t value = index == SM_CYMENU ? SOFT_KEY_BAR_HEIGHT : 0;
	say("GetSystemMetrics index=%d -> %d", index, value);
	return value;
}

intptr_t SetWindowLong(intptr_t hwnd, int32_t index, intptr_t value)
{
	say("SetWindowLong hwnd=%ld index=%d value=%p", (long)hwnd, index, (void *)value);
	return 0;
}

int32_t CallWindowProc(intptr_t proc, intptr_t hwnd, uint32_t msg, uint32_t wparam, uint32_t lparam)
{
	say("CallWindowProc proc=%p hwnd=%ld msg=0x%x wparam=%u lparam=%u", (void *)proc, (long)hwnd, msg, wparam, lparam);
	return 0;
}
