/*
 * Stand-in for Windows' advapi32.dll: ConvertStringSecurityDescriptorToSecurityDescriptor, the
 * call the hardware monitor makes before it creates its shared memory. It turns a security
 * descriptor string with a DACL of access-allowed entries, "D:(A;;GA;;;SY)(A;;GR;;;WD)", into
 * Windows' self-relative SECURITY_DESCRIPTOR, which the kernel32 stand-in's CreateFileMapping
 * reads and its LocalFree frees. Rights are GA, GR, GW or GX; trustees SY, BA or WD.
 */
#include <stdlib.h>
#include <string.h>
#include "security_descriptor.h"

typedef int BOOL;
typedef uint16_t WCHAR;

static const struct {
    char alias[3];
    uint8_t authority;
    uint8_t count;
    uint32_t sub[2];
} trustees[] = {
    { "WD", 1, 1, { 0 } },         /* Everyone, S-1-1-0 */
    { "SY", 5, 1, { 18 } },        /* Local System, S-1-5-18 */
    { "BA", 5, 2, { 32, 544 } },   /* Administrators, S-1-5-32-544 */
};

static const struct {
    char code[3];
    uint32_t mask;
} rights[] = {
    { "GA", GENERIC_ALL }, { "GR", GENERIC_READ }, { "GW", GENERIC_WRITE }, { "GX", 0x20000000u },
};

/* The mask of "GAGR...", [s, s + n); 0 when a code is unknown. */
static uint32_t parse_rights(const char *s, size_t n)
{
    uint32_t mask = 0;
    size_t i, r;
    for (i = 0; i + 1 < n; i += 2) {
        for (r = 0; r < sizeof rights / sizeof rights[0] && strncmp(s + i, rights[r].code, 2) != 0; r++)
            ;
        if (r == sizeof rights / sizeof rights[0])
            return 0;
        mask |= rights[r].mask;
    }
    return i == n ? mask : 0;
}

BOOL ConvertStringSecurityDescriptorToSecurityDescriptor(const WCHAR *string, uint32_t revision,
                                                         void **descriptor, uint32_t *size)
{
    char text[1024], *p, *field[6];
    uint8_t *sd, *at;
    ACL *acl;
    size_t n, f, t;
    uint32_t mask;
    int bad = 0;

    for (n = 0; string && string[n] && n + 1 < sizeof text; n++)
        text[n] = (char)string[n];
    text[n] = 0;
    if (revision != 1 || strncmp(text, "D:", 2) != 0)
        return 0;
    sd = calloc(1, sizeof(SECURITY_DESCRIPTOR) + sizeof(ACL) + n * 8);
    acl = (ACL *)(sd + sizeof(SECURITY_DESCRIPTOR));
    at = (uint8_t *)(acl + 1);
    for (p = text + 2; *p == '('; p++) {
        /* (type;flags;rights;object guid;inherited object guid;trustee) */
        for (f = 0, field[0] = ++p; f < 5 && (p = strchr(p, ';')) != NULL; f++)
            *p++ = 0, field[f + 1] = p;
        if (f < 5 || (p = strchr(field[5], ')')) == NULL)
            break;
        *p = 0;
        bad = 1;
        for (t = 0; t < sizeof trustees / sizeof trustees[0] && strcmp(field[5], trustees[t].alias) != 0; t++)
            ;
        if (strcmp(field[0], "A") != 0 || *field[1] || t == sizeof trustees / sizeof trustees[0] ||
            (mask = parse_rights(field[2], strlen(field[2]))) == 0)
            break;
        ACE *ace = (ACE *)at;
        SID *sid = (SID *)(ace + 1);
        ace->type = ACCESS_ALLOWED_ACE_TYPE;
        ace->size = (uint16_t)(sizeof(ACE) + sizeof(SID) + 4 * trustees[t].count);
        ace->mask = mask;
        sid->revision = 1;
        sid->sub_authority_count = trustees[t].count;
        sid->authority[5] = trustees[t].authority;
        memcpy(sid + 1, trustees[t].sub, 4 * trustees[t].count);
        at += ace->size;
        acl->ace_count++;
        bad = 0;
    }
    /* Only a string read to its end, every entry whole, is taken. */
    if (p == NULL || bad || *p) {
        free(sd);
        return 0;
    }
    acl->revision = 2;
    acl->size = (uint16_t)(at - (uint8_t *)acl);
    ((SECURITY_DESCRIPTOR *)sd)->revision = 1;
    ((SECURITY_DESCRIPTOR *)sd)->control = SE_DACL_PRESENT | SE_SELF_RELATIVE;
    ((SECURITY_DESCRIPTOR *)sd)->dacl = sizeof(SECURITY_DESCRIPTOR);
    *descriptor = sd;
    if (size)
        *size = (uint32_t)(at - sd);
    return 1;
}
