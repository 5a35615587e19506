/* Stand-in for Canon's EDSDK.dll, built with gcc where the OS is not Windows. It exports the
 * functions the bridge imports and forwards each one to the C# stand-in
 * (stubs/CameraControl.Devices/Edsdk.cs), which registers them through EdsStubRegister when it
 * loads. Before that, every call fails. */
#include <stdint.h>
#include <string.h>

typedef uint32_t EdsError;
typedef void *EdsRef;

typedef struct {
    int32_t NumberOfFreeClusters;
    int32_t BytesPerSector;
    int32_t Reset;
} EdsCapacity;

#define NOT_REGISTERED 0x00000002u

/* Same order as the Table struct in Edsdk.cs. */
static struct {
    EdsError (*getChildCount)(EdsRef, uint32_t *);
    EdsError (*getChildAtIndex)(EdsRef, int32_t, EdsRef *);
    EdsError (*getDirectoryItemInfo)(EdsRef, void *);
    EdsError (*download)(EdsRef, uint64_t, EdsRef);
    EdsError (*downloadComplete)(EdsRef);
    EdsError (*downloadCancel)(EdsRef);
    EdsError (*createFileStream)(const char *, uint32_t, uint32_t, EdsRef *);
    EdsError (*release)(EdsRef);
    EdsError (*getPropertyData)(EdsRef, uint32_t, int32_t, int32_t, uint32_t *);
    EdsError (*setPropertyData)(EdsRef, uint32_t, int32_t, int32_t, const uint32_t *);
    EdsError (*sendCommand)(EdsRef, uint32_t, int32_t);
    EdsError (*setCapacity)(EdsRef, int32_t, int32_t, int32_t);
} host;

void EdsStubRegister(const void *table, int32_t size)
{
    memcpy(&host, table, (size_t)size < sizeof host ? (size_t)size : sizeof host);
}

#define FORWARD(fn, ...) return host.fn ? host.fn(__VA_ARGS__) : NOT_REGISTERED

EdsError EdsGetChildCount(EdsRef ref, uint32_t *count) { FORWARD(getChildCount, ref, count); }
EdsError EdsGetChildAtIndex(EdsRef ref, int32_t index, EdsRef *child) { FORWARD(getChildAtIndex, ref, index, child); }
EdsError EdsGetDirectoryItemInfo(EdsRef ref, void *info) { FORWARD(getDirectoryItemInfo, ref, info); }
EdsError EdsDownload(EdsRef ref, uint64_t size, EdsRef stream) { FORWARD(download, ref, size, stream); }
EdsError EdsDownloadComplete(EdsRef ref) { FORWARD(downloadComplete, ref); }
EdsError EdsDownloadCancel(EdsRef ref) { FORWARD(downloadCancel, ref); }
EdsError EdsCreateFileStream(const char *name, uint32_t disposition, uint32_t access, EdsRef *stream)
{
    FORWARD(createFileStream, name, disposition, access, stream);
}
EdsError EdsRelease(EdsRef ref) { FORWARD(release, ref); }
EdsError EdsGetPropertyData(EdsRef ref, uint32_t id, int32_t param, int32_t size, uint32_t *data)
{
    FORWARD(getPropertyData, ref, id, param, size, data);
}
EdsError EdsSetPropertyData(EdsRef ref, uint32_t id, int32_t param, int32_t size, const uint32_t *data)
{
    FORWARD(setPropertyData, ref, id, param, size, data);
}
EdsError EdsSendCommand(EdsRef ref, uint32_t command, int32_t param) { FORWARD(sendCommand, ref, command, param); }
EdsError EdsSetCapacity(EdsRef ref, EdsCapacity capacity)
{
    FORWARD(setCapacity, ref, capacity.NumberOfFreeClusters, capacity.BytesPerSector, capacity.Reset);
}
