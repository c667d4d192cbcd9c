/*
 * Stand-in for ST's STDFU.dll and Windows' setupapi.dll, with a simulated device behind them.
 * It is not the real driver: it exports only the calls that DFULibrary makes and answers
 * them from one simulated STM32-style device in DFU mode (VID 0483, PID DF11).
 *
 * The device is plugged in while the file named by STDFU_STUB_FLASH exists. That file is its
 * flash, byte 0 at 0x08000000; bytes past its end read as erased (0xFF). Deleting the file
 * unplugs the device. A zero-length download makes it leave DFU mode: it is gone for
 * APP_RUN_MS while its application applies the chunk, then it comes back in DFU mode with
 * byte 0 of shared memory set to 100.
 *
 * Built as libSTDFU.so; libsetupapi.so is a symlink to the same file, so both names share one
 * device state. Every call takes one lock.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define RET_NOERROR 0x12340000u
#define RET_BAD_PARAMETER 0x12340002u
#define RET_OPEN_DRIVER_ERROR 0x12340005u
#define RET_STRING_DESCRIPTOR_ERROR 0x1234000Au
#define RET_DRIVER_IS_CLOSED 0x1234000Bu
#define RET_ERROR_WHILE_READING 0x1234000Du
#define RET_ERROR_WHILE_WRITING 0x1234000Fu

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784

#define FLASH_BASE 0x08000000u
#define FLASH_END 0x08200000u
#define SHARED_ADDR 0x081FFF00u
#define SHARED_SIZE 256u
#define TRANSFER_SIZE 2048u
#define APP_RUN_MS 500
#define STATE_DFU_IDLE 2
#define FIRST_STRING_INDEX 4

static const char DEVICE_PATH[] = "\\\\?\\usb#vid_0483&pid_df11#stub0001#{3fe809ab-fb91-4cb5-a643-69670d52366e}";
static const unsigned char GUID_DFU[16] = { 0xAB, 0x09, 0xE8, 0x3F, 0x91, 0xFB, 0xB5, 0x4C,
                                            0xA6, 0x43, 0x69, 0x67, 0x0D, 0x52, 0x36, 0x6E };
static const char *MEMORY_MAPS[] = { "@Internal Flash  /0x08000000/04*016Kg,01*064Kg,15*128Kg",
                                     "@Shared Memory /0x081FFF00/01*256Be" };

#pragma pack(push, 1)
typedef struct { uint8_t bStatus, bwPollTimeout[3], bState, iString; } DFU_STATUS;
typedef struct { uint8_t bLength, bDescriptorType; uint16_t bcdUSB; uint8_t bDeviceClass, bDeviceSubClass,
    bDeviceProtocol, bMaxPacketSize0; uint16_t idVendor, idProduct, bcdDevice; uint8_t iManufacturer, iProduct,
    iSerialNumber, bNumConfigurations; } USB_DEVICE_DESCRIPTOR;
typedef struct { uint8_t bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints,
    bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface; } USB_INTERFACE_DESCRIPTOR;
typedef struct { uint8_t bLength, bDescriptorType, bmAttributes; uint16_t wDetachTimeOut, wTransferSize,
    bcdDFUVersion; } DFU_FUNCTIONAL_DESCRIPTOR;
#pragma pack(pop)

typedef struct { uint32_t cbSize; unsigned char InterfaceClassGuid[16]; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { unsigned count; } DEVICE_INFO_SET;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned generation;      /* bumped each time the device (re)appears; old handles die */
static int was_present;
static long long back_at_ms;     /* nonzero while the application runs after leaving DFU mode */
static uint32_t address_pointer = FLASH_BASE;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static int flash_io(uint32_t address, unsigned char *buffer, uint32_t length, int writing)
{
    const char *path = getenv("STDFU_STUB_FLASH");
    if (address < FLASH_BASE || address + length > FLASH_END)
        return -1;
    int fd = path ? open(path, writing ? O_RDWR : O_RDONLY) : -1;
    if (fd < 0)
        return -1;
    off_t offset = address - FLASH_BASE, size = lseek(fd, 0, SEEK_END);
    ssize_t done;
    if (writing) {
        unsigned char erased[TRANSFER_SIZE];
        memset(erased, 0xFF, sizeof erased);
        for (; size < offset; size += done)     /* a gap before the write reads as erased too */
            if ((done = pwrite(fd, erased, offset - size < (off_t)sizeof erased ? offset - size : (off_t)sizeof erased, size)) <= 0)
                break;
        done = pwrite(fd, buffer, length, offset);
    } else {
        memset(buffer, 0xFF, length);
        done = offset < size ? pread(fd, buffer, length, offset) : 0;
    }
    close(fd);
    return done < 0 || (writing && (uint32_t)done != length) ? -1 : 0;
}

static void erase_sector(uint32_t address)
{
    uint32_t start, size, rel = address - FLASH_BASE;
    if (address >= SHARED_ADDR) { start = SHARED_ADDR; size = SHARED_SIZE; }
    else if (rel < 0x10000) { size = 0x4000; start = FLASH_BASE + rel / size * size; }
    else if (rel < 0x20000) { size = 0x10000; start = FLASH_BASE + 0x10000; }
    else { size = 0x20000; start = FLASH_BASE + rel / size * size; }
    struct stat st;
    const char *path = getenv("STDFU_STUB_FLASH");
    if (!path || stat(path, &st) != 0 || start - FLASH_BASE >= (uint32_t)st.st_size)
        return;                                 /* past the file's end is erased already */
    if (start + size - FLASH_BASE > (uint32_t)st.st_size)
        size = (uint32_t)st.st_size - (start - FLASH_BASE);
    unsigned char *erased = malloc(size);
    memset(erased, 0xFF, size);
    flash_io(start, erased, size, 1);
    free(erased);
}

/* Whether the device is listed in DFU mode now; finishes a pending application run. */
static int present(void)
{
    const char *path = getenv("STDFU_STUB_FLASH");
    int plugged = path && access(path, F_OK) == 0;
    if (plugged && back_at_ms) {
        if (now_ms() < back_at_ms)
            return 0;
        unsigned char applied = 100;
        flash_io(SHARED_ADDR, &applied, 1, 1);
    }
    back_at_ms = 0;
    if (plugged && !was_present)
        generation++;
    was_present = plugged;
    return plugged;
}

static void *current_handle(void) { return (void *)(uintptr_t)(0x5DF00000u + generation); }

static int valid(void **phDevice) { return phDevice && present() && *phDevice == current_handle(); }

uint32_t STDFU_Open(const char *szDevicePath, void **phDevice)
{
    pthread_mutex_lock(&lock);
    int ok = szDevicePath && strcmp(szDevicePath, DEVICE_PATH) == 0 && present();
    *phDevice = ok ? current_handle() : NULL;
    pthread_mutex_unlock(&lock);
    return ok ? RET_NOERROR : RET_OPEN_DRIVER_ERROR;
}

uint32_t STDFU_Close(void **phDevice) { (void)phDevice; return RET_NOERROR; }

static uint32_t simple_request(void **phDevice)
{
    pthread_mutex_lock(&lock);
    int ok = valid(phDevice);
    pthread_mutex_unlock(&lock);
    return ok ? RET_NOERROR : RET_DRIVER_IS_CLOSED;
}

uint32_t STDFU_Abort(void **phDevice) { return simple_request(phDevice); }
uint32_t STDFU_Clrstatus(void **phDevice) { return simple_request(phDevice); }

uint32_t STDFU_SelectCurrentConfiguration(void **phDevice, uint32_t ConfigIndex, uint32_t InterfaceIndex, uint32_t AlternateSetIndex)
{
    (void)ConfigIndex; (void)InterfaceIndex; (void)AlternateSetIndex;
    return simple_request(phDevice);
}

uint32_t STDFU_Getstatus(void **phDevice, DFU_STATUS *status)
{
    uint32_t ret = simple_request(phDevice);
    if (ret == RET_NOERROR) {
        memset(status, 0, sizeof *status);
        status->bState = STATE_DFU_IDLE;
    }
    return ret;
}

uint32_t STDFU_GetDeviceDescriptor(void **phDevice, USB_DEVICE_DESCRIPTOR *desc)
{
    uint32_t ret = simple_request(phDevice);
    if (ret == RET_NOERROR) {
        USB_DEVICE_DESCRIPTOR d = { 18, 1, 0x0200, 0, 0, 0, 64, 0x0483, 0xDF11, 0x2200, 1, 2, 3, 1 };
        *desc = d;
    }
    return ret;
}

uint32_t STDFU_GetDFUDescriptor(void **phDevice, uint32_t *DFUInterfaceNum, uint32_t *NBOfAlternates, DFU_FUNCTIONAL_DESCRIPTOR *desc)
{
    uint32_t ret = simple_request(phDevice);
    if (ret == RET_NOERROR) {
        DFU_FUNCTIONAL_DESCRIPTOR d = { 9, 0x21, 0x0B, 255, TRANSFER_SIZE, 0x011A };
        *desc = d;
        *DFUInterfaceNum = 0;
        *NBOfAlternates = 2;
    }
    return ret;
}

uint32_t STDFU_GetInterfaceDescriptor(void **phDevice, uint32_t ConfigIndex, uint32_t InterfaceIndex, uint32_t AlternateIndex, USB_INTERFACE_DESCRIPTOR *desc)
{
    uint32_t ret = simple_request(phDevice);
    if (ret == RET_NOERROR && (ConfigIndex != 0 || InterfaceIndex != 0 || AlternateIndex >= 2))
        return RET_BAD_PARAMETER;
    if (ret == RET_NOERROR) {
        USB_INTERFACE_DESCRIPTOR d = { 9, 4, 0, (uint8_t)AlternateIndex, 0, 0xFE, 1, 2, (uint8_t)(FIRST_STRING_INDEX + AlternateIndex) };
        *desc = d;
    }
    return ret;
}

uint32_t STDFU_GetStringDescriptor(void **phDevice, uint32_t Index, char *StringBuffer, uint32_t BufferSize)
{
    uint32_t ret = simple_request(phDevice);
    if (ret == RET_NOERROR && (Index < FIRST_STRING_INDEX || Index >= FIRST_STRING_INDEX + 2 || BufferSize == 0))
        return RET_STRING_DESCRIPTOR_ERROR;
    if (ret == RET_NOERROR)
        snprintf(StringBuffer, BufferSize, "%s", MEMORY_MAPS[Index - FIRST_STRING_INDEX]);
    return ret;
}

/* Data blocks n >= 2 go to pointer + (n - 2) * transfer size. */
static uint32_t transfer(void **phDevice, unsigned char *pBuffer, uint32_t nBytes, uint16_t nBlock, int writing)
{
    if (!valid(phDevice))
        return RET_DRIVER_IS_CLOSED;
    if (nBlock < 2 || nBytes > TRANSFER_SIZE)
        return RET_BAD_PARAMETER;
    if (flash_io(address_pointer + (nBlock - 2u) * TRANSFER_SIZE, pBuffer, nBytes, writing) != 0)
        return writing ? RET_ERROR_WHILE_WRITING : RET_ERROR_WHILE_READING;
    return RET_NOERROR;
}

/* Block 0 carries commands: 0x21 sets the address pointer, 0x41 erases a sector, and a
 * zero-length download leaves DFU mode. */
uint32_t STDFU_Dnload(void **phDevice, unsigned char *pBuffer, uint32_t nBytes, uint16_t nBlock)
{
    uint32_t ret = RET_NOERROR;
    pthread_mutex_lock(&lock);
    if (nBlock != 0 || !valid(phDevice))
        ret = transfer(phDevice, pBuffer, nBytes, nBlock, 1);
    else if (nBytes == 0) {
        back_at_ms = now_ms() + APP_RUN_MS;
        was_present = 0;
    }
    else if (nBytes >= 5 && (pBuffer[0] == 0x21 || pBuffer[0] == 0x41)) {
        uint32_t address = pBuffer[1] | pBuffer[2] << 8 | pBuffer[3] << 16 | (uint32_t)pBuffer[4] << 24;
        if (pBuffer[0] == 0x21)
            address_pointer = address;
        else
            erase_sector(address);
    }
    else
        ret = RET_BAD_PARAMETER;
    pthread_mutex_unlock(&lock);
    return ret;
}

uint32_t STDFU_Upload(void **phDevice, unsigned char *pBuffer, uint32_t nBytes, uint16_t nBlock)
{
    pthread_mutex_lock(&lock);
    uint32_t ret = transfer(phDevice, pBuffer, nBytes, nBlock, 0);
    pthread_mutex_unlock(&lock);
    return ret;
}

/* SetupAPI: the DFU interface class lists the device once while it is in DFU mode. */
void *SetupDiGetClassDevs(const unsigned char *ClassGuid, const char *Enumerator, void *hwndParent, uint32_t Flags)
{
    (void)Enumerator; (void)hwndParent; (void)Flags;
    DEVICE_INFO_SET *set = malloc(sizeof *set);
    pthread_mutex_lock(&lock);
    set->count = memcmp(ClassGuid, GUID_DFU, sizeof GUID_DFU) == 0 && present() ? 1 : 0;
    pthread_mutex_unlock(&lock);
    errno = 0;
    return set;
}

int SetupDiEnumDeviceInterfaces(DEVICE_INFO_SET *DeviceInfoSet, uint32_t DeviceInfoData, const unsigned char *InterfaceClassGuid,
                                uint32_t MemberIndex, SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData)
{
    (void)DeviceInfoData;
    if (DeviceInterfaceData->cbSize != sizeof *DeviceInterfaceData) { errno = ERROR_INVALID_USER_BUFFER; return 0; }
    if (MemberIndex >= DeviceInfoSet->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    memcpy(DeviceInterfaceData->InterfaceClassGuid, InterfaceClassGuid, 16);
    DeviceInterfaceData->Flags = 1;
    DeviceInterfaceData->Reserved = 0;
    errno = 0;
    return 1;
}

/* The detail is the ANSI form: a 4-byte cbSize, then the NUL-terminated path. */
int SetupDiGetDeviceInterfaceDetail(DEVICE_INFO_SET *DeviceInfoSet, SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData,
                                    unsigned char *DeviceInterfaceDetailData, uint32_t DeviceInterfaceDetailDataSize,
                                    uint32_t *RequiredSize, void *DeviceInfoData)
{
    (void)DeviceInfoSet; (void)DeviceInterfaceData; (void)DeviceInfoData;
    uint32_t needed = 4 + sizeof DEVICE_PATH, cbSize;
    if (RequiredSize)
        *RequiredSize = needed;
    if (!DeviceInterfaceDetailData || DeviceInterfaceDetailDataSize < needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(&cbSize, DeviceInterfaceDetailData, 4);
    if (cbSize != (sizeof(void *) == 8 ? 8 : 5)) { errno = ERROR_INVALID_USER_BUFFER; return 0; }
    memcpy(DeviceInterfaceDetailData + 4, DEVICE_PATH, sizeof DEVICE_PATH);
    errno = 0;
    return 1;
}

int SetupDiDestroyDeviceInfoList(DEVICE_INFO_SET *DeviceInfoSet)
{
    free(DeviceInfoSet);
    errno = 0;
    return 1;
}
