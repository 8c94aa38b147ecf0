/* Stand-in for MBP_ComPort.dll, the balance board's driver, and for the board itself.
   The board is the text file named by the environment variable MBP_BOARD, one sample "X Y" a
   line; lines appended later are later samples. It posts no window messages: a program gives
   1125, 1126 and 1128 to DeviceManager.wndproc itself. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static FILE *board;

static const char *board_path(void)
{
    const char *path = getenv("MBP_BOARD");
    return path && *path ? path : NULL;
}

static int board_exists(void)
{
    const char *path = board_path();
    return path && access(path, R_OK) == 0;
}

/* Called with the lock held. */
static int open_board(void)
{
    if (!board && board_exists())
        board = fopen(board_path(), "r");
    return board != NULL;
}

static void close_board(void)
{
    if (board)
        fclose(board);
    board = NULL;
}

/* 0 once the board is open, 1 when none came within waitForConnectMs. */
int Initialize(void *window, int noThread, const char *logPath, int waitForConnectMs)
{
    (void)window;
    (void)noThread;
    (void)logPath;
    struct timespec step = {0, 10 * 1000 * 1000};
    for (int waited = 0;; waited += 10) {
        pthread_mutex_lock(&lock);
        close_board();
        int opened = open_board();
        pthread_mutex_unlock(&lock);
        if (opened)
            return 0;
        if (waited >= waitForConnectMs)
            return 1;
        nanosleep(&step, NULL);
    }
}

/* True while the board's file exists; a board plugged back in after Finalize is opened again. */
int IsConnected(void)
{
    pthread_mutex_lock(&lock);
    int connected = board_exists() && open_board();
    pthread_mutex_unlock(&lock);
    return connected;
}

void Finalize(void)
{
    pthread_mutex_lock(&lock);
    close_board();
    pthread_mutex_unlock(&lock);
}

/* The driver watches the window's device changes itself; the file needs no such notice. */
void MessageToDll(int msg, void *wParam, void *lParam)
{
    (void)msg;
    (void)wParam;
    (void)lParam;
}

/* The next whole line not yet read that holds a sample; a line still being written is left for a
   later call. */
int GetData(int *x, int *y)
{
    char line[64];
    int got = 0;
    pthread_mutex_lock(&lock);
    while (board && !got) {
        long start = ftell(board);
        clearerr(board);
        if (!fgets(line, sizeof line, board) || !strchr(line, '\n')) {
            fseek(board, start, SEEK_SET);
            break;
        }
        got = sscanf(line, "%d %d", x, y) == 2;
    }
    pthread_mutex_unlock(&lock);
    return got;
}
