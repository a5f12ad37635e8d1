/* Stand-in for SelsaTro's clallserial.dll (Camera Link serial API) and bfs.dll (its BF extensions):
 * one Camera Link serial port per simulated board, port index = board number, and one more port with no
 * board behind it (so without the BF extensions), all in loopback: what is written is what is read back.
 * Not the maker's code: written from the callers in CLCommNET. */
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include "selsatro.h"

enum
{
    CL_ERR_NO_ERR = 0,
    CL_ERR_BUFFER_TOO_SMALL = -10001,
    CL_ERR_MANU_DOES_NOT_EXIST = -10002,
    CL_ERR_PORT_IN_USE = -10003,
    CL_ERR_TIMEOUT = -10004,
    CL_ERR_INVALID_INDEX = -10005,
    CL_ERR_INVALID_REFERENCE = -10006,
    CL_ERR_ERROR_NOT_FOUND = -10007,
    CL_ERR_BAUD_RATE_NOT_SUPPORTED = -10008,
    CL_ERR_OUT_OF_MEMORY = -10009,
    BFCL_ERROR_SERNOTFOUND = -1000,
    BFCL_ERROR_BRDOPEN = -1002,
    BFCL_ERROR_BAUDRATE = -1008,
    BFCL_ERROR_DATABITS = -1009,
    BFCL_ERROR_PARITY = -1010,
    BFCL_ERROR_15STOP5DATA = -1011,
    BFCL_ERROR_2STOP5DATA = -1012,
    BFCL_ERROR_STOPBITS = -1013,
    BFCL_WARN_SIG_CANCEL = -1015
};

#define MANUFACTURER "SelsaTro, Inc."
#define SUPPORTED_BAUD_RATES 63u /* CL_BAUDRATE_9600 .. CL_BAUDRATE_230400 */
#define PORT_BUFFER 65536
#define BF_READ_WAIT_MS 1000.0   /* how long clBFSerialRead waits for data to arrive */
#define NUM_PORTS (NUM_BOARDS + 1) /* the last port belongs to no board */

static const struct { int code; const char *text; } g_cl_errors[] =
{
    { CL_ERR_NO_ERR, "Function returned successfully." },
    { CL_ERR_BUFFER_TOO_SMALL, "User buffer not large enough to hold data." },
    { CL_ERR_MANU_DOES_NOT_EXIST, "The requested manufacturer's DLL does not exist on your system." },
    { CL_ERR_PORT_IN_USE, "Port is valid but cannot be opened because it is in use." },
    { CL_ERR_TIMEOUT, "Operation not completed within specified timeout period." },
    { CL_ERR_INVALID_INDEX, "Not a valid index." },
    { CL_ERR_INVALID_REFERENCE, "The serial reference is not valid." },
    { CL_ERR_ERROR_NOT_FOUND, "Could not find the error description for this error code." },
    { CL_ERR_BAUD_RATE_NOT_SUPPORTED, "Requested baud rate not supported by this interface." },
    { CL_ERR_OUT_OF_MEMORY, "System is out of memory and could not perform required actions." }
};

typedef struct Port
{
    int in_use, cancel;
    uint32_t count, baud_rate, data_bits, parity, stop_bits;
    uint8_t data[PORT_BUFFER];
    pthread_cond_t arrived;
} Port;

static Port g_ports[NUM_PORTS] =
{
    { .baud_rate = 1, .data_bits = 3, .parity = 2, .arrived = PTHREAD_COND_INITIALIZER },
    { .baud_rate = 1, .data_bits = 3, .parity = 2, .arrived = PTHREAD_COND_INITIALIZER },
    { .baud_rate = 1, .data_bits = 3, .parity = 2, .arrived = PTHREAD_COND_INITIALIZER }
};

/* the open port behind a reference, else NULL; called with g_lock held */
static Port *port_of(void *ref)
{
    for (int i = 0; i < NUM_PORTS; i++)
    {
        if (ref == &g_ports[i] && g_ports[i].in_use)
        {
            return &g_ports[i];
        }
    }
    return NULL;
}

static int port_open(uint32_t index, void **ref)
{
    if (index >= NUM_PORTS)
    {
        return CL_ERR_INVALID_INDEX;
    }
    if (g_ports[index].in_use)
    {
        return CL_ERR_PORT_IN_USE;
    }
    g_ports[index].in_use = 1;
    g_ports[index].count = 0;
    g_ports[index].cancel = 0;
    *ref = &g_ports[index];
    return CL_ERR_NO_ERR;
}

static int one_supported_rate(uint32_t rate)
{
    return rate != 0 && (rate & (rate - 1)) == 0 && (rate & ~SUPPORTED_BAUD_RATES) == 0;
}

/* copies what fits into a size-counted string buffer; sizes count the terminating NUL */
static int copy_counted(const char *from, char *to, uint32_t *size)
{
    uint32_t needed = (uint32_t)strlen(from) + 1;
    int rc = *size < needed ? CL_ERR_BUFFER_TOO_SMALL : CL_ERR_NO_ERR;
    if (rc == CL_ERR_NO_ERR)
    {
        memcpy(to, from, needed);
    }
    *size = needed;
    return rc;
}

int clSerialInit(uint32_t index, void **ref)
{
    pthread_mutex_lock(&g_lock);
    int rc = port_open(index, ref);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

void clSerialClose(void *ref)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    if (port)
    {
        port->in_use = 0;
        pthread_cond_broadcast(&port->arrived);
    }
    pthread_mutex_unlock(&g_lock);
}

int clSerialWrite(void *ref, uint8_t *buffer, uint32_t *size, uint32_t timeout_ms)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    int rc = port ? CL_ERR_NO_ERR : CL_ERR_INVALID_REFERENCE;
    if (port)
    {
        uint32_t room = PORT_BUFFER - port->count;
        if (*size > room)
        {
            *size = room;
            rc = CL_ERR_TIMEOUT;
        }
        memcpy(port->data + port->count, buffer, *size);
        port->count += *size;
        pthread_cond_broadcast(&port->arrived);
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

/* takes n bytes from the front of the port's buffer; called with g_lock held */
static void take(Port *port, uint8_t *buffer, uint32_t n)
{
    memcpy(buffer, port->data, n);
    memmove(port->data, port->data + n, port->count - n);
    port->count -= n;
}

int clSerialRead(void *ref, uint8_t *buffer, uint32_t *size, uint32_t timeout_ms)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    int rc = port ? CL_ERR_NO_ERR : CL_ERR_INVALID_REFERENCE;
    struct timespec deadline;
    time_after(&deadline, timeout_ms);
    while (port && port->in_use && port->count < *size
           && pthread_cond_timedwait(&port->arrived, &g_lock, &deadline) != ETIMEDOUT)
    {
    }
    if (port && port->count < *size)
    {
        rc = port->in_use ? CL_ERR_TIMEOUT : CL_ERR_INVALID_REFERENCE;
    }
    else if (port)
    {
        take(port, buffer, *size);
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

int clFlushPort(void *ref)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    if (port)
    {
        port->count = 0;
    }
    pthread_mutex_unlock(&g_lock);
    return port ? CL_ERR_NO_ERR : CL_ERR_INVALID_REFERENCE;
}

int clGetNumBytesAvail(void *ref, uint32_t *count)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    if (port)
    {
        *count = port->count;
    }
    pthread_mutex_unlock(&g_lock);
    return port ? CL_ERR_NO_ERR : CL_ERR_INVALID_REFERENCE;
}

int clGetErrorText(const char *manufacturer, int code, char *text, uint32_t *size)
{
    if (strcmp(manufacturer, MANUFACTURER) != 0)
    {
        return CL_ERR_MANU_DOES_NOT_EXIST;
    }
    for (size_t i = 0; i < sizeof g_cl_errors / sizeof g_cl_errors[0]; i++)
    {
        if (g_cl_errors[i].code == code)
        {
            return copy_counted(g_cl_errors[i].text, text, size);
        }
    }
    return CL_ERR_ERROR_NOT_FOUND;
}

int clGetNumPorts(uint32_t *ports)
{
    *ports = NUM_PORTS;
    return CL_ERR_NO_ERR;
}

int clGetPortInfo(uint32_t index, char *manufacturer, uint32_t *name_bytes, char *port_id,
                  uint32_t *id_bytes, uint32_t *version)
{
    if (index >= NUM_PORTS)
    {
        return CL_ERR_INVALID_INDEX;
    }
    char id[32];
    snprintf(id, sizeof id, "Port #%u", index);
    int name_rc = copy_counted(MANUFACTURER, manufacturer, name_bytes);
    int id_rc = copy_counted(id, port_id, id_bytes);
    *version = 3; /* CL_DLL_VERSION_1_1 */
    return name_rc != CL_ERR_NO_ERR ? name_rc : id_rc;
}

int clGetSupportedBaudRates(void *ref, uint32_t *rates)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    pthread_mutex_unlock(&g_lock);
    if (port)
    {
        *rates = SUPPORTED_BAUD_RATES;
    }
    return port ? CL_ERR_NO_ERR : CL_ERR_INVALID_REFERENCE;
}

int clSetBaudRate(void *ref, uint32_t rate)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    int rc = !port ? CL_ERR_INVALID_REFERENCE
        : one_supported_rate(rate) ? CL_ERR_NO_ERR : CL_ERR_BAUD_RATE_NOT_SUPPORTED;
    if (rc == CL_ERR_NO_ERR)
    {
        port->baud_rate = rate;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

int clBFGetSerialRef(uint32_t index, void **ref)
{
    if (index >= NUM_BOARDS)
    {
        return BFCL_ERROR_SERNOTFOUND;
    }
    *ref = &g_ports[index];
    return CL_ERR_NO_ERR;
}

int clBFSerialInitFromBoardHandle(void *board_handle, void **ref)
{
    pthread_mutex_lock(&g_lock);
    Board *board = board_of(board_handle);
    int rc = board ? port_open((uint32_t)(board - g_boards), ref) : BFCL_ERROR_BRDOPEN;
    pthread_mutex_unlock(&g_lock);
    return rc;
}

int clBFGetSerialRefFromBoardHandle(void *board_handle, void **ref)
{
    pthread_mutex_lock(&g_lock);
    Board *board = board_of(board_handle);
    pthread_mutex_unlock(&g_lock);
    return board ? clBFGetSerialRef((uint32_t)(board - g_boards), ref) : BFCL_ERROR_BRDOPEN;
}

/* data bits 0..3 (5..8), parity 0..2 (even, odd, none), stop bits 0..2 (1, 1.5, 2) */
int clBFSerialSettings(void *ref, uint32_t baud_rate, uint32_t data_bits, uint32_t parity,
                       uint32_t stop_bits)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    int rc = !port ? BFCL_ERROR_SERNOTFOUND
        : !one_supported_rate(baud_rate) ? BFCL_ERROR_BAUDRATE
        : data_bits > 3 ? BFCL_ERROR_DATABITS
        : parity > 2 ? BFCL_ERROR_PARITY
        : stop_bits > 2 ? BFCL_ERROR_STOPBITS
        : stop_bits == 1 && data_bits != 0 ? BFCL_ERROR_15STOP5DATA
        : stop_bits == 2 && data_bits == 0 ? BFCL_ERROR_2STOP5DATA
        : CL_ERR_NO_ERR;
    if (rc == CL_ERR_NO_ERR)
    {
        port->baud_rate = baud_rate;
        port->data_bits = data_bits;
        port->parity = parity;
        port->stop_bits = stop_bits;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

/* reads what is waiting, up to *size; waits a while for data unless a cancel is pending, which ends
 * the read with BFCL_WARN_SIG_CANCEL and what had arrived */
int clBFSerialRead(void *ref, uint8_t *buffer, uint32_t *size)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    int rc = port ? CL_ERR_NO_ERR : BFCL_ERROR_SERNOTFOUND;
    struct timespec deadline;
    time_after(&deadline, BF_READ_WAIT_MS);
    while (port && port->in_use && port->count == 0 && !port->cancel
           && pthread_cond_timedwait(&port->arrived, &g_lock, &deadline) != ETIMEDOUT)
    {
    }
    if (port && port->cancel)
    {
        port->cancel = 0;
        rc = BFCL_WARN_SIG_CANCEL;
    }
    if (port)
    {
        *size = *size < port->count ? *size : port->count;
        take(port, buffer, *size);
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

int clBFSerialCancelRead(void *ref)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    if (port)
    {
        port->cancel = 1;
        pthread_cond_broadcast(&port->arrived);
    }
    pthread_mutex_unlock(&g_lock);
    return port ? CL_ERR_NO_ERR : BFCL_ERROR_SERNOTFOUND;
}

int clBFGetBaudRate(void *ref, uint32_t *baud_rate)
{
    pthread_mutex_lock(&g_lock);
    Port *port = port_of(ref);
    if (port)
    {
        *baud_rate = port->baud_rate;
    }
    pthread_mutex_unlock(&g_lock);
    return port ? CL_ERR_NO_ERR : BFCL_ERROR_SERNOTFOUND;
}

int BFSVersion(uint32_t *major, uint32_t *minor)
{
    *major = 1;
    *minor = 0;
    return CL_ERR_NO_ERR;
}
