/*
 * Stand-in for the phone's native libraries (coredll, aygshell and the other DLLs the programs
 * import), built as libdevice.so and mapped with Mono's dllmap. Each call does the device's plain
 * part and writes one line to standard error naming the call and its arguments.
 */
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <pthread.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define WAIT_FAILED 0xFFFFFFFFu
#define MAX_QUEUES 64
#define QUEUE_BASE 0x1000
#define PROCESS_BASE 0x10000000
#define THREAD_BASE 0x20000000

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

BOOL StopPowerNotifications(intptr_t h)
{
	say("StopPowerNotifications handle=%ld", (long)h);
	return 1;
}

BOOL ReadMsgQueue(intptr_t queue, uint8_t *buffer, int32_t size, int32_t *read, int32_t timeout, int32_t *flags)
{
	say("ReadMsgQueue queue=%ld size=%d timeout=%d", (long)queue, size, timeout);
	*read = 0;
	*flags = 0;
	return 0;
}

/* A queue blocks its waiter until the queue is closed. */
static uint32_t wait_process(intptr_t h, uint32_t milliseconds);
static void close_process(intptr_t h);

uint32_t WaitForSingleObject(intptr_t h, uint32_t milliseconds)
{
	int i;
	say("WaitForSingleObject handle=%ld milliseconds=%u", (long)h, milliseconds);
	if (h >= PROCESS_BASE)
		return wait_process(h, milliseconds);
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
	if (h >= PROCESS_BASE) {
		close_process(h);
		return 1;
	}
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

/* Processes: a program the phone would start is started here, an .exe through Mono. */
#define STILL_ACTIVE 259
#define WAIT_TIMEOUT 0x102
#define MAX_PROCESSES 64

extern char **environ;
static struct { pid_t pid; int exited; int code; } processes[MAX_PROCESSES];

static void unix_path(char *path)
{
	for (; *path; path++)
		if (*path == '\\')
			*path = '/';
}

static int process_slot(intptr_t h)
{
	int i;
	for (i = 0; i < MAX_PROCESSES; i++)
		if (processes[i].pid != 0 && processes[i].pid == (pid_t)(h - PROCESS_BASE))
			return i;
	return -1;
}

/* Reaps the process once it has ended; returns whether it has. */
static int process_ended(int slot)
{
	int status;
	if (!processes[slot].exited && waitpid(processes[slot].pid, &status, WNOHANG) == processes[slot].pid) {
		processes[slot].exited = 1;
		processes[slot].code = WIFEXITED(status) ? WEXITSTATUS(status) : 1;
	}
	return processes[slot].exited;
}

typedef struct { intptr_t hProcess, hThread, ProcessID, ThreadID; } PROCESS_INFORMATION;

BOOL CreateProcess(const char *image, const char *cmdLine, void *processAttributes, void *threadAttributes,
		   int32_t inherit, int32_t flags, void *environment, void *directory, uint8_t *startup,
		   PROCESS_INFORMATION *info)
{
	char program[4096], line[4096], *argv[64], *token;
	int argc = 0, slot;
	size_t length;
	pid_t pid;
	snprintf(program, sizeof program, "%s", image ? image : "");
	snprintf(line, sizeof line, "%s", cmdLine ? cmdLine : "");
	unix_path(program);
	say("CreateProcess image=%s cmdLine=%s", program, line);
	length = strlen(program);
	if (length > 4 && strcasecmp(program + length - 4, ".exe") == 0)
		argv[argc++] = "mono";
	argv[argc++] = program;
	for (token = strtok(line, " "); token != NULL && argc < 63; token = strtok(NULL, " "))
		argv[argc++] = token;
	argv[argc] = NULL;
	if (posix_spawnp(&pid, argv[0], NULL, NULL, argv, environ) != 0)
		return 0;
	pthread_mutex_lock(&lock);
	for (slot = 0; slot < MAX_PROCESSES && processes[slot].pid != 0; slot++)
		;
	if (slot < MAX_PROCESSES) {
		processes[slot].pid = pid;
		processes[slot].exited = 0;
	}
	pthread_mutex_unlock(&lock);
	info->hProcess = PROCESS_BASE + pid;
	info->hThread = THREAD_BASE + pid;
	info->ProcessID = pid;
	info->ThreadID = pid;
	return 1;
}

static uint32_t wait_process(intptr_t h, uint32_t milliseconds)
{
	struct timespec tick = { 0, 10000000 };
	uint32_t waited = 0;
	int slot = process_slot(h);
	if (slot < 0)
		return WAIT_FAILED;
	while (!process_ended(slot)) {
		if (milliseconds != 0xFFFFFFFFu && waited >= milliseconds)
			return WAIT_TIMEOUT;
		nanosleep(&tick, NULL);
		waited += 10;
	}
	return 0;
}

static void close_process(intptr_t h)
{
	int slot = process_slot(h);
	if (slot >= 0) {
		process_ended(slot);
		processes[slot].pid = 0;
	}
}

BOOL GetExitCodeProcess(intptr_t h, int32_t *code)
{
	int slot = process_slot(h);
	if (slot < 0)
		return 0;
	*code = process_ended(slot) ? processes[slot].code : STILL_ACTIVE;
	say("GetExitCodeProcess handle=%ld -> %d", (long)h, *code);
	return 1;
}

intptr_t GetDesktopWindow(void)
{
	say("GetDesktopWindow -> 1");
	return 1;
}

/* The process walk: this machine's processes, a program that Mono runs named after its .exe. */
#define MAX_SNAPSHOTS 16
#define MAX_ENTRIES 4096

typedef struct {
	uint32_t dwSize, cntUsage, th32ProcessID;
	intptr_t th32DefaultHeapID;
	uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
	int32_t pcPriClassBase;
	uint32_t dwFlags;
	char szExeFile[260];
	uint32_t th32MemoryBase, th32AccessKey;
} PROCESSENTRY32;

typedef struct { int count, next; pid_t pids[MAX_ENTRIES]; char names[MAX_ENTRIES][64]; } snapshot;
static snapshot *snapshots[MAX_SNAPSHOTS];

static const char *base_name(char *path)
{
	char *slash;
	unix_path(path);
	slash = strrchr(path, '/');
	return slash ? slash + 1 : path;
}

static void process_name(pid_t pid, char *name, size_t size)
{
	char path[64], args[4096], *arg;
	size_t length = 0;
	FILE *file;
	snprintf(path, sizeof path, "/proc/%d/cmdline", (int)pid);
	name[0] = 0;
	if ((file = fopen(path, "rb")) == NULL)
		return;
	length = fread(args, 1, sizeof args - 1, file);
	fclose(file);
	args[length] = 0;
	if (length == 0)
		return;
	snprintf(name, size, "%s", base_name(args));
	if (strncmp(name, "mono", 4) != 0)
		return;
	for (arg = args + strlen(args) + 1; arg < args + length; arg += strlen(arg) + 1) {
		size_t n = strlen(arg);
		if (n > 4 && strcasecmp(arg + n - 4, ".exe") == 0) {
			snprintf(name, size, "%s", base_name(arg));
			return;
		}
	}
}

int32_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t processId)
{
	DIR *proc;
	struct dirent *entry;
	snapshot *shot;
	int h;
	for (h = 0; h < MAX_SNAPSHOTS && snapshots[h] != NULL; h++)
		;
	if (h == MAX_SNAPSHOTS || (proc = opendir("/proc")) == NULL || (shot = calloc(1, sizeof *shot)) == NULL)
		return -1;
	while ((entry = readdir(proc)) != NULL && shot->count < MAX_ENTRIES) {
		if (!isdigit((unsigned char)entry->d_name[0]))
			continue;
		shot->pids[shot->count] = atoi(entry->d_name);
		process_name(shot->pids[shot->count], shot->names[shot->count], sizeof shot->names[0]);
		shot->count++;
	}
	closedir(proc);
	snapshots[h] = shot;
	say("CreateToolhelp32Snapshot flags=0x%x processId=%u -> %d (%d processes)", flags, processId, h + 1, shot->count);
	return h + 1;
}

static BOOL next_process(int32_t h, PROCESSENTRY32 *entry, int first)
{
	snapshot *shot = (h >= 1 && h <= MAX_SNAPSHOTS) ? snapshots[h - 1] : NULL;
	if (shot == NULL)
		return 0;
	if (first)
		shot->next = 0;
	if (shot->next >= shot->count)
		return 0;
	entry->th32ProcessID = shot->pids[shot->next];
	entry->cntThreads = 1;
	snprintf(entry->szExeFile, sizeof entry->szExeFile, "%s", shot->names[shot->next]);
	shot->next++;
	return 1;
}

BOOL Process32First(int32_t h, PROCESSENTRY32 *entry)
{
	say("Process32First snapshot=%d", h);
	return next_process(h, entry, 1);
}

BOOL Process32Next(int32_t h, PROCESSENTRY32 *entry)
{
	BOOL found = next_process(h, entry, 0);
	say("Process32Next snapshot=%d -> %s", h, found ? entry->szExeFile : "(end)");
	return found;
}

BOOL CloseToolhelp32Snapshot(int32_t h)
{
	say("CloseToolhelp32Snapshot snapshot=%d", h);
	if (h < 1 || h > MAX_SNAPSHOTS || snapshots[h - 1] == NULL)
		return 0;
	free(snapshots[h - 1]);
	snapshots[h - 1] = NULL;
	return 1;
}

/* File versions: the version resource of a Windows executable file (a PE image). */
static uint32_t u16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* The first entry of a resource directory with the given id (any id when id is 0). */
static long resource_entry(const uint8_t *rsrc, long size, long dir, uint32_t id)
{
	long entries, i;
	if (dir < 0 || dir + 16 > size)
		return -1;
	entries = u16(rsrc + dir + 12) + u16(rsrc + dir + 14);
	for (i = 0; i < entries && dir + 16 + i * 8 + 8 <= size; i++) {
		const uint8_t *entry = rsrc + dir + 16 + i * 8;
		if (id == 0 || u32(entry) == id)
			return u32(entry + 4) & 0x7FFFFFFF;
	}
	return -1;
}

static uint8_t *read_version(const char *name, uint32_t *length)
{
	char path[4096];
	uint8_t *image = NULL, *version = NULL;
	long size, pe, optional, sections, i, rsrc_rva, rsrc_off = -1, rsrc_size = 0, rva_delta = 0, dir;
	FILE *file;
	snprintf(path, sizeof path, "%s", name ? name : "");
	unix_path(path);
	if ((file = fopen(path, "rb")) == NULL)
		return NULL;
	fseek(file, 0, SEEK_END);
	size = ftell(file);
	fseek(file, 0, SEEK_SET);
	if (size < 0x40 || (image = malloc(size)) == NULL || fread(image, 1, size, file) != (size_t)size)
		goto done;
	pe = u32(image + 0x3c);
	if (pe + 24 > size || memcmp(image + pe, "PE\0\0", 4) != 0)
		goto done;
	optional = pe + 24;
	sections = optional + u16(image + pe + 20);
	dir = optional + (u16(image + optional) == 0x20b ? 112 : 96) + 2 * 8;
	if (dir + 8 > size)
		goto done;
	rsrc_rva = u32(image + dir);
	for (i = 0; i < (long)u16(image + pe + 6) && sections + i * 40 + 40 <= size; i++) {
		const uint8_t *section = image + sections + i * 40;
		uint32_t va = u32(section + 12), raw_size = u32(section + 16);
		if (rsrc_rva >= va && rsrc_rva < va + raw_size) {
			rsrc_off = u32(section + 20) + (rsrc_rva - va);
			rsrc_size = raw_size - (rsrc_rva - va);
			rva_delta = (long)u32(section + 20) - (long)va;
		}
	}
	if (rsrc_rva == 0 || rsrc_off < 0 || rsrc_off + rsrc_size > size)
		goto done;
	dir = resource_entry(image + rsrc_off, rsrc_size, 0, 16);
	dir = resource_entry(image + rsrc_off, rsrc_size, dir, 0);
	dir = resource_entry(image + rsrc_off, rsrc_size, dir, 0);
	if (dir < 0 || dir + 8 > rsrc_size)
		goto done;
	{
		long data = u32(image + rsrc_off + dir) + rva_delta;
		*length = u32(image + rsrc_off + dir + 4);
		if (data < 0 || data + *length > size || (version = malloc(*length)) == NULL)
			goto done;
		memcpy(version, image + data, *length);
	}
done:
	free(image);
	fclose(file);
	return version;
}

int32_t GetFileVersionInfoSize(const char *name, int32_t *handle)
{
	uint32_t length = 0;
	uint8_t *version = read_version(name, &length);
	free(version);
	*handle = 0;
	say("GetFileVersionInfoSize file=%s -> %u", name ? name : "(null)", version ? length : 0);
	return version ? (int32_t)length : 0;
}

BOOL GetFileVersionInfo(const char *name, int32_t handle, int32_t size, uint8_t *buffer)
{
	uint32_t length = 0;
	uint8_t *version = read_version(name, &length);
	say("GetFileVersionInfo file=%s size=%d", name ? name : "(null)", size);
	if (version == NULL)
		return 0;
	memcpy(buffer, version, length < (uint32_t)size ? length : (uint32_t)size);
	free(version);
	return 1;
}

/* Only the root block, "\": the fixed file information that follows the block's key. */
BOOL VerQueryValue(uint8_t *buffer, const char *block, uint8_t **value, int32_t *length)
{
	uint32_t offset;
	say("VerQueryValue block=%s", block ? block : "(null)");
	if (block == NULL || strcmp(block, "\\") != 0)
		return 0;
	for (offset = 0; offset + 52 <= u16(buffer); offset += 4) {
		if (u32(buffer + offset) == 0xFEEF04BDu) {
			*value = buffer + offset;
			*length = 52;
			return 1;
		}
	}
	return 0;
}

/* Radios (ossvcs): a phone, a Bluetooth and a WiFi radio whose states are kept here. */
typedef struct RDD {
	WCHAR *pszDeviceName, *pszDisplayName;
	int32_t dwState, dwDesired, DeviceType;
	struct RDD *pNext;
} RDD;

static const char *radio_names[3] = { "RIL", "MSBT", "WLAN1" };
static const char *radio_display[3] = { "Phone", "Bluetooth", "Wi-Fi" };
static const int32_t radio_types[3] = { 2, 3, 1 };
static int32_t radio_states[3] = { 1, 0, 1 };

static WCHAR *wide(const char *text)
{
	size_t i, n = strlen(text);
	WCHAR *out = calloc(n + 1, sizeof(WCHAR));
	for (i = 0; i < n; i++)
		out[i] = (unsigned char)text[i];
	return out;
}

int32_t GetWirelessDevices(RDD **devices, int32_t flags)
{
	RDD *list = NULL;
	int i;
	pthread_mutex_lock(&lock);
	for (i = 2; i >= 0; i--) {
		RDD *device = calloc(1, sizeof(RDD));
		device->pszDeviceName = wide(radio_names[i]);
		device->pszDisplayName = wide(radio_display[i]);
		device->dwState = device->dwDesired = radio_states[i];
		device->DeviceType = radio_types[i];
		device->pNext = list;
		list = device;
	}
	pthread_mutex_unlock(&lock);
	*devices = list;
	say("GetWirelessDevices flags=%d -> phone=%d bluetooth=%d wifi=%d", flags, radio_states[0], radio_states[1], radio_states[2]);
	return 0;
}

int32_t FreeDevicesList(RDD *devices)
{
	say("FreeDevicesList");
	while (devices != NULL) {
		RDD *next = devices->pNext;
		free(devices->pszDeviceName);
		free(devices->pszDisplayName);
		free(devices);
		devices = next;
	}
	return 0;
}

int32_t ChangeRadioState(RDD *device, int32_t state, int32_t save)
{
	int i;
	say("ChangeRadioState type=%d state=%d save=%d", device->DeviceType, state, save);
	pthread_mutex_lock(&lock);
	for (i = 0; i < 3; i++)
		if (radio_types[i] == device->DeviceType)
			radio_states[i] = device->dwState = state != 0;
	pthread_mutex_unlock(&lock);
	return 0;
}

/* Device power: D0 powers the WiFi adapter up, D4 down. */
int32_t SetDevicePower(const char *device, int32_t flags, int32_t state)
{
	size_t n = strlen(device), m = strlen(radio_names[2]);
	say("SetDevicePower device=%s flags=%d state=D%d", device, flags, state);
	if (n >= m && strcmp(device + n - m, radio_names[2]) == 0 && (state == 0 || state == 4)) {
		pthread_mutex_lock(&lock);
		radio_states[2] = state == 0;
		pthread_mutex_unlock(&lock);
	}
	return 0;
}

/* Mono's embedding API, found in the running program: calls into the program's own managed code. */
static void *mono(const char *name)
{
	return dlsym(RTLD_DEFAULT, name);
}

/* Sounds (aygshell): setting every event's sound sets the shell's mode, as the phone's shell does,
 * in the program's own registry (Mono keeps it per process): On and File 0, Vibrate 1, None 2. */
typedef struct { WCHAR szPathName[260], szDisplayName[260]; int32_t sstType; } SNDFILEINFO;

uint32_t SndSetSound(int32_t event, SNDFILEINFO *info, int32_t suppressUI)
{
	void *(*domain_get)(void) = mono("mono_domain_get");
	void *(*get_corlib)(void) = mono("mono_get_corlib");
	void *(*class_from_name)(void *, const char *, const char *) = mono("mono_class_from_name");
	void *(*method_from_name)(void *, const char *, int) = mono("mono_class_get_method_from_name");
	void *(*string_new)(void *, const char *) = mono("mono_string_new");
	void *(*int32_class)(void) = mono("mono_get_int32_class");
	void *(*value_box)(void *, void *, void *) = mono("mono_value_box");
	void *(*runtime_invoke)(void *, void *, void **, void **) = mono("mono_runtime_invoke");
	int32_t mode = info->sstType <= 1 ? 0 : info->sstType - 1;
	void *domain, *args[3], *exception = NULL;
	say("SndSetSound event=%d type=%d suppressUI=%d", event, info->sstType, suppressUI);
	if (event != 0)
		return 0;
	domain = domain_get();
	args[0] = string_new(domain, "HKEY_CURRENT_USER\\ControlPanel\\Notifications\\ShellOverrides");
	args[1] = string_new(domain, "Mode");
	args[2] = value_box(domain, int32_class(), &mode);
	runtime_invoke(method_from_name(class_from_name(get_corlib(), "Microsoft.Win32", "Registry"), "SetValue", 3), NULL, args, &exception);
	return exception == NULL ? 0 : 1;
}

/* Registry notifications (aygshell): a thread watches the value in the file where Mono keeps its
 * key (a changed key is written there within a few seconds) and calls the callback, with the
 * value's text, each time it changes, until the notification is closed. */
#define MAX_WATCHES 64
#define HKEY_CURRENT_USER 0x80000001u
#define HKEY_LOCAL_MACHINE 0x80000002u

typedef void (*REGISTRYNOTIFYCALLBACK)(intptr_t notify, uint32_t data, const char *value, uint32_t size);
static struct watch {
	intptr_t handle;
	char file[1024], value[256], last[512];
	REGISTRYNOTIFYCALLBACK callback;
	uint32_t data;
	int open;
} watches[MAX_WATCHES];

/* The value's entry in the key's values.xml (its type and text), empty when there is none. */
static void read_value(const struct watch *w, char *out, size_t size)
{
	char text[16384], name[300];
	const char *start, *end;
	size_t n;
	FILE *f = fopen(w->file, "r");
	out[0] = 0;
	if (f == NULL)
		return;
	n = fread(text, 1, sizeof text - 1, f);
	fclose(f);
	text[n] = 0;
	snprintf(name, sizeof name, "name=\"%s\"", w->value);
	if ((start = strstr(text, name)) == NULL)
		return;
	end = strstr(start, "</value>");
	n = end == NULL ? strlen(start) : (size_t)(end - start);
	if (n >= size)
		n = size - 1;
	memcpy(out, start, n);
	out[n] = 0;
}

static void *watch_value(void *arg)
{
	struct watch *w = arg;
	char now[512];
	const char *text;
	for (;;) {
		usleep(200 * 1000);
		read_value(w, now, sizeof now);
		pthread_mutex_lock(&lock);
		if (!w->open) {
			w->handle = 0;
			pthread_mutex_unlock(&lock);
			return NULL;
		}
		pthread_mutex_unlock(&lock);
		if (strcmp(now, w->last) == 0)
			continue;
		strcpy(w->last, now);
		text = strrchr(now, '>') ? strrchr(now, '>') + 1 : "";
		say("RegistryNotifyCallback handle=%ld value=%s changed to %s", (long)w->handle, w->value, text);
		w->callback(w->handle, w->data, text, (uint32_t)strlen(text));
	}
}

int32_t RegistryNotifyCallback(intptr_t root, const char *key, const char *value, void *callback,
			       uint32_t data, void *condition, intptr_t *notify)
{
	const char *home = getenv("HOME"), *machine = getenv("MONO_REGISTRY_PATH");
	struct watch *w = NULL;
	pthread_t thread;
	const char *c;
	size_t n;
	int i;
	if ((uint32_t)root != HKEY_CURRENT_USER && (uint32_t)root != HKEY_LOCAL_MACHINE)
		return 1;
	pthread_mutex_lock(&lock);
	for (i = 0; i < MAX_WATCHES && w == NULL; i++)
		if (watches[i].handle == 0)
			w = &watches[i];
	if (w != NULL)
		w->handle = 0x3000 + i;
	pthread_mutex_unlock(&lock);
	if (w == NULL)
		return 1;
	/* Mono names a key's folder in lower case. */
	if ((uint32_t)root == HKEY_CURRENT_USER)
		n = snprintf(w->file, sizeof w->file, "%s/.mono/registry/CurrentUser/", home ? home : "");
	else
		n = snprintf(w->file, sizeof w->file, "%s/LocalMachine/", machine ? machine : "/etc/mono/registry");
	for (c = key; *c && n + 12 < sizeof w->file; c++)
		w->file[n++] = *c == '\\' ? '/' : (char)tolower((unsigned char)*c);
	strcpy(w->file + n, "/values.xml");
	snprintf(w->value, sizeof w->value, "%s", value);
	w->callback = (REGISTRYNOTIFYCALLBACK)callback;
	w->data = data;
	w->open = 1;
	read_value(w, w->last, sizeof w->last);
	*notify = w->handle;
	pthread_create(&thread, NULL, watch_value, w);
	pthread_detach(thread);
	say("RegistryNotifyCallback root=0x%lx key=%s value=%s -> %ld", (long)(uint32_t)root, key, value, (long)*notify);
	return 0;
}

int32_t RegistryCloseNotification(intptr_t notify)
{
	int i;
	say("RegistryCloseNotification handle=%ld", (long)notify);
	pthread_mutex_lock(&lock);
	for (i = 0; i < MAX_WATCHES; i++)
		if (watches[i].handle == notify)
			watches[i].open = 0;
	pthread_mutex_unlock(&lock);
	return 0;
}

/* The phone program and the shell. */
int32_t PhoneShowCallLog(int32_t filter)
{
	say("PhoneShowCallLog filter=%d", filter);
	return 0;
}

#define CSIDL_PROGRAM_FILES 0x26

BOOL SHGetSpecialFolderPath(intptr_t owner, char *path, int32_t folder, BOOL create)
{
	say("SHGetSpecialFolderPath folder=0x%x", folder);
	if (folder != CSIDL_PROGRAM_FILES)
		return 0;
	strcpy(path, "\\Program Files");
	return 1;
}

/* No native window has the title asked for. */
intptr_t FindWindow(const char *className, const char *windowName)
{
	say("FindWindow class=%s window=%s -> 0", className ? className : "(null)", windowName ? windowName : "(null)");
	return 0;
}
