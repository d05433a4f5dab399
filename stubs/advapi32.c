/* Stand-in for the Windows advapi32 DLL on Linux: the security-descriptor calls that ApiHelper
   declares. Linux shared memory takes no descriptor, so they only keep what they are given.
   Built as libadvapi32.so by stubs.targets. */
#include <stdlib.h>
#include <string.h>

#define SE_DACL_PRESENT 0x0004
#define SE_SACL_PRESENT 0x0010

typedef struct
{
    unsigned char revision, sbz1;
    unsigned short control;
    void *owner, *group, *sacl, *dacl;
} SECURITY_DESCRIPTOR;

int InitializeSecurityDescriptor(SECURITY_DESCRIPTOR *sd, unsigned int revision)
{
    if (revision != 1)
        return 0;
    memset(sd, 0, sizeof *sd);
    sd->revision = 1;
    return 1;
}

int SetSecurityDescriptorDacl(SECURITY_DESCRIPTOR *sd, int present, void *dacl, int defaulted)
{
    sd->control = present ? sd->control | SE_DACL_PRESENT : sd->control & ~SE_DACL_PRESENT;
    sd->dacl = present ? dacl : NULL;
    return 1;
}

int SetSecurityDescriptorSacl(SECURITY_DESCRIPTOR *sd, int present, void *sacl, int defaulted)
{
    sd->control = present ? sd->control | SE_SACL_PRESENT : sd->control & ~SE_SACL_PRESENT;
    sd->sacl = present ? sacl : NULL;
    return 1;
}

/* The descriptor holds the text of the string's SACL part ("S:...") as its SACL. */
int ConvertStringSecurityDescriptorToSecurityDescriptorA(const char *text, unsigned int revision, void **result, unsigned int *size)
{
    const char *sacl = text == NULL ? NULL : strstr(text, "S:");
    size_t length = sacl == NULL ? 0 : strlen(sacl) + 1;
    SECURITY_DESCRIPTOR *sd;
    if (text == NULL || revision != 1 || (sd = calloc(1, sizeof *sd + length)) == NULL)
        return 0;
    InitializeSecurityDescriptor(sd, 1);
    if (sacl != NULL)
        SetSecurityDescriptorSacl(sd, 1, memcpy(sd + 1, sacl, length), 0);
    *result = sd;
    if (size != NULL)
        *size = sizeof *sd + length;
    return 1;
}

int GetSecurityDescriptorSacl(SECURITY_DESCRIPTOR *sd, int *present, void **sacl, int *defaulted)
{
    *present = (sd->control & SE_SACL_PRESENT) != 0;
    *sacl = sd->sacl;
    *defaulted = 0;
    return 1;
}
