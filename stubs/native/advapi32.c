/* Stand-in for the two SID conversions of Windows' advapi32.dll that LoopbackExemption calls,
 * ConvertStringSidToSid and ConvertSidToStringSid, for the library's net10.0 build off Windows.
 * A binary SID is laid out as in Windows: revision, sub-authority count, a 6-byte big-endian
 * identifier authority, then the 32-bit sub-authorities. Memory comes from malloc, since the .NET
 * marshaller frees the returned string with free(). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SID_MAX_SUB_AUTHORITIES 15

typedef struct
{
    uint8_t Revision;
    uint8_t SubAuthorityCount;
    uint8_t IdentifierAuthority[6];
    uint32_t SubAuthority[SID_MAX_SUB_AUTHORITIES];
} SID;

/* Reads a decimal number of at most max and moves past it; returns 0 when there is none. */
static int read_number(const char **text, uint64_t max, uint64_t *value)
{
    const char *p = *text;
    uint64_t number = 0;

    if (*p < '0' || *p > '9')
        return 0;
    for (; *p >= '0' && *p <= '9'; p++)
    {
        number = number * 10 + (uint64_t)(*p - '0');
        if (number > max)
            return 0;
    }
    *text = p;
    *value = number;
    return 1;
}

/* Parses "S-1-", the identifier authority and the sub-authorities, all in decimal. */
int ConvertStringSidToSid(const char *string_sid, void **sid)
{
    SID parsed = { 1, 0, { 0 }, { 0 } };
    const char *p = string_sid;
    uint64_t value;
    size_t length;
    int i;

    *sid = NULL;
    if (p == NULL || strncmp(p, "S-1-", 4) != 0)
        return 0;
    p += 4;
    if (!read_number(&p, 0xFFFFFFFFFFFFull, &value))
        return 0;
    for (i = 0; i < 6; i++)
        parsed.IdentifierAuthority[i] = (uint8_t)(value >> (8 * (5 - i)));
    while (*p == '-')
    {
        p++;
        if (parsed.SubAuthorityCount == SID_MAX_SUB_AUTHORITIES || !read_number(&p, 0xFFFFFFFFu, &value))
            return 0;
        parsed.SubAuthority[parsed.SubAuthorityCount++] = (uint32_t)value;
    }
    if (*p != '\0')
        return 0;

    length = 8 + 4 * (size_t)parsed.SubAuthorityCount;
    *sid = malloc(length);
    if (*sid == NULL)
        return 0;
    memcpy(*sid, &parsed, length);
    return 1;
}

/* Writes the standard text form of a binary SID. */
int ConvertSidToStringSid(const uint8_t *sid, char **string_sid)
{
    uint64_t authority = 0;
    uint32_t sub_authority;
    char *end;
    int i;

    *string_sid = NULL;
    if (sid == NULL)
        return 0;
    for (i = 0; i < 6; i++)
        authority = (authority << 8) | sid[2 + i];

    /* "S-", the revision, the authority and each sub-authority, with their dashes. */
    *string_sid = malloc(2 + 3 + 1 + 15 + (size_t)sid[1] * 11 + 1);
    if (*string_sid == NULL)
        return 0;
    end = *string_sid + sprintf(*string_sid, "S-%u-%llu", sid[0], (unsigned long long)authority);
    for (i = 0; i < sid[1]; i++)
    {
        memcpy(&sub_authority, sid + 8 + 4 * i, sizeof(sub_authority));
        end += sprintf(end, "-%u", sub_authority);
    }
    return 1;
}
