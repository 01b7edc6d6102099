/*
 * Stand-in for Windows' advapi32.dll: the two security-descriptor calls the hardware monitor
 * makes before it creates its shared memory. They fill Windows' absolute SECURITY_DESCRIPTOR
 * layout (byte revision, byte, short control, then the owner, group, SACL and DACL pointers),
 * which the kernel32 stand-in's CreateFileMapping reads: a present null DACL opens the mapping
 * to every user.
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;

#define TRUE 1
#define FALSE 0
#define SECURITY_DESCRIPTOR_REVISION 1
#define SE_DACL_PRESENT 0x0004
#define SE_DACL_DEFAULTED 0x0008
#define SE_SELF_RELATIVE 0x8000
#define ERROR_INVALID_PARAMETER 87
#define ERROR_UNKNOWN_REVISION 1305
#define ERROR_INVALID_SECURITY_DESCR 1338

typedef struct {
    uint8_t revision;
    uint8_t sbz1;
    uint16_t control;
    void *owner;
    void *group;
    void *sacl;
    void *dacl;
} SECURITY_DESCRIPTOR;

#define EXPORT __attribute__((visibility("default")))

EXPORT BOOL InitializeSecurityDescriptor(void *sd, DWORD revision)
{
    SECURITY_DESCRIPTOR *d = sd;
    if (!d) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    if (revision != SECURITY_DESCRIPTOR_REVISION) {
        errno = ERROR_UNKNOWN_REVISION;
        return FALSE;
    }
    memset(d, 0, sizeof *d);
    d->revision = (uint8_t)revision;
    errno = 0;
    return TRUE;
}

EXPORT BOOL SetSecurityDescriptorDacl(void *sd, BOOL present, void *dacl, BOOL defaulted)
{
    SECURITY_DESCRIPTOR *d = sd;
    if (!d || d->revision != SECURITY_DESCRIPTOR_REVISION || (d->control & SE_SELF_RELATIVE)) {
        errno = d && d->revision != SECURITY_DESCRIPTOR_REVISION ? ERROR_UNKNOWN_REVISION
                                                                 : ERROR_INVALID_SECURITY_DESCR;
        return FALSE;
    }
    d->control &= (uint16_t)~(SE_DACL_PRESENT | SE_DACL_DEFAULTED);
    if (present) {
        d->control |= SE_DACL_PRESENT;
        d->dacl = dacl;
        if (defaulted)
            d->control |= SE_DACL_DEFAULTED;
    } else {
        d->dacl = NULL;
    }
    errno = 0;
    return TRUE;
}
