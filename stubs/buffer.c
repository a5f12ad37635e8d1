/* Stand-in for the native buffer interface behind ManagedBid's NativeMethods (bufferinterface.dll):
 * sequence and circular objects built in the 768 bytes that ManagedBid.cs allocates, with the board
 * handle first, and a thread per object that delivers frames at a steady period once started.
 * Not the maker's code: written from the callers in ManagedBid. */
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include "selsatro.h"

/* one buffer's record, as ManagedBid's BFBufferInfo reads it */
typedef struct BufInfo
{
    uint32_t buffer_number, frame_count, usec, sec, min, hour;
    uint64_t high_res_count;
    double total_sec;
} BufInfo;

typedef struct Buffers
{
    Board *board; /* first: ManagedBufferInterface.GetBoardHandleInternal reads it here */
    int circular, owns_buffers, running, paused, thread_live;
    uint32_t count, frame_bytes, error_mode, start_frame, number_of_frames;
    uint8_t **buffer;
    BufInfo *info;
    uint32_t *status, *queue;
    uint32_t queue_head, queue_size, acquired, overwritten, error;
    uint32_t flags[4]; /* start, stop, abort, pause issued since the last start */
    struct timespec started;
    pthread_t thread;
    pthread_cond_t changed;
} Buffers;

_Static_assert(sizeof(Buffers) <= 768, "ManagedBid.cs allocates 768 bytes for an object");

static double frame_period_ms(Buffers *o)
{
    return o->board->frame_period_ms > 0 ? o->board->frame_period_ms : DEFAULT_FRAME_MS;
}

static void stamp(Buffers *o, BufInfo *info)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    uint64_t ns = (uint64_t)(now.tv_sec - o->started.tv_sec) * 1000000000u + now.tv_nsec - o->started.tv_nsec;
    uint64_t seconds = ns / 1000000000u;
    info->high_res_count = ns;
    info->total_sec = ns / 1e9;
    info->usec = (uint32_t)(ns / 1000 % 1000000);
    info->sec = (uint32_t)(seconds % 60);
    info->min = (uint32_t)(seconds / 60 % 60);
    info->hour = (uint32_t)(seconds / 3600);
}

/* one frame arrives; called with g_lock held */
static void deliver(Buffers *o)
{
    uint32_t n = o->circular ? o->acquired % o->count : o->start_frame + o->acquired;
    uint32_t frame_count = ++o->acquired;
    if (o->circular && o->status[n] != 0)
    {
        o->overwritten++;
        if (o->error_mode == BI_CIR_ERROR_HALT)
        {
            o->error = BI_ERR_OVERWRITTEN;
            o->running = 0;
            pthread_cond_broadcast(&o->changed);
            return;
        }
        if (o->status[n] & BI_BUF_HELD)
        {
            return;
        }
        o->queue_head = (o->queue_head + 1) % o->count; /* the oldest queued frame is in buffer n */
        o->queue_size--;
    }
    for (uint32_t i = 0; i < o->frame_bytes; i++)
    {
        o->buffer[n][i] = (uint8_t)(frame_count + i);
    }
    o->info[n].frame_count = frame_count;
    stamp(o, &o->info[n]);
    o->queue[(o->queue_head + o->queue_size++) % o->count] = n;
    o->status[n] |= o->circular ? BI_BUF_QUEUED : 0;
    if (!o->circular && o->acquired == o->number_of_frames)
    {
        o->running = 0;
    }
    pthread_cond_broadcast(&o->changed);
}

static void *acquire(void *arg)
{
    Buffers *o = arg;
    struct timespec next;
    pthread_mutex_lock(&g_lock);
    while (o->running)
    {
        time_after(&next, frame_period_ms(o));
        while (o->running && pthread_cond_timedwait(&o->changed, &g_lock, &next) != ETIMEDOUT)
        {
        }
        if (o->running && !o->paused)
        {
            deliver(o);
        }
    }
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

/* ends acquisition and waits for the frame thread; called with g_lock held */
static void halt(Buffers *o)
{
    o->running = 0;
    pthread_cond_broadcast(&o->changed);
    if (o->thread_live)
    {
        o->thread_live = 0;
        pthread_mutex_unlock(&g_lock);
        pthread_join(o->thread, NULL);
        pthread_mutex_lock(&g_lock);
    }
}

static uint32_t cleanup(Buffers *o)
{
    if (!o->count)
    {
        return board_fail(o->board, BI_ERR_NOT_SET_UP);
    }
    halt(o);
    for (uint32_t i = 0; o->owns_buffers && o->buffer && i < o->count; i++)
    {
        free(o->buffer[i]);
    }
    free(o->buffer);
    free(o->info);
    free(o->status);
    free(o->queue);
    o->buffer = NULL;
    o->count = 0;
    return BF_OK;
}

static uint32_t setup(Buffers *o, uint8_t **buffers, uint32_t count, uint32_t alignment, uint32_t error_mode)
{
    if (!o->board)
    {
        return board_fail(NULL, BF_ERR_BAD_HANDLE);
    }
    if (o->count)
    {
        return board_fail(o->board, BI_ERR_SET_UP);
    }
    if (count == 0 || count > MAX_BUFFERS || (alignment & (alignment - 1)) || error_mode > BI_CIR_ERROR_HALT)
    {
        return board_fail(o->board, BI_ERR_BAD_BUFFERS);
    }
    o->frame_bytes = o->board->width * o->board->height * ((o->board->bit_depth + 7) / 8);
    o->buffer = calloc(count, sizeof *o->buffer);
    o->info = calloc(count, sizeof *o->info);
    o->status = calloc(count, sizeof *o->status);
    o->queue = calloc(count, sizeof *o->queue);
    o->count = count;
    o->owns_buffers = buffers == NULL;
    int allocated = o->buffer && o->info && o->status && o->queue;
    for (uint32_t i = 0; allocated && i < count; i++)
    {
        o->info[i].buffer_number = i;
        o->buffer[i] = buffers ? buffers[i] : NULL;
        allocated = buffers || posix_memalign((void **)&o->buffer[i], alignment > 16 ? alignment : 16, o->frame_bytes) == 0;
    }
    if (!allocated)
    {
        cleanup(o);
        return board_fail(o->board, BI_ERR_NO_MEMORY);
    }
    o->error_mode = error_mode;
    o->start_frame = 0;
    o->number_of_frames = count;
    o->acquired = o->overwritten = o->error = o->queue_size = 0;
    return BF_OK;
}

static uint32_t locked(uint32_t (*call)(Buffers *), Buffers *o)
{
    pthread_mutex_lock(&g_lock);
    uint32_t rc = call(o);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

static Buffers *construct(Buffers *o, int circular)
{
    memset(o, 0, sizeof *o);
    o->circular = circular;
    pthread_cond_init(&o->changed, NULL);
    return o;
}

Buffers *ConstructSequence(Buffers *o)
{
    return construct(o, 0);
}

Buffers *ConstructCircular(Buffers *o)
{
    return construct(o, 1);
}

uint32_t BufferOpen(Buffers *o, uint32_t board_number)
{
    pthread_mutex_lock(&g_lock);
    int open = o->board != NULL;
    uint32_t rc = open ? board_fail(o->board, BI_ERR_BOARD_OPEN) : BF_OK;
    pthread_mutex_unlock(&g_lock);
    if (open)
    {
        return rc;
    }
    void *handle;
    rc = BiBrdOpenEx(0xFFFFFFFF, board_number, &handle, 0);
    pthread_mutex_lock(&g_lock);
    o->board = handle;
    pthread_mutex_unlock(&g_lock);
    return rc;
}

/* cleans up the buffers and closes the board */
static uint32_t release(Buffers *o)
{
    if (o->count)
    {
        cleanup(o);
    }
    void *board = o->board;
    o->board = NULL;
    pthread_mutex_unlock(&g_lock);
    uint32_t rc = board ? BiBrdClose(board) : BF_OK;
    pthread_mutex_lock(&g_lock);
    return rc;
}

uint32_t ReleaseBuffer(Buffers *o)
{
    return locked(release, o);
}

static void reset_handle(Buffers *o)
{
    ReleaseBuffer(o);
    pthread_cond_destroy(&o->changed);
}

void ResetSequenceHandle(Buffers *o)
{
    reset_handle(o);
}

void ResetCircularHandle(Buffers *o)
{
    reset_handle(o);
}

uint32_t SequenceSetup(Buffers *o, uint8_t **buffers, uint32_t count, uint32_t options, uint32_t alignment)
{
    pthread_mutex_lock(&g_lock);
    uint32_t rc = setup(o, buffers, count, alignment, BI_CIR_ERROR_IGNORE);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t CircularSetup(Buffers *o, uint8_t **buffers, uint32_t count, uint32_t options, uint32_t alignment,
                       uint32_t error_mode)
{
    pthread_mutex_lock(&g_lock);
    uint32_t rc = setup(o, buffers, count, alignment, error_mode);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t BufferCleanup(Buffers *o)
{
    return locked(cleanup, o);
}

static uint32_t reset_buffers(Buffers *o)
{
    for (uint32_t i = 0; i < o->count; i++)
    {
        memset(o->buffer[i], 0, o->frame_bytes);
    }
    return o->count ? BF_OK : board_fail(o->board, BI_ERR_NOT_SET_UP);
}

uint32_t ResetBuffer(Buffers *o)
{
    return locked(reset_buffers, o);
}

uint32_t BufferAcqCommand(Buffers *o, uint32_t command)
{
    pthread_mutex_lock(&g_lock);
    uint32_t rc = BF_OK;
    if (command < BI_CMD_START || command > BI_CMD_PAUSE)
    {
        rc = board_fail(o->board, BI_ERR_BAD_COMMAND);
    }
    else if (!o->count)
    {
        rc = board_fail(o->board, BI_ERR_NOT_SET_UP);
    }
    else if (command == BI_CMD_START && o->running)
    {
        o->paused = 0;
    }
    else if (command == BI_CMD_START)
    {
        halt(o);
        o->acquired = o->overwritten = o->error = o->queue_size = o->queue_head = 0;
        for (uint32_t i = 0; i < o->count; i++)
        {
            o->status[i] &= BI_BUF_HELD; /* the queue starts empty; holds stay */
        }
        clock_gettime(CLOCK_MONOTONIC, &o->started);
        o->running = 1;
        o->paused = 0;
        o->thread_live = pthread_create(&o->thread, NULL, acquire, o) == 0;
        rc = o->thread_live ? BF_OK : board_fail(o->board, BI_ERR_NO_MEMORY);
    }
    else if (command == BI_CMD_PAUSE)
    {
        o->paused = 1;
    }
    else
    {
        o->error = command == BI_CMD_ABORT ? BI_ERR_ABORTED : o->error;
        halt(o);
    }
    if (rc == BF_OK)
    {
        if (command == BI_CMD_START)
        {
            memset(o->flags, 0, sizeof o->flags);
        }
        o->flags[command - 1] = 1;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

/* waits for the oldest frame done and not yet waited for */
uint32_t BufferWaitForFrameDone(Buffers *o, uint32_t timeout_ms, BufInfo *info)
{
    pthread_mutex_lock(&g_lock);
    struct timespec deadline;
    time_after(&deadline, timeout_ms);
    while (o->count && !o->queue_size && !o->error
           && pthread_cond_timedwait(&o->changed, &g_lock, &deadline) != ETIMEDOUT)
    {
    }
    uint32_t rc = !o->count ? BI_ERR_NOT_SET_UP : o->queue_size ? BF_OK : o->error ? o->error : BI_ERR_TIMEOUT;
    if (o->queue_size)
    {
        uint32_t n = o->queue[o->queue_head];
        o->queue_head = (o->queue_head + 1) % o->count;
        o->queue_size--;
        o->status[n] &= ~BI_BUF_QUEUED;
        *info = o->info[n];
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t SequenceWaitForSequenceDone(Buffers *o, uint32_t timeout_ms)
{
    pthread_mutex_lock(&g_lock);
    struct timespec deadline;
    time_after(&deadline, timeout_ms);
    while (o->running && pthread_cond_timedwait(&o->changed, &g_lock, &deadline) != ETIMEDOUT)
    {
    }
    uint32_t rc = !o->count ? BI_ERR_NOT_SET_UP : o->running ? BI_ERR_TIMEOUT : o->error;
    pthread_mutex_unlock(&g_lock);
    return rc;
}

static uint32_t wait_for_error(Buffers *o)
{
    pthread_mutex_lock(&g_lock);
    while (o->running && !o->error)
    {
        pthread_cond_wait(&o->changed, &g_lock);
    }
    uint32_t rc = o->error ? o->error : o->circular ? BI_CIR_ENDED : BI_SEQ_ENDED;
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t SequenceWaitForError(Buffers *o)
{
    return wait_for_error(o);
}

uint32_t CircularWaitForError(Buffers *o)
{
    return wait_for_error(o);
}

uint32_t SequenceGetError(Buffers *o)
{
    return o->error;
}

uint32_t CircularGetError(Buffers *o)
{
    return o->error;
}

uint32_t SequenceSettings(Buffers *o, uint32_t start_frame, uint32_t number_of_frames)
{
    pthread_mutex_lock(&g_lock);
    uint32_t rc = !o->count ? board_fail(o->board, BI_ERR_NOT_SET_UP)
        : number_of_frames == 0 || start_frame >= o->count || number_of_frames > o->count - start_frame
        ? board_fail(o->board, BI_ERR_BAD_SETTINGS) : BF_OK;
    if (rc == BF_OK)
    {
        o->start_frame = start_frame;
        o->number_of_frames = number_of_frames;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t SequenceGetBufferInfo(Buffers *o, uint32_t buffer_number, BufInfo *info)
{
    pthread_mutex_lock(&g_lock);
    uint32_t rc = buffer_number < o->count ? BF_OK : board_fail(o->board, BI_ERR_BAD_BUFFER_NUMBER);
    if (rc == BF_OK)
    {
        *info = o->info[buffer_number];
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

static uint32_t clear_info(Buffers *o)
{
    for (uint32_t i = 0; i < o->count; i++)
    {
        o->info[i] = (BufInfo){ .buffer_number = i };
    }
    return o->count ? BF_OK : board_fail(o->board, BI_ERR_NOT_SET_UP);
}

uint32_t SequenceClearBufferInfo(Buffers *o)
{
    return locked(clear_info, o);
}

uint32_t BufferGetNumberOfFramesAcquired(Buffers *o)
{
    return o->acquired;
}

uint32_t SequenceGetCurrentFrameAcquired(Buffers *o)
{
    return o->acquired;
}

uint32_t BufferGetNumberOfFramesOverwritten(Buffers *o)
{
    return o->overwritten;
}

uint32_t BufferGetQueueSize(Buffers *o)
{
    return o->queue_size;
}

uint32_t BufferGetAcqStartFlag(Buffers *o)
{
    return o->flags[BI_CMD_START - 1];
}

uint32_t BufferGetAcqStopFlag(Buffers *o)
{
    return o->flags[BI_CMD_STOP - 1];
}

uint32_t BufferGetAcqAbortFlag(Buffers *o)
{
    return o->flags[BI_CMD_ABORT - 1];
}

uint32_t BufferGetAcqPauseFlag(Buffers *o)
{
    return o->flags[BI_CMD_PAUSE - 1];
}

uint32_t BufferGetMajorVersion(Buffers *o)
{
    return 1;
}

uint32_t BufferGetMinorVersion(Buffers *o)
{
    return 0;
}

uint32_t BufferGetBoardInfo(Buffers *o, uint32_t inquiry)
{
    pthread_mutex_lock(&g_lock);
    uint32_t value = 0;
    if (!o->board)
    {
        board_fail(NULL, BF_ERR_BAD_HANDLE);
    }
    else if (inquiry == BI_INQ_X_SIZE || inquiry == BI_INQ_Y_SIZE || inquiry == BI_INQ_BIT_DEPTH)
    {
        value = inquiry == BI_INQ_X_SIZE ? o->board->width
            : inquiry == BI_INQ_Y_SIZE ? o->board->height : o->board->bit_depth;
    }
    else
    {
        board_fail(o->board, BI_ERR_BAD_INQUIRY);
    }
    pthread_mutex_unlock(&g_lock);
    return value;
}

uint32_t CircularSetBufferStatus(Buffers *o, uint32_t buffer_number, uint32_t status)
{
    pthread_mutex_lock(&g_lock);
    uint32_t rc = buffer_number >= o->count ? board_fail(o->board, BI_ERR_BAD_BUFFER_NUMBER)
        : status != 0 && status != BI_BUF_HELD ? board_fail(o->board, BI_ERR_BAD_STATUS) : BF_OK;
    if (rc == BF_OK)
    {
        o->status[buffer_number] = (o->status[buffer_number] & BI_BUF_QUEUED) | status;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

uint32_t CircularGetBufferStatus(Buffers *o, uint32_t buffer_number, uint32_t *status)
{
    pthread_mutex_lock(&g_lock);
    uint32_t rc = buffer_number < o->count ? BF_OK : board_fail(o->board, BI_ERR_BAD_BUFFER_NUMBER);
    if (rc == BF_OK)
    {
        *status = o->status[buffer_number];
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}
