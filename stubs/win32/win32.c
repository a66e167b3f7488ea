/*
 * Stand-in for the Windows entries that Mono on Linux lacks and the GUI calls (003_daltavel):
 * user32's RegisterWindowMessage, wtsapi32's session functions and kernel32's
 * WTSGetActiveConsoleSessionId. veltanex-gui.exe.config maps them here with Mono's <dllmap>.
 *
 * RegisterWindowMessage: the same name gives the same message id, in the range Windows uses
 * for registered messages (0xC000-0xFFFF). The ids are kept per process.
 *
 * Sessions: the terminal-server sessions of Windows stand for the login sessions in utmp. A
 * session's id is its position in utmp, its workstation name the terminal line, its user the
 * login name, its domain the host name and its client address the remote host's IPv4 address.
 * The console session is the first one on a local terminal (tty or an X display).
 */
#include <arpa/inet.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <utmpx.h>

static char *names[0x4000];
static unsigned int count;

unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int i;
    if (name == NULL || *name == '\0')
        return 0;
    for (i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0)
            return 0xC000 + i;
    if (count == sizeof(names) / sizeof(names[0]))
        return 0;
    names[count] = strdup(name);
    return 0xC000 + count++;
}

/* WTS_SESSION_INFOA */
struct session_info {
    int id;
    char *workstation;
    int state; /* WTS_CONNECTSTATE_CLASS: 0 = WTSActive */
};

enum { WTSUserName = 5, WTSDomainName = 7, WTSClientAddress = 14 };

/* Calls f for each login session with its id; stops when f returns non-zero. */
static int each_session(int (*f)(int id, struct utmpx *u, void *arg), void *arg)
{
    struct utmpx *u;
    int id = 0, stop = 0;
    setutxent();
    while (!stop && (u = getutxent()) != NULL) {
        if (u->ut_type != USER_PROCESS)
            continue;
        stop = f(++id, u, arg);
    }
    endutxent();
    return stop;
}

static int count_session(int id, struct utmpx *u, void *arg)
{
    (*(int *)arg)++;
    return 0;
}

struct fill { struct session_info *infos; int n; };

static int fill_session(int id, struct utmpx *u, void *arg)
{
    struct fill *fill = arg;
    fill->infos[fill->n].id = id;
    fill->infos[fill->n].workstation = strndup(u->ut_line, sizeof(u->ut_line));
    fill->infos[fill->n].state = 0;
    fill->n++;
    return 0;
}

int WTSEnumerateSessions(void *server, int reserved, int version, struct session_info **infos, int *n)
{
    struct fill fill = { NULL, 0 };
    int total = 0;
    each_session(count_session, &total);
    fill.infos = calloc(total + 1, sizeof(struct session_info));
    if (fill.infos == NULL)
        return 0;
    each_session(fill_session, &fill);
    *infos = fill.infos;
    *n = fill.n;
    return 1;
}

struct query { int id; int info; void *buffer; unsigned int bytes; };

static int query_session(int id, struct utmpx *u, void *arg)
{
    struct query *q = arg;
    char host[256];
    if (id != q->id)
        return 0;
    if (q->info == WTSUserName) {
        q->buffer = strndup(u->ut_user, sizeof(u->ut_user));
    } else if (q->info == WTSDomainName) {
        if (gethostname(host, sizeof(host)) != 0)
            host[0] = '\0';
        host[sizeof(host) - 1] = '\0';
        q->buffer = strdup(host);
    } else if (q->info == WTSClientAddress) {
        /* WTS_CLIENT_ADDRESS: family, then 20 bytes; an IPv4 address sits at bytes 2 to 5 */
        unsigned char *address = calloc(1, 24);
        *(int *)address = AF_INET;
        memcpy(address + 4 + 2, &u->ut_addr_v6[0], 4);
        q->buffer = address;
        q->bytes = 24;
        return 1;
    } else {
        return 1;
    }
    if (q->buffer != NULL)
        q->bytes = strlen(q->buffer) + 1;
    return 1;
}

int WTSQuerySessionInformation(void *server, int id, int info, void **buffer, unsigned int *bytes)
{
    struct query q = { id, info, NULL, 0 };
    each_session(query_session, &q);
    *buffer = q.buffer;
    *bytes = q.bytes;
    return q.buffer != NULL;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

static int console_session(int id, struct utmpx *u, void *arg)
{
    if (strncmp(u->ut_line, "tty", 3) != 0 && u->ut_line[0] != ':')
        return 0;
    *(unsigned int *)arg = id;
    return 1;
}

unsigned int WTSGetActiveConsoleSessionId(void)
{
    unsigned int id = 0xFFFFFFFF;
    each_session(console_session, &id);
    return id;
}
