/*
 * Stand-in for Windows' multiple provider router (mpr.dll), the network connections of the logon session:
 * WNetAddConnection2, WNetCancelConnection2 and the enumeration of the connections (WNetOpenEnum, WNetEnumResource,
 * WNetCloseEnum), as NetworkShareUtils (src/NetworkShareUtils.cs) calls them. It reaches no server: it
 * keeps the connections it is given (a UNC path \\server\share, with a drive letter or none) for the process, until
 * they are cancelled. As Windows answers: a malformed UNC path is ERROR_BAD_NET_NAME, a drive letter in use
 * ERROR_ALREADY_ASSIGNED, cancelling a drive (or a connection without one) that it does not have ERROR_NOT_CONNECTED.
 * Built as libmpr.so beside elnoTo.exe by src/elnoTo.csproj (target WindowsNetworking), where Mono finds it for the
 * DllImport name "mpr".
 */
#include <limits.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_CONNECTED 2250
#define RESOURCE_CONNECTED 1
#define RESOURCETYPE_DISK 1
#define RESOURCEDISPLAYTYPE_SHARE 3
#define RESOURCEUSAGE_CONNECTABLE 1

typedef struct
{
	int scope, type, display_type, usage;
	uint16_t *local_name, *remote_name, *comment, *provider;
} NETRESOURCE;

typedef struct Connection
{
	uint16_t *local_name, *remote_name;
	struct Connection *next;
} Connection;

static Connection *connections = NULL;

static size_t size_of(const uint16_t *s)
{
	size_t n = 0;

	while (s[n])
		n++;
	return (n + 1) * sizeof *s;
}

static uint16_t *copy(const uint16_t *s)
{
	return s == NULL ? NULL : memcpy(malloc(size_of(s)), s, size_of(s));
}

#define FOLD(c) ((c) >= 'a' && (c) <= 'z' ? (c) - 'a' + 'A' : (c))

/* Whether two names are the same, case aside. */
static int same(const uint16_t *a, const uint16_t *b)
{
	if (a == NULL || b == NULL)
		return 0;
	while (*a && FOLD(*a) == FOLD(*b))
		a++, b++;
	return FOLD(*a) == FOLD(*b);
}

/* Whether s is \\server\share[\...]. */
static int unc(const uint16_t *s)
{
	const uint16_t *share;

	if (s == NULL || s[0] != '\\' || s[1] != '\\')
		return 0;
	for (share = s + 2; *share && *share != '\\'; share++)
		;
	return share > s + 2 && *share == '\\' && share[1] && share[1] != '\\';
}

int WNetAddConnection2(const NETRESOURCE *resource, const uint16_t *password, const uint16_t *user, int flags)
{
	Connection *c, **last = &connections;

	if (!unc(resource->remote_name))
		return ERROR_BAD_NET_NAME;
	for (; *last != NULL; last = &(*last)->next)
		if (same((*last)->local_name, resource->local_name))
			return ERROR_ALREADY_ASSIGNED;
	c = malloc(sizeof *c);
	c->local_name = copy(resource->local_name);
	c->remote_name = copy(resource->remote_name);
	c->next = NULL;
	*last = c;
	return NO_ERROR;
}

int WNetCancelConnection2(const uint16_t *name, int flags, int force)
{
	Connection **c, *gone;

	for (c = &connections; *c != NULL; c = &(*c)->next)
		if (same((*c)->local_name != NULL ? (*c)->local_name : (*c)->remote_name, name))
		{
			gone = *c;
			*c = gone->next;
			free(gone->local_name);
			free(gone->remote_name);
			free(gone);
			return NO_ERROR;
		}
	return ERROR_NOT_CONNECTED;
}

int WNetOpenEnum(int scope, int type, int usage, const NETRESOURCE *resource, void **handle)
{
	Connection **next = malloc(sizeof *next);

	*next = connections;
	*handle = next;
	return NO_ERROR;
}

/* As many connections as *count asks (-1: all) and fit the buffer: the entries first, their names at its end. */
int WNetEnumResource(void *handle, int *count, void *buffer, int *buffer_size)
{
	Connection **next = handle, *c;
	NETRESOURCE *resource = buffer;
	char *end = (char *)buffer + *buffer_size;
	int n = 0, wanted = *count < 0 ? INT_MAX : *count;
	size_t local, remote;

	for (; (c = *next) != NULL && n < wanted; *next = c->next, n++)
	{
		local = c->local_name != NULL ? size_of(c->local_name) : 0;
		remote = size_of(c->remote_name);
		if ((char *)(resource + n + 1) + local + remote > end)
		{
			if (n > 0)
				break;
			*buffer_size = sizeof *resource + local + remote;
			return ERROR_MORE_DATA;
		}
		memset(&resource[n], 0, sizeof resource[n]);
		resource[n].scope = RESOURCE_CONNECTED;
		resource[n].type = RESOURCETYPE_DISK;
		resource[n].display_type = RESOURCEDISPLAYTYPE_SHARE;
		resource[n].usage = RESOURCEUSAGE_CONNECTABLE;
		end -= remote;
		resource[n].remote_name = memcpy(end, c->remote_name, remote);
		if (local > 0)
		{
			end -= local;
			resource[n].local_name = memcpy(end, c->local_name, local);
		}
	}
	*count = n;
	return n > 0 ? NO_ERROR : ERROR_NO_MORE_ITEMS;
}

int WNetCloseEnum(void *handle)
{
	free(handle);
	return NO_ERROR;
}
