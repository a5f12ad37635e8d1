/* Stand-in for SelsaTro's native SDK (bid.dll, bfd.dll, bfs.dll, clallserial.dll, cid.dll and the
 * buffer interface behind ManagedBid's NativeMethods) and for two of its frame grabbers, so that
 * the .NET libraries run without the maker's DLLs or boards. Not the maker's code: written from the
 * callers.
 * Board 0 is a CoaXPress board with an NTG; board 1 a Camera Link board, not CXP, no NTG. */
#ifndef SELSATRO_STANDIN_H
#define SELSATRO_STANDIN_H

#include <stdint.h>
#include <pthread.h>
#include <time.h>

#define NUM_BOARDS 2
#define NUM_REGS 2048          /* register ids BFRegPeek/BFRegPoke take: 0 .. NUM_REGS - 1 */
#define CXP_SPACE 256          /* CXP registers a board keeps written */
#define MAX_FRAME_SIDE 16384   /* CiAqFrameSize takes 1 .. MAX_FRAME_SIDE in each direction */
#define MAX_BUFFERS 4096
#define DEFAULT_FRAME_MS 10.0  /* frame period where no NTG line/frame period is set */
#define NTG_MAX_MS 10000.0     /* longest NTG exposure period, in milliseconds */
#define NTG_TRIGGER_MODES 4    /* NTG trigger modes 0 .. 3 */

/* SDK error numbers; their texts are in board.c */
enum
{
    BF_OK = 0,
    BF_ERR_NO_BOARD = 65537,
    BF_ERR_BAD_HANDLE = 65538,
    BI_SEQ_ENDED = 65539,      /* WaitForError: sequence acquisition ended with no error */
    BI_ERR_TIMEOUT = 65540,
    BI_ERR_OVERWRITTEN = 65541,
    BI_CIR_ENDED = 65542,      /* WaitForError: circular acquisition ended with no error */
    BI_ERR_ABORTED = 65543,
    BI_ERR_BAD_BUFFERS = 65544,
    BI_ERR_NOT_SET_UP = 65545,
    BI_ERR_SET_UP = 65546,
    BI_ERR_BAD_BUFFER_NUMBER = 65547,
    BI_ERR_BAD_SETTINGS = 65548,
    BI_ERR_BAD_COMMAND = 65549,
    BI_ERR_BAD_STATUS = 65550,
    BI_ERR_BAD_INQUIRY = 65551,
    BI_ERR_NO_MEMORY = 65552,
    BI_ERR_BOARD_OPEN = 65553,
    BF_ERR_BAD_REG = 65554,
    BF_ERR_NOT_CXP = 65555,
    BF_ERR_CXP_ALIGN = 65556,
    BF_ERR_CXP_FULL = 65557,
    CI_ERR_FRAME_SIZE = 65558,
    CI_ERR_NO_NTG = 65623,
    CI_ERR_NTG_EXPOSURE = 65624,
    CI_ERR_NTG_EXCEEDS_PERIOD = 65625,
    CI_ERR_NTG_TRIGGER = 65626
};

/* BufferGetBoardInfo inquiry numbers */
#define BI_INQ_X_SIZE 1
#define BI_INQ_Y_SIZE 2
#define BI_INQ_BIT_DEPTH 3

/* BufferAcqCommand commands */
#define BI_CMD_START 1
#define BI_CMD_STOP 2
#define BI_CMD_ABORT 3
#define BI_CMD_PAUSE 4

/* circular error modes, and buffer status bits (0: available) */
#define BI_CIR_ERROR_IGNORE 0
#define BI_CIR_ERROR_HALT 1
#define BI_BUF_QUEUED 1
#define BI_BUF_HELD 2

typedef struct ErrorList
{
    uint32_t error[16];
    int count;
} ErrorList;

typedef struct Board
{
    int opens, is_cxp, has_ntg;
    uint32_t regs[NUM_REGS];
    uint32_t cxp_address[CXP_SPACE], cxp_value[CXP_SPACE];
    int cxp_count;
    uint32_t width, height, bit_depth;
    double exposure_ms, frame_period_ms;
    uint32_t trigger_mode, asserted_high, output_signal;
    ErrorList pending;
} Board;

extern Board g_boards[NUM_BOARDS];
extern pthread_mutex_t g_lock;

Board *board_of(void *handle);                  /* the open board behind a handle, else NULL */
uint32_t board_fail(void *handle, uint32_t error); /* records error as pending and returns it */
void time_after(struct timespec *when, double ms); /* CLOCK_REALTIME ms from now */
uint32_t BiBrdOpenEx(uint32_t type, uint32_t number, void **handle, uint32_t options);
uint32_t BiBrdClose(void *handle);

#endif
