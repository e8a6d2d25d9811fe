/*
 * Stand-in for the rest of the Windows CE core library the program calls: FormatMessage (the
 * system's text for the error codes the device stand-in in ndisuio.c gives), PlaySound (there is
 * no sound device here: it writes "PlaySound <file>" to standard error) and GetWindow /
 * GetWindowText (there is no CE window manager here, so no other windows: 0 and empty).
 * Strings from Mono arrive as UTF-8 char*.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define ERROR_MR_MID_NOT_FOUND	317

static const struct {
	int code;
	const char *text;
} messages[] = {
	{ 0, "The operation completed successfully." },
	{ 1, "Incorrect function." },
	{ 2, "The system cannot find the file specified." },
	{ 6, "The handle is invalid." },
	{ 50, "The request is not supported." },
	{ 87, "The parameter is incorrect." },
	{ 122, "The data area passed to a system call is too small." },
	{ 259, "No more data is available." },
};

/* Only FORMAT_MESSAGE_FROM_SYSTEM into the caller's buffer of size chars. */
int FormatMessage(int flags, const char *source, int message_id, int language_id, char *buffer,
	int size, void *arguments)
{
	size_t i, len;

	for (i = 0; i < sizeof messages / sizeof messages[0]; i++)
		if (messages[i].code == message_id)
			break;
	if (i == sizeof messages / sizeof messages[0]) {
		errno = ERROR_MR_MID_NOT_FOUND;
		return 0;
	}
	len = strlen(messages[i].text);
	if (buffer == NULL || size <= (int)len) {
		errno = 122;	/* ERROR_INSUFFICIENT_BUFFER */
		return 0;
	}
	memcpy(buffer, messages[i].text, len + 1);
	errno = 0;
	return len;
}

int PlaySound(const char *sound, void *module, int flags)
{
	fprintf(stderr, "PlaySound %s\n", sound != NULL ? sound : "");
	return 1;
}

void *GetWindow(void *window, int relation)
{
	return NULL;
}

int GetWindowText(void *window, char *buffer, int max_count)
{
	if (buffer != NULL && max_count > 0)
		buffer[0] = '\0';
	return 0;
}
