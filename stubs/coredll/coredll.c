/*
 * Stand-in for the Windows CE device calls that the program makes (coredll.dll, Iphlpapi.dll).
 * It is not a device: it lets the program's own code run on this machine. The build compiles it
 * to libcoredll.so, and the dllmap entries of src/App.config send the DllImports here.
 *
 * CreateProcess       prints the image and command line it was given, appends them to the file
 *                     named by ALVALIN_PROCESS_LOG when that is set, and returns TRUE.
 * CloseHandle         returns TRUE: the stand-in hands out no handles to close.
 * SetSystemPowerState returns success.
 * GetAdaptersInfo     answers like the real call with one adapter record: an Ethernet adapter
 *                     (type 6), or a cellular one (name "Cellular Line", type 23) when
 *                     ALVALIN_ADAPTER is "cellular".
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ADAPTER_INFO_SIZE 640
#define ERROR_BUFFER_OVERFLOW 111

int CreateProcess(const char *image, const char *cmd_line, void *process_attributes,
	void *thread_attributes, int inherit_handles, int creation_flags, void *environment,
	void *current_dir, void *startup_info, void *process_info)
{
	const char *log = getenv("ALVALIN_PROCESS_LOG");
	printf("CreateProcess: %s %s\n", image ? image : "", cmd_line ? cmd_line : "");
	fflush(stdout);
	if (log != NULL && *log != 0) {
		FILE *f = fopen(log, "a");
		if (f != NULL) {
			fprintf(f, "%s %s\n", image ? image : "", cmd_line ? cmd_line : "");
			fclose(f);
		}
	}
	return 1;
}

int CloseHandle(void *handle)
{
	return 1;
}

int SetSystemPowerState(void *name, int state, int options)
{
	return 0;
}

/* IP_ADAPTER_INFO as the program reads it: AdapterName at 8, Description at 268, Type at 416,
 * and the first IP address string at 432. */
int GetAdaptersInfo(unsigned char *buffer, int *size)
{
	const char *kind = getenv("ALVALIN_ADAPTER");
	int cellular = kind != NULL && strcmp(kind, "cellular") == 0;
	int type = cellular ? 23 : 6;

	if (buffer == NULL || *size < ADAPTER_INFO_SIZE) {
		*size = ADAPTER_INFO_SIZE;
		return ERROR_BUFFER_OVERFLOW;
	}
	memset(buffer, 0, ADAPTER_INFO_SIZE);
	strcpy((char *)buffer + 8, cellular ? "Cellular Line" : "ETHER1");
	strcpy((char *)buffer + 268, cellular ? "Cellular modem" : "Ethernet adapter");
	memcpy(buffer + 416, &type, sizeof(type));
	strcpy((char *)buffer + 432, cellular ? "10.64.0.2" : "192.168.0.2");
	return 0;
}
