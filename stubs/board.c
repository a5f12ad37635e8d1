/* Stand-in for SelsaTro's bid.dll, bfd.dll and cid.dll board functions: the two simulated boards,
 * their register files, CXP register space, NTG and frame size, and the SDK's error table.
 * Not the maker's code: written from the callers in CXPReg and ManagedBid. */
#include <stdio.h>
#include <string.h>
#include <uchar.h>
#include "selsatro.h"

Board g_boards[NUM_BOARDS] =
{
    { .is_cxp = 1, .has_ntg = 1, .width = 640, .height = 480, .bit_depth = 8 },
    { .width = 640, .height = 480, .bit_depth = 8 }
};
pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static ErrorList g_pending; /* errors of calls made with no open board */

static const struct { uint32_t number; const char *text; } g_errors[] =
{
    { BF_OK, "No error." },
    { BF_ERR_NO_BOARD, "The board was not found in the system." },
    { BF_ERR_BAD_HANDLE, "The board handle is not the handle of an open board." },
    { BI_SEQ_ENDED, "Sequence acquisition ended with no error." },
    { BI_ERR_TIMEOUT, "The wait timed out." },
    { BI_ERR_OVERWRITTEN, "A frame arrived in a buffer that was not yet read or was held." },
    { BI_CIR_ENDED, "Circular acquisition ended with no error." },
    { BI_ERR_ABORTED, "Acquisition was aborted." },
    { BI_ERR_BAD_BUFFERS, "The number of buffers, the alignment or the error mode is not valid." },
    { BI_ERR_NOT_SET_UP, "The buffers have not been set up." },
    { BI_ERR_SET_UP, "The buffers are already set up; clean them up first." },
    { BI_ERR_BAD_BUFFER_NUMBER, "The buffer number is past the last buffer." },
    { BI_ERR_BAD_SETTINGS, "The sequence does not fit in the buffers that are set up." },
    { BI_ERR_BAD_COMMAND, "Unknown acquisition command." },
    { BI_ERR_BAD_STATUS, "A buffer's status can only be set to held or available." },
    { BI_ERR_BAD_INQUIRY, "Unknown board inquiry number." },
    { BI_ERR_NO_MEMORY, "Not enough memory for the buffers." },
    { BI_ERR_BOARD_OPEN, "A board is already open for this buffer object." },
    { BF_ERR_BAD_REG, "The register ID is past the end of the board's register file." },
    { BF_ERR_NOT_CXP, "The board is not a CoaXPress board." },
    { BF_ERR_CXP_ALIGN, "The CXP register address is not aligned on 4 bytes." },
    { BF_ERR_CXP_FULL, "The CXP register space is full." },
    { CI_ERR_FRAME_SIZE, "The frame size is out of range." },
    { CI_ERR_NO_NTG, "This frame grabber does not have an NTG." },
    { CI_ERR_NTG_EXPOSURE, "The exposure period is out of the NTG's range." },
    { CI_ERR_NTG_EXCEEDS_PERIOD, "The exposure period exceeds the line/frame period." },
    { CI_ERR_NTG_TRIGGER, "Unknown NTG trigger mode." }
};

static const char *error_text(uint32_t number)
{
    for (size_t i = 0; i < sizeof g_errors / sizeof g_errors[0]; i++)
    {
        if (g_errors[i].number == number)
        {
            return g_errors[i].text;
        }
    }
    return NULL;
}

Board *board_of(void *handle)
{
    for (int i = 0; i < NUM_BOARDS; i++)
    {
        if (handle == &g_boards[i] && g_boards[i].opens > 0)
        {
            return &g_boards[i];
        }
    }
    return NULL;
}

static ErrorList *pending_of(void *handle)
{
    Board *board = board_of(handle);
    return board ? &board->pending : &g_pending;
}

uint32_t board_fail(void *handle, uint32_t error)
{
    ErrorList *list = pending_of(handle);
    if (list->count == 16)
    {
        memmove(list->error, list->error + 1, 15 * sizeof list->error[0]);
        list->count--;
    }
    list->error[list->count++] = error;
    return error;
}

void time_after(struct timespec *when, double ms)
{
    clock_gettime(CLOCK_REALTIME, when);
    long long ns = when->tv_nsec + (long long)(ms * 1e6);
    when->tv_sec += ns / 1000000000;
    when->tv_nsec = ns % 1000000000;
}

uint32_t BiBrdOpenEx(uint32_t type, uint32_t number, void **handle, uint32_t options)
{
    pthread_mutex_lock(&g_lock);
    uint32_t rc = BF_OK;
    *handle = NULL;
    if (number >= NUM_BOARDS)
    {
        rc = board_fail(NULL, BF_ERR_NO_BOARD);
    }
    else
    {
        g_boards[number].opens++;
        *handle = &g_boards[number];
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t BiBrdClose(void *handle)
{
    pthread_mutex_lock(&g_lock);
    Board *board = board_of(handle);
    uint32_t rc = board ? BF_OK : board_fail(NULL, BF_ERR_BAD_HANDLE);
    if (board)
    {
        board->opens--;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

/* BFErrorGetMes: the text of an error, as UTF-16; a pending entry of it counts as reported */
uint32_t BFErrorGetMes(void *handle, uint32_t error, char16_t *message, uint32_t size)
{
    pthread_mutex_lock(&g_lock);
    ErrorList *list = pending_of(handle);
    for (int i = list->count - 1; i >= 0; i--)
    {
        if (list->error[i] == error)
        {
            memmove(list->error + i, list->error + i + 1, (list->count - i - 1) * sizeof list->error[0]);
            list->count--;
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);
    const char *text = error_text(error);
    char unknown[64];
    if (!text)
    {
        snprintf(unknown, sizeof unknown, "Unknown error number %u.", error);
    }
    const char *from = text ? text : unknown;
    uint32_t i = 0;
    for (; size > 0 && i < size - 1 && from[i]; i++)
    {
        message[i] = (char16_t)from[i];
    }
    if (size > 0)
    {
        message[i] = 0;
    }
    return BF_OK;
}

uint32_t BFErrorCheck(void *handle)
{
    pthread_mutex_lock(&g_lock);
    ErrorList *list = pending_of(handle);
    uint32_t error = list->count ? list->error[list->count - 1] : BF_OK;
    pthread_mutex_unlock(&g_lock);
    return error;
}

uint32_t BFErrorClearLast(void *handle)
{
    pthread_mutex_lock(&g_lock);
    ErrorList *list = pending_of(handle);
    if (list->count)
    {
        list->count--;
    }
    pthread_mutex_unlock(&g_lock);
    return BF_OK;
}

uint32_t BiErrorShow(void *handle, uint32_t error)
{
    const char *text = error_text(error);
    fprintf(stderr, "SelsaTro SDK error %u: %s\n", error, text ? text : "unknown error number.");
    return BF_OK;
}

int BFIsCXP(void *handle)
{
    pthread_mutex_lock(&g_lock);
    Board *board = board_of(handle);
    int cxp = board && board->is_cxp;
    pthread_mutex_unlock(&g_lock);
    return cxp;
}

int BFIsKbnCXP(void *handle)
{
    return BFIsCXP(handle);
}

/* finds a CXP register's slot, adding one when add is set; checks board, CXP and alignment */
static uint32_t cxp_slot(void *handle, uint32_t address, int add, int *slot)
{
    Board *board = board_of(handle);
    *slot = -1;
    if (!board)
    {
        return board_fail(handle, BF_ERR_BAD_HANDLE);
    }
    if (!board->is_cxp)
    {
        return board_fail(handle, BF_ERR_NOT_CXP);
    }
    if (address % 4)
    {
        return board_fail(handle, BF_ERR_CXP_ALIGN);
    }
    for (int i = 0; i < board->cxp_count; i++)
    {
        if (board->cxp_address[i] == address)
        {
            *slot = i;
        }
    }
    if (*slot < 0 && add)
    {
        if (board->cxp_count == CXP_SPACE)
        {
            return board_fail(handle, BF_ERR_CXP_FULL);
        }
        *slot = board->cxp_count++;
        board->cxp_address[*slot] = address;
    }
    return BF_OK;
}

uint32_t BFCXPReadReg(void *handle, uint32_t link, uint32_t address, uint32_t *value)
{
    pthread_mutex_lock(&g_lock);
    int slot;
    uint32_t rc = cxp_slot(handle, address, 0, &slot);
    if (rc == BF_OK)
    {
        *value = slot < 0 ? 0 : ((Board *)handle)->cxp_value[slot];
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t BFCXPWriteReg(void *handle, uint32_t link, uint32_t address, uint32_t value)
{
    pthread_mutex_lock(&g_lock);
    int slot;
    uint32_t rc = cxp_slot(handle, address, 1, &slot);
    if (rc == BF_OK)
    {
        ((Board *)handle)->cxp_value[slot] = value;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

/* checks the handle and register id, and finds the register's place */
static uint32_t reg_of(void *handle, uint32_t id, uint32_t **reg)
{
    Board *board = board_of(handle);
    if (!board)
    {
        return board_fail(handle, BF_ERR_BAD_HANDLE);
    }
    if (id >= NUM_REGS)
    {
        return board_fail(handle, BF_ERR_BAD_REG);
    }
    *reg = &board->regs[id];
    return BF_OK;
}

uint32_t BFRegPeek(void *handle, uint32_t id)
{
    pthread_mutex_lock(&g_lock);
    uint32_t *reg = NULL;
    reg_of(handle, id, &reg);
    uint32_t value = reg ? *reg : 0;
    pthread_mutex_unlock(&g_lock);
    return value;
}

uint32_t BFRegPoke(void *handle, uint32_t id, uint32_t value)
{
    pthread_mutex_lock(&g_lock);
    uint32_t *reg = NULL;
    uint32_t rc = reg_of(handle, id, &reg);
    if (rc == BF_OK)
    {
        *reg = value;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t CiConExposureControlSet(void *handle, double exposure_ms, double line_frame_ms,
                                 uint32_t trigger_mode, int asserted_high, uint32_t output_signal)
{
    pthread_mutex_lock(&g_lock);
    Board *board = board_of(handle);
    uint32_t rc = BF_OK;
    if (!board)
    {
        rc = BF_ERR_BAD_HANDLE;
    }
    else if (!board->has_ntg)
    {
        rc = CI_ERR_NO_NTG;
    }
    else if (!(exposure_ms > 0 && exposure_ms <= NTG_MAX_MS))
    {
        rc = CI_ERR_NTG_EXPOSURE;
    }
    else if (exposure_ms > line_frame_ms)
    {
        rc = CI_ERR_NTG_EXCEEDS_PERIOD;
    }
    else if (trigger_mode >= NTG_TRIGGER_MODES)
    {
        rc = CI_ERR_NTG_TRIGGER;
    }
    else
    {
        board->exposure_ms = exposure_ms;
        board->frame_period_ms = line_frame_ms;
        board->trigger_mode = trigger_mode;
        board->asserted_high = asserted_high;
        board->output_signal = output_signal;
    }
    if (rc != BF_OK)
    {
        board_fail(handle, rc);
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t CiAqFrameSize(void *handle, uint32_t x_size, uint32_t y_size, int flags)
{
    pthread_mutex_lock(&g_lock);
    Board *board = board_of(handle);
    uint32_t rc = BF_OK;
    if (!board)
    {
        rc = board_fail(handle, BF_ERR_BAD_HANDLE);
    }
    else if (x_size == 0 || y_size == 0 || x_size > MAX_FRAME_SIDE || y_size > MAX_FRAME_SIDE)
    {
        rc = board_fail(handle, CI_ERR_FRAME_SIZE);
    }
    else
    {
        board->width = x_size;
        board->height = y_size;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}
