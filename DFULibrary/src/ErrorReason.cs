/*
 * Declares the library's shared vocabulary. It has one error-reason enum per operation, with
 * ErrorSource naming which operation an error came from. It has progress-state enums for the
 * device, file and update checks, a packed DFU status record, and event delegates whose payload is
 * carried in MyEventArgs.
 */
namespace DFULibrary;

using System;
using System.Runtime.InteropServices;

public enum AbortallthreadsErrorReason
{
    NoError
}

public enum AddeventhandlerErrorReason
{
    NoError,
}

public enum ConstructorErrorReason
{
    NoError,
}

/// <summary>
/// Pack = 1 keeps the six bytes contiguous with no padding: bStatus, three bytes of bwPollTimeout,
/// bState, iString. That matches the reply layout of a DFU GETSTATUS request, so the struct can be
/// marshaled straight from the received buffer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DFU_Status
{
    public byte bStatus;
    /// <summary>
    /// SizeConst = 3 makes the marshaler read exactly three inline bytes here instead of a pointer;
    /// changing it would shift bState and iString.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[] bwPollTimeout;
    public byte bState;
    public byte iString;
}
public enum DevExistence
{
    NotCheckingDevice,
    DoesntExist,
    Exists
}
public enum DevState
{
    NotCheckingDevice,
    StartedCheckingDevice,
    NotFound,
    FoundAndOpening,
    OpenFailed,
    FoundAndOpened,
    OkAndNotComparing,
    SeparationFailed,
    OkAndVersionComparing,
    VersionCompareFailed,
    UpdateNeeded,
    UpdateNotNeeded,
    AlreadyUpdatedBySameVersion
}

public enum DeviceexistencecheckerErrorReason
{
    NoError,
    ThreadAbortedUnexpectedly
}
public delegate void DisconnectedEventHandler(object sender, MyEventArgs<IntPtr> e);

public enum DisposethisErrorReason
{
    NoError
}
/// <summary>
/// Pairs with the per-operation error-reason enums, so a reported error carries both where it arose
/// and why.
/// </summary>
public enum ErrorSource
{
    Constructor,
    AddEventHandler,
    DisposeThis,
    IsReadyToClose,
    AbortAllThreads,
    GetSharedObj,
    SendTerminateSignalTo,
    FileCheck,
    DeviceExistenceChecker,
    RightDeviceWaiter,
    FirmwareUpdater,
}
public enum FileState
{
    NotStartedCheckingFile,
    Checking,
    NotFound,
    FoundButBad,
    Ok
}

public enum FilecheckErrorReason
{
    NoError,
}

public enum FirmwareupdaterErrorReason
{
    NoError,
    ArgumentException,
    RetryLimitExceeded,
    ConnectionLostWhileUpdating,
    InternalUpdateReturnedFail,
    InternalUpdateValueDecreased,
    InternalUpdateValueStopped,
    ThreadAbortedUnexpectedly
}

public enum GetsharedobjErrorReason
{
    NoError,
}

public enum IsreadytocloseErrorReason
{
    NoError,
}
public delegate void MyEventHandler<T>(object sender, MyEventArgs<T> e);

public enum RightdevicewaiterErrorReason
{
    NoError,
    VersionCompareFailed,
    ThreadAbortedUnexpectedly

}
/// <summary>
/// Values are single bits meant to be combined with bitwise OR. For example, a sector attribute of
/// 3 is Readable plus Eraseable, and 7 has all three bits set.
/// </summary>
enum SectorAttrBitmasks
{
    Readable = 1,
    Eraseable = 2,
    Writeable = 4
}
public enum SendterminatesignaltoErrorReason
{
    NoError,
}

public delegate void TimeoutEventHandler(object sender, MyEventArgs<IntPtr> e);

public enum UpdateState
{
    NotStartedUpdating,
    InProgress,
    Complete,
    Failed
}
