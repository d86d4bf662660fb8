/* Stand-in for KERNEL32.dll, ucrtbase.dll and vcruntime140.dll on Linux.
 * The build compiles this file with gcc under each of those names into the folder of every program
 * that runs NoahLinkLib. It defines only what libc lacks and the library calls; malloc, free and
 * memmove are found in libc through it. */
#include <string.h>

char *_strdup(const char *s) { return strdup(s); }

/* Pointers are not obfuscated here: both are the identity. */
void *EncodePointer(void *p) { return p; }
void *DecodePointer(void *p) { return p; }
