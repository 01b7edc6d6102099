/*
 * Windows' absolute SECURITY_DESCRIPTOR, as the C# declarations marshal it: written by the
 * advapi32 stand-in, read by the kernel32 stand-in's CreateFileMapping (a present null DACL opens
 * a mapping to every user).
 */
#include <stdint.h>

#define SE_DACL_PRESENT 0x0004

typedef struct {
    uint8_t revision;
    uint8_t sbz1;
    uint16_t control;
    void *owner;
    void *group;
    void *sacl;
    void *dacl;
} SECURITY_DESCRIPTOR;
