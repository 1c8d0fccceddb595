/* Stand-in for the loopback-exemption list of Windows' Firewallapi.dll, the part that
 * LoopbackExemption calls (NetworkIsolationGetAppContainerConfig,
 * NetworkIsolationSetAppContainerConfig and NetworkIsolationFreeAppContainers), for the library's
 * net10.0 build off Windows, where there is no firewall. The list lives as long as the process and
 * is empty at start. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_OUTOFMEMORY 14
#define ERROR_INVALID_PARAMETER 87

typedef struct
{
    void *Sid;
    uint32_t Attributes;
} SID_AND_ATTRIBUTES;

static SID_AND_ATTRIBUTES *exemptions;
static uint32_t exemption_count;

/* A binary SID is 8 bytes, then as many 32-bit sub-authorities as its second byte counts. */
static size_t sid_length(const void *sid)
{
    return 8 + 4 * (size_t)((const uint8_t *)sid)[1];
}

static void free_list(SID_AND_ATTRIBUTES *list, uint32_t count)
{
    uint32_t i;

    for (i = 0; i < count; i++)
        free(list[i].Sid);
    free(list);
}

/* Gives the caller an array of its own; the SIDs in it are the list's, valid until the next set. */
uint32_t NetworkIsolationGetAppContainerConfig(uint32_t *count, SID_AND_ATTRIBUTES **app_container_sids)
{
    SID_AND_ATTRIBUTES *copy = malloc(sizeof(SID_AND_ATTRIBUTES) * (exemption_count + 1));

    if (copy == NULL)
        return ERROR_OUTOFMEMORY;
    if (exemption_count > 0)
        memcpy(copy, exemptions, sizeof(SID_AND_ATTRIBUTES) * exemption_count);
    *count = exemption_count;
    *app_container_sids = copy;
    return ERROR_SUCCESS;
}

/* Replaces the list with copies of the given SIDs. The old SIDs are freed only after the copies
 * are made, since the caller may hand back the ones that Get gave it. */
uint32_t NetworkIsolationSetAppContainerConfig(uint32_t count, const SID_AND_ATTRIBUTES *app_container_sids)
{
    SID_AND_ATTRIBUTES *list;
    uint32_t i;

    for (i = 0; i < count; i++)
    {
        if (app_container_sids[i].Sid == NULL)
            return ERROR_INVALID_PARAMETER;
    }

    list = calloc(count + 1, sizeof(SID_AND_ATTRIBUTES));
    if (list == NULL)
        return ERROR_OUTOFMEMORY;
    for (i = 0; i < count; i++)
    {
        size_t length = sid_length(app_container_sids[i].Sid);

        list[i].Sid = malloc(length);
        if (list[i].Sid == NULL)
        {
            free_list(list, i);
            return ERROR_OUTOFMEMORY;
        }
        memcpy(list[i].Sid, app_container_sids[i].Sid, length);
        list[i].Attributes = app_container_sids[i].Attributes;
    }

    free_list(exemptions, exemption_count);
    exemptions = list;
    exemption_count = count;
    return ERROR_SUCCESS;
}

void NetworkIsolationFreeAppContainers(void *app_containers)
{
    free(app_containers);
}
