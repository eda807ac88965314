/*
 * Stand-in for the native HID library SLABHIDDevice_C.dll and for the USB radio dongle behind it,
 * neither of which can be had here. Built by gcc into libSLABHIDDevice_C.so, which Mono loads for
 * [DllImport("SLABHIDDevice_C.dll")]. It exports only the entry points that SLAB_HID_DEVICE.Hid
 * calls, and answers from its own state.
 *
 * Devices come from the environment variable SLABHID_DEVICES, entries
 * VID:PID:SERIAL:APPTYPE:APPVERSION:BOOTLOADERVERSION (numbers in hex) separated by ';', read again
 * whenever its value changes. Each starts in application mode, UART bridge off, with 64 KB of flash
 * erased to 0xFF. While the bridge is on, UART data sent comes back as if the far radio echoed it.
 * When SLABHID_FLASH names a file, the flash image is written there after each validation write.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define REPORT_LENGTH       64
#define FLASH_SIZE          0x10000
#define PAGE_SIZE           512
#define MAX_DEVICES         16
#define MAX_HANDLES         64
#define QUEUE_SIZE          256
#define SERIAL_LENGTH       64

/* results of the entry points */
#define SUCCESS             0x00
#define NOT_FOUND           0x01
#define NOT_OPENED          0x02
#define TRANSFER_TIMEOUT    0x04
#define TRANSFER_FAILED     0x05

/* HidDevice_GetHidString string type of the serial number */
#define SERIAL_STRING       0x04

/* report IDs */
#define ID_GET_APP_TYPE     0x10
#define ID_GET_BL_VER       0x11
#define ID_GET_APP_VER      0x12
#define ID_SET_IDENTIFY     0x13
#define ID_GET_SET_BL_MODE  0x14
#define ID_GET_SET_UART_EN  0x20
#define ID_SET_UART_RST     0x21
#define ID_UART_RX          0x01
#define ID_UART_TX          0x02
#define ID_BL               0x80

/* bootloader commands, each answered by the command code less 0x80 */
#define BL_MCU_ERASE_PAGE       0xF1
#define BL_WRITE_BYTES          0xF2
#define BL_WRITE_VALIDATION     0xF4
#define BL_SET_FLASH_KEY_CODES  0xF5

#define COMMAND_SUCCESS         0x00
#define COMMAND_FAIL            0x01
#define COMMAND_INVALID_ADDRESS 0x80
#define COMMAND_FLASH_PROTECTED 0x81

#define VALIDATION_ADDR         0xF7FC

typedef struct
{
    uint16_t vid, pid;
    char     serial[SERIAL_LENGTH];
    uint16_t appType, appVersion, blVersion;
    int      bootloadMode;
    int      uartEnabled;
    int      flashKeys;
    uint8_t  flash[FLASH_SIZE];
    uint8_t  queue[QUEUE_SIZE][REPORT_LENGTH];  /* input reports not yet read */
    unsigned queueHead, queueCount;
} Device;

typedef struct
{
    uint32_t handle;    /* 0 while the slot is free */
    Device  *device;
    uint32_t numInputBuffers;
    uint32_t getReportTimeout, setReportTimeout;
} Handle;

static Device   devices[MAX_DEVICES];
static unsigned numDevices;
static char    *loadedList;
static Handle   handles[MAX_HANDLES];
static uint32_t lastHandle;

static void LoadDevices(void)
{
    const char *list = getenv("SLABHID_DEVICES");
    char       *copy, *entry, *save;
    unsigned    vid, pid, appType, appVersion, blVersion;

    if (list == NULL)
        list = "";
    if (loadedList != NULL && strcmp(list, loadedList) == 0)
        return;

    free(loadedList);
    loadedList = strdup(list);
    memset(handles, 0, sizeof(handles));
    numDevices = 0;

    copy = strdup(list);
    for (entry = strtok_r(copy, ";", &save); entry != NULL && numDevices < MAX_DEVICES; entry = strtok_r(NULL, ";", &save))
    {
        Device *d = &devices[numDevices];

        memset(d, 0, sizeof(*d));
        if (sscanf(entry, "%x:%x:%63[^:]:%x:%x:%x", &vid, &pid, d->serial, &appType, &appVersion, &blVersion) == 6)
        {
            d->vid = vid;
            d->pid = pid;
            d->appType = appType;
            d->appVersion = appVersion;
            d->blVersion = blVersion;
            memset(d->flash, 0xFF, FLASH_SIZE);
            numDevices++;
        }
    }
    free(copy);
}

/* the device at deviceIndex among those of that VID and PID */
static Device *FindDevice(uint32_t deviceIndex, uint16_t vid, uint16_t pid)
{
    unsigned i;

    LoadDevices();
    for (i = 0; i < numDevices; i++)
    {
        if (devices[i].vid == vid && devices[i].pid == pid && deviceIndex-- == 0)
            return &devices[i];
    }
    return NULL;
}

static Handle *FindHandle(uint32_t device)
{
    unsigned i;

    for (i = 0; device != 0 && i < MAX_HANDLES; i++)
    {
        if (handles[i].handle == device)
            return &handles[i];
    }
    return NULL;
}

/* the device behind an open handle, for a report buffer of the report length */
static uint8_t ReportDevice(uint32_t device, uint32_t bufferSize, Device **d)
{
    Handle *h = FindHandle(device);

    if (h == NULL)
        return NOT_OPENED;
    if (bufferSize < REPORT_LENGTH)
        return TRANSFER_FAILED;
    *d = h->device;
    return SUCCESS;
}

static void Queue(Device *d, const uint8_t *report)
{
    if (d->queueCount < QUEUE_SIZE)
    {
        memcpy(d->queue[(d->queueHead + d->queueCount) % QUEUE_SIZE], report, REPORT_LENGTH);
        d->queueCount++;
    }
}

static uint16_t Crc(const uint8_t *data, unsigned length)
{
    uint16_t crc = 0;
    unsigned i, bit;

    for (i = 0; i < length; i++)
    {
        crc ^= data[i];
        for (bit = 0; bit < 8; bit++)
            crc = (crc & 1) ? (crc >> 1) ^ 0x8408 : crc >> 1;
    }
    return crc;
}

static uint8_t WriteStatus(const Device *d, uint32_t address, uint32_t count)
{
    if (!d->flashKeys)
        return COMMAND_FLASH_PROTECTED;
    if (address + count > FLASH_SIZE)
        return COMMAND_INVALID_ADDRESS;
    return COMMAND_SUCCESS;
}

/* flash is written as real flash is: bits can only be cleared, an erase sets them again */
static void WriteFlash(Device *d, uint32_t address, const uint8_t *data, uint32_t count)
{
    uint32_t i;

    for (i = 0; i < count; i++)
        d->flash[address + i] &= data[i];
}

static void SaveFlash(const Device *d)
{
    const char *name = getenv("SLABHID_FLASH");
    FILE       *file;

    if (name != NULL && *name != '\0' && (file = fopen(name, "wb")) != NULL)
    {
        fwrite(d->flash, 1, FLASH_SIZE, file);
        fclose(file);
    }
}

/* request: [ID_BL][length of command, address and data][command][address LSB][address MSB][data] */
static void Bootloader(Device *d, const uint8_t *request)
{
    uint8_t  reply[REPORT_LENGTH] = { ID_BL, 2, (uint8_t)(request[2] - 0x80), COMMAND_SUCCESS };
    uint32_t address = request[3] | (request[4] << 8);
    uint32_t count = request[1] - 3;
    uint16_t crc;

    switch (request[2])
    {
    case BL_SET_FLASH_KEY_CODES:
        if (request[3] == 0xA5 && request[4] == 0xF1)
            d->flashKeys = 1;
        else if (request[3] == 0x00 && request[4] == 0x00)
            d->flashKeys = 0;
        else
            reply[3] = COMMAND_FAIL;
        break;

    case BL_MCU_ERASE_PAGE:
        reply[3] = WriteStatus(d, address, 0);
        if (reply[3] == COMMAND_SUCCESS)
            memset(d->flash + address / PAGE_SIZE * PAGE_SIZE, 0xFF, PAGE_SIZE);
        break;

    case BL_WRITE_BYTES:
        reply[1] = 4;
        reply[3] = (request[1] < 3 || count > REPORT_LENGTH - 5) ? COMMAND_FAIL : WriteStatus(d, address, count);
        if (reply[3] == COMMAND_SUCCESS)
        {
            WriteFlash(d, address, request + 5, count);
            crc = Crc(d->flash + address, count);
            reply[4] = crc & 0xFF;
            reply[5] = crc >> 8;
        }
        break;

    case BL_WRITE_VALIDATION:
        reply[1] = 4;
        reply[3] = WriteStatus(d, VALIDATION_ADDR, 2);
        if (reply[3] == COMMAND_SUCCESS)
        {
            WriteFlash(d, VALIDATION_ADDR, request + 3, 2);
            SaveFlash(d);
        }
        reply[4] = d->flash[VALIDATION_ADDR];
        reply[5] = d->flash[VALIDATION_ADDR + 1];
        break;

    default:
        reply[3] = COMMAND_FAIL;
        break;
    }

    Queue(d, reply);
}

uint32_t HidDevice_GetNumHidDevices(uint16_t vid, uint16_t pid)
{
    uint32_t count = 0;

    while (FindDevice(count, vid, pid) != NULL)
        count++;
    return count;
}

uint8_t HidDevice_GetHidString(uint32_t deviceIndex, uint16_t vid, uint16_t pid, uint8_t hidStringType,
                               char *deviceString, uint32_t deviceStringLength)
{
    Device *d = FindDevice(deviceIndex, vid, pid);

    if (d == NULL)
        return NOT_FOUND;
    if (hidStringType != SERIAL_STRING || deviceStringLength == 0)
        return TRANSFER_FAILED;
    snprintf(deviceString, deviceStringLength, "%s", d->serial);
    return SUCCESS;
}

uint8_t HidDevice_Open(uint32_t *device, uint32_t deviceIndex, uint16_t vid, uint16_t pid, uint32_t numInputBuffers)
{
    Device  *d = FindDevice(deviceIndex, vid, pid);
    unsigned i;

    if (d == NULL)
        return NOT_FOUND;
    for (i = 0; i < MAX_HANDLES; i++)
    {
        if (handles[i].handle == 0)
        {
            handles[i].handle = ++lastHandle;
            handles[i].device = d;
            handles[i].numInputBuffers = numInputBuffers;
            d->queueCount = 0;
            *device = handles[i].handle;
            return SUCCESS;
        }
    }
    return TRANSFER_FAILED;
}

int32_t HidDevice_IsOpened(uint32_t device)
{
    return FindHandle(device) != NULL;
}

uint8_t HidDevice_Close(uint32_t device)
{
    Handle *h = FindHandle(device);

    if (h == NULL)
        return NOT_OPENED;
    h->handle = 0;
    return SUCCESS;
}

uint16_t HidDevice_GetFeatureReportBufferLength(uint32_t device)
{
    return FindHandle(device) != NULL ? REPORT_LENGTH : 0;
}

uint16_t HidDevice_GetInputReportBufferLength(uint32_t device)
{
    return FindHandle(device) != NULL ? REPORT_LENGTH : 0;
}

uint16_t HidDevice_GetOutputReportBufferLength(uint32_t device)
{
    return FindHandle(device) != NULL ? REPORT_LENGTH : 0;
}

uint32_t HidDevice_GetMaxReportRequest(uint32_t device)
{
    Handle *h = FindHandle(device);

    return h != NULL ? h->numInputBuffers : 0;
}

void HidDevice_GetTimeouts(uint32_t device, uint32_t *getReportTimeout, uint32_t *setReportTimeout)
{
    Handle *h = FindHandle(device);

    if (h != NULL)
    {
        *getReportTimeout = h->getReportTimeout;
        *setReportTimeout = h->setReportTimeout;
    }
}

void HidDevice_SetTimeouts(uint32_t device, uint32_t getReportTimeout, uint32_t setReportTimeout)
{
    Handle *h = FindHandle(device);

    if (h != NULL)
    {
        h->getReportTimeout = getReportTimeout;
        h->setReportTimeout = setReportTimeout;
    }
}

/* buffer[0] holds the report ID; the 16-bit value comes back little-endian in bytes 1 and 2 */
uint8_t HidDevice_GetFeatureReport_Control(uint32_t device, uint8_t *buffer, uint32_t bufferSize)
{
    Device  *d;
    uint8_t  result = ReportDevice(device, bufferSize, &d);
    uint16_t value;

    if (result != SUCCESS)
        return result;

    switch (buffer[0])
    {
    case ID_GET_APP_TYPE:    value = d->appType; break;
    case ID_GET_BL_VER:      value = d->blVersion; break;
    case ID_GET_APP_VER:     value = d->appVersion; break;
    case ID_GET_SET_BL_MODE: value = d->bootloadMode; break;
    case ID_GET_SET_UART_EN: value = d->uartEnabled; break;
    default:                 return TRANSFER_FAILED;
    }

    memset(buffer + 1, 0, bufferSize - 1);
    buffer[1] = value & 0xFF;
    buffer[2] = value >> 8;
    return SUCCESS;
}

uint8_t HidDevice_SetFeatureReport_Control(uint32_t device, uint8_t *buffer, uint32_t bufferSize)
{
    Device *d;
    uint8_t result = ReportDevice(device, bufferSize, &d);

    if (result != SUCCESS)
        return result;

    switch (buffer[0])
    {
    case ID_SET_IDENTIFY:
        /* stands for the LED */
        fprintf(stderr, "identify %s\n", d->serial);
        break;

    case ID_GET_SET_BL_MODE:
        /* the bootloader only starts an application that carries the validation signature */
        if (buffer[1] != 0)
            d->bootloadMode = 1;
        else if (d->flash[VALIDATION_ADDR] == 0xC2 && d->flash[VALIDATION_ADDR + 1] == 0x3D)
            d->bootloadMode = 0;
        break;

    case ID_GET_SET_UART_EN:
        d->uartEnabled = buffer[1] != 0;
        break;

    case ID_SET_UART_RST:
        d->queueCount = 0;
        break;

    default:
        return TRANSFER_FAILED;
    }
    return SUCCESS;
}

/* UART TX is [ID_UART_TX][count][data]; bootloader requests are taken only in bootload mode */
uint8_t HidDevice_SetOutputReport_Interrupt(uint32_t device, uint8_t *buffer, uint32_t bufferSize)
{
    Device *d;
    uint8_t result = ReportDevice(device, bufferSize, &d);
    uint8_t echo[REPORT_LENGTH] = { ID_UART_RX };

    if (result != SUCCESS)
        return result;

    if (buffer[0] == ID_UART_TX && buffer[1] <= REPORT_LENGTH - 2)
    {
        if (d->uartEnabled)
        {
            echo[1] = buffer[1];
            memcpy(echo + 2, buffer + 2, buffer[1]);
            Queue(d, echo);
        }
    }
    else if (buffer[0] == ID_BL && d->bootloadMode)
    {
        Bootloader(d, buffer);
    }
    else
    {
        return TRANSFER_FAILED;
    }
    return SUCCESS;
}

/* hands back at once up to numReports queued reports; with none queued it times out */
uint8_t HidDevice_GetInputReport_Interrupt(uint32_t device, uint8_t *buffer, uint32_t bufferSize,
                                           uint32_t numReports, uint32_t *bytesReturned)
{
    Handle *h = FindHandle(device);
    Device *d;

    *bytesReturned = 0;
    if (h == NULL)
        return NOT_OPENED;

    d = h->device;
    while (numReports-- > 0 && d->queueCount > 0 && *bytesReturned + REPORT_LENGTH <= bufferSize)
    {
        memcpy(buffer + *bytesReturned, d->queue[d->queueHead], REPORT_LENGTH);
        d->queueHead = (d->queueHead + 1) % QUEUE_SIZE;
        d->queueCount--;
        *bytesReturned += REPORT_LENGTH;
    }
    return *bytesReturned > 0 ? SUCCESS : TRANSFER_TIMEOUT;
}
