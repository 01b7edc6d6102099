/*
 * Windows' self-relative SECURITY_DESCRIPTOR with its DACL, as advapi32's
 * ConvertStringSecurityDescriptorToSecurityDescriptor returns it: written by the advapi32
 * stand-in, read by the kernel32 stand-in's CreateFileMapping (what the DACL lets Everyone do
 * becomes the permissions other users get on the mapping).
 */
#include <stdint.h>

#define SE_DACL_PRESENT 0x0004
#define SE_SELF_RELATIVE 0x8000
#define ACCESS_ALLOWED_ACE_TYPE 0

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define GENERIC_ALL 0x10000000u
#define FILE_MAP_WRITE 0x0002u

typedef struct {
    uint8_t revision;
    uint8_t sbz1;
    uint16_t control;
    uint32_t owner, group, sacl, dacl; /* offsets from the start, 0 for none */
} SECURITY_DESCRIPTOR;

typedef struct {
    uint8_t revision;
    uint8_t sbz1;
    uint16_t size;
    uint16_t ace_count;
    uint16_t sbz2;
} ACL;

/* An ACCESS_ALLOWED_ACE: the header, the mask, then the SID. */
typedef struct {
    uint8_t type;
    uint8_t flags;
    uint16_t size;
    uint32_t mask;
} ACE;

/* A SID's fixed part; sub_authority_count 32-bit sub-authorities follow. */
typedef struct {
    uint8_t revision;
    uint8_t sub_authority_count;
    uint8_t authority[6];
} SID;
