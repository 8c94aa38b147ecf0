/* Stand-in for ConnectionClient.dll and the acquisition server behind it. The server address
   given to cxcConnect is the path of a text file that holds the session, one item a line:
     client N | mode N | state N | action last min max span
     format maskValid maskChanged type scaleMin scaleMax threshold1 threshold2
   Formats and actions are numbered in file order. TTConnectionInterface.dll.config maps the
   decorated entry names (_cxcInitialize@4, ...) to these plain ones. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define CXC_S_PENDING 0
#define CXC_E_NOT_INITIALIZED (-2)
#define CXC_E_NOT_CONNECTED (-3)
#define CXC_GOT_NEW_STATE 1
#define CXC_VERSION_1 0x100
#define CXC_VERSION_2 0x200
#define MAX_ITEMS 1024

struct state { float last, min, max; int32_t span; };                         /* 16 bytes */
struct format { int32_t maskValid, maskChanged, type; float scaleMin, scaleMax, t1, t2; }; /* 28 */

static int initialized, connected;
static int client_id, session_mode, session_state;
static struct state states[MAX_ITEMS];
static struct format formats[MAX_ITEMS];
static int num_states, num_formats;

int cxcInitialize(int32_t version)
{
    initialized = version == CXC_VERSION_1 || version == CXC_VERSION_2;
    return initialized;
}

/* The port of a real server; the session file needs none. */
int cxcSetPort(int nPort)
{
    (void)nPort;
    return initialized;
}

/* address: a BSTR, 16-bit units ending in 0; the path is taken as ASCII. */
int cxcConnectW(const uint16_t *address)
{
    char path[4096], line[256];
    size_t n = 0;
    connected = 0;
    if (!initialized || !address)
        return 0;
    while (address[n] && n < sizeof path - 1) {
        path[n] = (char)address[n];
        n++;
    }
    path[n] = 0;
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    client_id = session_mode = session_state = num_states = num_formats = 0;
    while (fgets(line, sizeof line, f)) {
        struct state *s = &states[num_states];
        struct format *o = &formats[num_formats];
        if (sscanf(line, "client %d", &client_id) == 1 || sscanf(line, "mode %d", &session_mode) == 1
            || sscanf(line, "state %d", &session_state) == 1)
            continue;
        if (num_states < MAX_ITEMS
            && sscanf(line, "action %f %f %f %d", &s->last, &s->min, &s->max, &s->span) == 4)
            num_states++;
        else if (num_formats < MAX_ITEMS
                 && sscanf(line, "format %d %d %d %f %f %f %f", &o->maskValid, &o->maskChanged,
                           &o->type, &o->scaleMin, &o->scaleMax, &o->t1, &o->t2) == 7)
            num_formats++;
    }
    fclose(f);
    connected = 1;
    return 1;
}

void cxcDisconnect(void)
{
    connected = 0;
}

void cxcTerminate(void)
{
    connected = initialized = 0;
}

/* Copies up to *count records from index start and sets *count to the number copied. */
static int copy_items(void *to, const void *from, size_t size, int have, int *count, int start)
{
    int n = start < 0 || start >= have ? 0 : have - start;
    if (n > *count)
        n = *count;
    if (n > 0)
        memcpy(to, (const char *)from + (size_t)start * size, (size_t)n * size);
    *count = n;
    return n;
}

int cxcGetStates(void *buffer, int *count, int start)
{
    if (!initialized)
        return CXC_E_NOT_INITIALIZED;
    if (!connected)
        return CXC_E_NOT_CONNECTED;
    return copy_items(buffer, states, sizeof *states, num_states, count, start) ? CXC_GOT_NEW_STATE
                                                                              : CXC_S_PENDING;
}

int cxcGetFormats(void *buffer, int *count, int start)
{
    if (!initialized || !connected)
        return 0;
    copy_items(buffer, formats, sizeof *formats, num_formats, count, start);
    return 1;
}

static int get_value(int *to, int value)
{
    if (!initialized || !connected)
        return 0;
    *to = value;
    return 1;
}

int cxcGetClientId(int *id) { return get_value(id, client_id); }
int cxcGetSessionMode(int *mode) { return get_value(mode, session_mode); }
int cxcGetSessionState(int *state) { return get_value(state, session_state); }
