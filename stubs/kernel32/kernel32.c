/* Stand-in for kernel32's OutputDebugString, which Linux lacks: writes the message on stderr. */
#include <stdio.h>

void OutputDebugString(const char *message)
{
	fprintf(stderr, "%s\n", message);
}
