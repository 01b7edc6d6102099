/*
 * Stand-in for Windows' advapi32.dll: the two security-descriptor calls the hardware monitor
 * makes before it creates its shared memory. They fill Windows' SECURITY_DESCRIPTOR, which the
 * kernel32 stand-in's CreateFileMapping reads: a present null DACL opens the mapping to every
 * user.
 */
#include <string.h>
#include "security_descriptor.h"

typedef int BOOL;

BOOL InitializeSecurityDescriptor(SECURITY_DESCRIPTOR *sd, uint32_t revision)
{
    memset(sd, 0, sizeof *sd);
    sd->revision = (uint8_t)revision;
    return 1;
}

BOOL SetSecurityDescriptorDacl(SECURITY_DESCRIPTOR *sd, BOOL present, void *dacl, BOOL defaulted)
{
    (void)defaulted;
    if (present)
        sd->control |= SE_DACL_PRESENT;
    else
        sd->control &= (uint16_t)~SE_DACL_PRESENT;
    sd->dacl = present ? dacl : NULL;
    return 1;
}
