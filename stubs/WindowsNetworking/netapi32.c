/*
 * Stand-in for Windows' network management library (netapi32.dll): NetShareEnum (level 2) and NetApiBufferFree, as
 * ShareEnumerator (src/ShareEnumerator.cs) calls them for the shares of this machine. They are the shares of its
 * Samba configuration: the smb.conf that ELNOTO_SMB_CONF names, else /etc/samba/smb.conf. Every section but [global]
 * is a share, with its path and comment; a printable one is a print queue. The server name is not read: every call
 * answers this machine's shares. Without a Samba configuration the server is not started (NERR_ServerNotStarted).
 * Built as libnetapi32.so beside elnoTo.exe by src/elnoTo.csproj (target WindowsNetworking), where Mono finds it for
 * the DllImport name "netapi32".
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define NERR_Success 0
#define ERROR_INVALID_LEVEL 124
#define NERR_ServerNotStarted 2114
#define STYPE_DISKTREE 0
#define STYPE_PRINTQ 1
#define SHI_USES_UNLIMITED 0xFFFFFFFF

typedef struct
{
	uint16_t *netname;
	uint32_t type;
	uint16_t *remark;
	uint32_t permissions;
	uint32_t max_uses;
	uint32_t current_uses;
	uint16_t *path;
	uint16_t *passwd;
} SHARE_INFO_2;

typedef struct
{
	char name[256], comment[1024], path[1024];
	int printable;
} Share;

static char *trim(char *s)
{
	char *end;

	while (isspace((unsigned char)*s))
		s++;
	end = s + strlen(s);
	while (end > s && isspace((unsigned char)end[-1]))
		*--end = 0;
	return s;
}

/* Writes the UTF-8 text s as UTF-16 at out (at most one unit a byte); answers the end. */
static uint16_t *widen(const char *s, uint16_t *out)
{
	const unsigned char *p = (const unsigned char *)s;
	uint32_t c;
	int more;

	while (*p)
	{
		c = *p++;
		more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		while (more-- > 0 && (*p & 0xC0) == 0x80)
			c = (c << 6) | (*p++ & 0x3F);
		if (c >= 0x10000)
		{
			*out++ = 0xD800 | ((c - 0x10000) >> 10);
			c = 0xDC00 | (c & 0x3FF);
		}
		*out++ = c;
	}
	*out++ = 0;
	return out;
}

int NetShareEnum(const uint16_t *server, int level, void **buffer, int max_length, int *read, int *total, int *resume)
{
	const char *file = getenv("ELNOTO_SMB_CONF");
	char line[4096], *key, *value;
	Share *shares = NULL;
	int count = 0, current = -1, i;
	size_t size = 0;
	SHARE_INFO_2 *info;
	uint16_t *text;
	FILE *conf;

	*buffer = NULL;
	*read = *total = 0;
	if (level != 2)
		return ERROR_INVALID_LEVEL;
	conf = fopen(file != NULL ? file : "/etc/samba/smb.conf", "r");
	if (conf == NULL)
		return NERR_ServerNotStarted;
	while (fgets(line, sizeof line, conf) != NULL)
	{
		key = trim(line);
		if (*key == '[' && (value = strchr(key, ']')) != NULL)
		{
			*value = 0;
			current = -1;
			if (strcasecmp(key + 1, "global") == 0)
				continue;
			shares = realloc(shares, (count + 1) * sizeof *shares);
			memset(&shares[count], 0, sizeof *shares);
			snprintf(shares[count].name, sizeof shares[count].name, "%s", key + 1);
			current = count++;
		}
		else if (current >= 0 && *key != '#' && *key != ';' && (value = strchr(key, '=')) != NULL)
		{
			*value++ = 0;
			key = trim(key);
			value = trim(value);
			if (strcasecmp(key, "path") == 0)
				snprintf(shares[current].path, sizeof shares[current].path, "%s", value);
			else if (strcasecmp(key, "comment") == 0)
				snprintf(shares[current].comment, sizeof shares[current].comment, "%s", value);
			else if (strcasecmp(key, "printable") == 0)
				shares[current].printable = *value != 0 && strchr("yYtT1", *value) != NULL;
		}
	}
	fclose(conf);

	/* one block, as Windows allocates it: the entries, then their texts */
	for (i = 0; i < count; i++)
		size += sizeof *info + (strlen(shares[i].name) + strlen(shares[i].comment) + strlen(shares[i].path) + 3) * sizeof *text;
	info = malloc(size + 1);
	text = (uint16_t *)(info + count);
	for (i = 0; i < count; i++)
	{
		memset(&info[i], 0, sizeof info[i]);
		info[i].type = shares[i].printable ? STYPE_PRINTQ : STYPE_DISKTREE;
		info[i].max_uses = SHI_USES_UNLIMITED;
		info[i].netname = text;
		text = widen(shares[i].name, text);
		info[i].remark = text;
		text = widen(shares[i].comment, text);
		info[i].path = text;
		text = widen(shares[i].path, text);
	}
	free(shares);
	*buffer = info;
	*read = *total = count;
	return NERR_Success;
}

int NetApiBufferFree(void *buffer)
{
	free(buffer);
	return NERR_Success;
}
