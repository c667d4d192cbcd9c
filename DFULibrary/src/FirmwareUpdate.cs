/*
 * Drives a firmware update of a USB DFU device from a .tsp package file in the working directory.
 * _FileCheck picks and validates the newest package and splits it into contents. A background
 * existence checker polls every 200 ms for a device with the DFU vendor and product IDs. The
 * right-device waiter opens that device once per appearance, reads its flash layout, groups the
 * contents into chunks that fit the write sector and compares versions. The updater then handles
 * one chunk at a time: it erases and writes the write sector with read-back verification, returns
 * the device to its application through a shared-memory record, and polls the device's progress
 * byte after it reconnects. State passes between threads only through SharedObj fields, which the
 * UI reads through the Get methods, and the updater needs StartFileCheck and the right-device
 * waiter to have run first.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using DFULibrary.Internal;

namespace DFULibrary
{
    public class FirmwareUpdate : Win32Usb, IFirmwareUpdate
    {
        //// ------------- Note -------------
        // Define Defines/Enums/Structs Here

        private enum FuState
        {
            /// <summary>
            /// Updater state machine: Initial leads to TrialInit, which starts a pass over all
            /// chunks. ChunkInit, BlockWriteAndVerify, InternalUpdateInit and InternalUpdateWaiting
            /// repeat for each chunk, and a verify mismatch goes back to TrialInit. The loop ends
            /// only in FatalError or Complete.
            /// </summary>
            Initial,
            TrialInit,
            ChunkInit,
            BlockWriteAndVerify,
            InternalUpdateInit,
            InternalUpdateWaiting,
            FatalError,
            Complete
        }

        //// -------------- End -------------






        //// ----------- Fields -------------



        //-- Shared with UI Thread directly
        //   Must be Thread Safe
        private SharedObj<FileState> CurrFileState;
        /// <summary>
        /// These SharedObj fields are written by the worker threads and read by the UI through the
        /// Get methods; each starts with the neutral value set in the constructor.
        /// </summary>
        private SharedObj<DevExistence> CurrDevExistence;
        private SharedObj<DevState> CurrDevState;
        private SharedObj<UpdateState> CurrUpdateState;
        private SharedObj<int> CurrProgress;
        private SharedObj<string> LastErrorReason;
        private SharedObj<string> LastOpenDFUErrorReason;
        private SharedObj<string> FileVersion;
        private SharedObj<string> DeviceVersion;
        /// <summary>
        /// Stop flags checked by the existence checker and right-device waiter loops at each 200 ms
        /// tick; the updater sets the waiter's flag itself when it starts.
        /// </summary>
        private SharedObj<bool> IsDECTerminateRequested;
        private SharedObj<bool> IsRDWTerminateRequested;
        /// <summary>
        /// Set before any Abort, so the workers' ThreadAbortException handlers return without
        /// recording an error or changing state.
        /// </summary>
        private SharedObj<bool> IsAbortingAllThreads;


        //-- from DFU
        private ushort gDetachTimeout;
        /// <summary>
        /// Directory scanned by _FileCheck for .tsp files; only its top level is searched.
        /// </summary>
        private string gFileDirectoryPath;
        /// <summary>
        /// Whole bytes of the chosen .tsp file: an outer header of SIZE_OF_TSP_HEADER bytes
        /// followed by packages, each a header plus SwSize payload bytes.
        /// </summary>
        private protected byte[] gFileData;
        /// <summary>
        /// One entry per embedded package, in file order, with its byte offset in gFileData; the
        /// updater slices chunks by these offsets.
        /// </summary>
        private List<TSPContents> gContents;
        /// <summary>
        /// Handle of the opened DFU device; Handles.Zero or Handles.Invalid mean no device, and it
        /// is replaced whenever the device is reopened.
        /// </summary>
        private IntPtr gHandle;
        private TSPHeader gHeader;
        /// <summary>
        /// Sector map read at the first open; after each return to the application, a reopened
        /// device is accepted only if its map equals this one.
        /// </summary>
        private List<MappingSector> gSectors;
        /// <summary>
        /// For each chunk in order, the gContents index of its last content, as produced by
        /// _SeparateContents.
        /// </summary>
        private List<int> gSeparators;
        /// <summary>
        /// Sectors starting at WRITE_ADDRESS and SHAREDMEM_ADDRESS in the device map; the shared
        /// sector's size sets how many bytes each progress poll reads.
        /// </summary>
        private MappingSector gWriteSector;
        private MappingSector gSharedSector;

        /// <summary>
        /// Replaced by the right-device waiter with an instance sized by the device's transfer
        /// size, so methods always read it through the field.
        /// </summary>
        private DFU dfu;
        /// <summary>
        /// Backups of every hook added, so they can be attached again after DisableHooks or onto a
        /// newly created dfu instance.
        /// </summary>
        private DisconnectedEventHandler backedupListOfDEH;
        private TimeoutEventHandler backedupListOfTEH;


        // Thead Workers
        private Thread thread_dec;
        /// <summary>
        /// The waiter and updater threads are created in the constructor but started only by their
        /// Start methods; each Thread object can run once.
        /// </summary>
        private Thread thread_rdw;
        private Thread thread_fu;

        //// -------------- End -------------






        //// ----------- Constants ----------


        // about other values
        private const ushort VID_DFU = 0x0483;
        private const ushort PID_DFU = 0xDF11;
        /// <summary>
        /// Flash address where each chunk is erased, written and read back; the sector starting
        /// here must be in the device map with type bits 7.
        /// </summary>
        private const int WRITE_ADDRESS = 0x08040000;
        /// <summary>
        /// Address of the record the updater writes before returning to the application, and from
        /// which it later reads the progress byte.
        /// </summary>
        private const int SHAREDMEM_ADDRESS = 0x081FFF00;
        /// <summary>
        /// Number of full passes over all chunks allowed before the updater fails with
        /// RetryLimitExceeded.
        /// </summary>
        private const int DOWNLOAD_RETRY_LIMIT = 3;


        // about other strings
        public const string UNDECODABLE_VERSION_DISPLAY = "Unknown.";

        //// -------------- End -------------






        //// ------ Constant Objects --------

        // GUIDs
        private readonly Guid GUID_DFU = new Guid(0x3FE809AB, 0xFB91, 0x4CB5, 0xA6, 0x43, 0x69, 0x67, 0x0D, 0x52, 0x36, 0x6E);
        private readonly Guid GUID_APP = new Guid(0xCB979912, 0x5029, 0x420A, 0xAE, 0xB1, 0x34, 0xFC, 0x0A, 0x7D, 0x57, 0x26);

        /// <summary>
        /// Passed to the updater thread: milliseconds to wait for the device to reappear after each
        /// return to the application, and how long its progress byte may stay unchanged.
        /// </summary>
        private readonly FirmwareUpdateArgs FU_TIMEOUTS = new FirmwareUpdateArgs
        { ReconnectionTimeoutThreshold = 10000, ProgressStopTimeoutThreshold = 20000 };

        //// -------------- End -------------






        //// ---------- Constructor ---------
        public FirmwareUpdate()
        {
            // add anything you have to initialize in this constructor
            // not just obliged to assign to the values
            //// about Fields
            // for Definitely Thread Safe
            CurrFileState = new SharedObj<FileState>(FileState.NotStartedCheckingFile);
            CurrDevExistence = new SharedObj<DevExistence>(DevExistence.NotCheckingDevice);
            CurrDevState = new SharedObj<DevState>(DevState.NotCheckingDevice);
            CurrUpdateState = new SharedObj<UpdateState>(UpdateState.NotStartedUpdating);
            CurrProgress = new SharedObj<int>(0);
            LastErrorReason = new SharedObj<string>(String.Empty);
            LastOpenDFUErrorReason = new SharedObj<string>(String.Empty);
            FileVersion = new SharedObj<string>(String.Empty);
            DeviceVersion = new SharedObj<string>(String.Empty);
            IsDECTerminateRequested = new SharedObj<bool>(false);
            IsRDWTerminateRequested = new SharedObj<bool>(false);
            IsAbortingAllThreads = new SharedObj<bool>(false);

            // for Maybe Need...?
            gDetachTimeout = 0;
            gFileDirectoryPath = @".\";
            gFileData = null;
            gContents = null;
            gHandle = Handles.Zero;
            gHeader = null;
            gSectors = null;
            gSeparators = null;
            gWriteSector = null;
            gSharedSector = null;



            //// about Constants
            GUID_DFU = new Guid(0x3FE809AB, 0xFB91, 0x4CB5, 0xA6, 0x43, 0x69, 0x67, 0x0D, 0x52, 0x36, 0x6E);
            GUID_APP = new Guid(0xCB979912, 0x5029, 0x420A, 0xAE, 0xB1, 0x34, 0xFC, 0x0A, 0x7D, 0x57, 0x26);

            // Starts with a 2048-byte transfer size; the right-device waiter replaces this
            // instance once a device reports its own size.
            dfu = new DFU(2048);
            thread_dec = new Thread(_background_DeviceExistenceChecker);
            thread_rdw = new Thread(_background_RightDeviceWaiter);
            thread_fu = new Thread(_background_FirmwareUpdater);

            // Only the existence checker runs from construction, so device presence is reported
            // before anything is opened.
            thread_dec.Start(); // auto start it
            // Other workers don't auto start!
        }

        /// <summary>
        /// Each hook goes both into the backup and onto the current dfu instance, so it keeps
        /// firing after dfu is recreated or the hooks are recovered.
        /// </summary>
        public void AddDisconnectedHook(DisconnectedEventHandler deh)
        {
            backedupListOfDEH += deh;
            if (dfu != null)
            {
                dfu.Disconnected += deh;
            }
        }

        public void AddTimeoutHook(TimeoutEventHandler teh)
        {
            backedupListOfTEH += teh;
            if (dfu != null)
            {
                dfu.Timeout += teh;
            }
        }

        /// <summary>
        /// Removal mirrors the add methods, so a removed hook does not come back through
        /// RecoverHooks.
        /// </summary>
        public void RemoveDisconnectedHook(DisconnectedEventHandler deh)
        {
            backedupListOfDEH -= deh;
            if (dfu != null)
            {
                dfu.Disconnected -= deh;
            }
        }

        public void RemoveTimeoutHook(TimeoutEventHandler teh)
        {
            backedupListOfTEH -= teh;
            if (dfu != null)
            {
                dfu.Timeout -= teh;
            }
        }

        /// <summary>
        /// Called before the updater sends the device back to its application, which disconnects
        /// it; RecoverHooks puts the backed-up hooks back after the chunk finishes.
        /// </summary>
        private void DisableHooks()
        {
            dfu.RemoveDisconnectedEH();
            dfu.RemoveTimeoutEH();
        }

        /// <summary>
        /// Adds the whole backup delegate lists; calling it without a DisableHooks before it would
        /// attach each hook a second time.
        /// </summary>
        private void RecoverHooks()
        {
            dfu.Disconnected += backedupListOfDEH;
            dfu.Timeout += backedupListOfTEH;
        }

        /// <summary>
        /// The order matters. Backups are cleared first so nothing is re-attached, and
        /// IsAbortingAllThreads is set before the aborts so the workers end quietly. The device is
        /// then aborted and closed before dfu itself is disposed.
        /// </summary>
        public void Dispose()
        {
            backedupListOfDEH = null;
            backedupListOfTEH = null;
            IsAbortingAllThreads.Set(true);

            // about DEC
            if (_IsThreadEnded(ref thread_dec) == false)
                thread_dec.Abort();

            // about RDW
            if (_IsThreadEnded(ref thread_rdw) == false)
                thread_rdw.Abort();

            // about FU
            if (_IsThreadEnded(ref thread_fu) == false)
                thread_fu.Abort();

            // about DFU
            if (gHandle != Handles.Zero && gHandle != Handles.Invalid && dfu != null)
            {
                dfu.Abort(ref gHandle);
                dfu.Close(ref gHandle);
            }

            if (dfu != null)
                dfu.Dispose();
        }

        /// <summary>
        /// True only when every worker thread is unstarted, stopped or aborted.
        /// </summary>
        public bool IsReadyToClose()
        {
            return _IsThreadEnded(ref thread_dec) && _IsThreadEnded(ref thread_rdw) && _IsThreadEnded(ref thread_fu);
        }

        /// <summary>
        /// Unlike Dispose, this aborts every non-null worker without checking its state and leaves
        /// the device handle and dfu open.
        /// </summary>
        public void AbortAllThreads()
        {
            IsAbortingAllThreads.Set(true);
            if (thread_dec != null)
                thread_dec.Abort();
            if (thread_rdw != null)
                thread_rdw.Abort();
            if (thread_fu != null)
                thread_fu.Abort();
        }

        public FileState GetFileState()
        {
            return CurrFileState.Get();
        }

        public DevExistence GetDevExistence()
        {
            return CurrDevExistence.Get();
        }

        public DevState GetDevState()
        {
            return CurrDevState.Get();
        }

        public UpdateState GetUpdateState()
        {
            return CurrUpdateState.Get();
        }

        public int GetProgress()
        {
            return CurrProgress.Get();
        }

        public string GetLastErrorReason()
        {
            return LastErrorReason.Get();
        }

        public string GetLastOpenDFUErrorReason()
        {
            return LastOpenDFUErrorReason.Get();
        }

        public string GetFileVersion()
        {
            return FileVersion.Get();
        }

        public string GetDeviceVersion()
        {
            return DeviceVersion.Get();
        }

        /// <summary>
        /// Runs synchronously on the caller's thread; results appear through GetFileState,
        /// GetFileVersion and GetLastErrorReason.
        /// </summary>
        public void StartFileCheck()
        {
            _FileCheck();
        }

        /// <summary>
        /// thread_dec is already started in the constructor, and a Thread can be started only
        /// once, so it is started here only when it has not started yet.
        /// </summary>
        public void StartDeviceExistenceChecker()
        {
            if (thread_dec != null && (thread_dec.ThreadState & ThreadState.Unstarted) != 0)
                thread_dec.Start();
        }

        public void SendTerminateSignalToDeviceExistenceChecker()
        {
            IsDECTerminateRequested.Set(true);
        }

        /// <summary>
        /// As with any Thread, starting it a second time throws ThreadStateException;
        /// SendTerminateSignalToRightDeviceWaiter stops it instead.
        /// </summary>
        public void StartRightDeviceWaiter()
        {
            if (thread_rdw != null)
                thread_rdw.Start();
        }

        public void SendTerminateSignalToRightDeviceWaiter()
        {
            IsRDWTerminateRequested.Set(true);
        }

        /// <summary>
        /// Needs a file in state Ok and a device opened and separated by the waiter, because the
        /// updater uses gFileData, gContents, gSeparators and gHandle directly.
        /// </summary>
        public void StartFirmwareUpdater()
        {
            if (thread_fu != null)
                thread_fu.Start(FU_TIMEOUTS);
        }

        /// <summary>
        /// Overwrites the header area at WRITE_ADDRESS with SIZE_OF_TSP_HEADER zero bytes and then
        /// closes the handle, so gHandle must refer to an open device first.
        /// </summary>
        public void ResetVer()
        {
            byte[] myArray = new byte[TSPDecoding.SIZE_OF_TSP_HEADER];
            dfu.WriteData(gHandle, WRITE_ADDRESS, myArray, TSPDecoding.SIZE_OF_TSP_HEADER, 0);
            dfu.Close(ref gHandle);

        }

        //// -------------- End -------------

        private bool _IsThreadEnded(ref Thread thread)
        {
            if (thread == null)
                return true;

            // ThreadState is a set of flags, and exact equality means a thread in a combined
            // state, such as one being aborted, does not yet count as ended.
            ThreadState state = thread.ThreadState;
            return state == ThreadState.Aborted || state == ThreadState.Stopped || state == ThreadState.Unstarted;
        }

        private void _FileCheck()
        {
            // Assume that File State is NotStartedCheckingFile
            bool isFileFound = false;
            byte[] fileData = null;
            TSPHeader fileHeader = null;
            TSPHeader currHeader;
            // Version of the best file so far as three numbers, compared component by component,
            // so 1.10.0 ranks above 1.9.5.
            uint fileHeaderVerUintArrayElem1 = 0;
            uint fileHeaderVerUintArrayElem2 = 0;
            uint fileHeaderVerUintArrayElem3 = 0;

            try
            {
                CurrFileState.Set(FileState.Checking);
                DirectoryInfo directoryInfo = new DirectoryInfo(gFileDirectoryPath);
                // A readable file is a candidate only if its outer header decodes, passes the
                // container check and has an x.y.z version; any failure skips the file through the
                // empty catch.
                foreach (FileInfo fileEach in directoryInfo.GetFiles("*.tsp", System.IO.SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        byte[] tempFileData = File.ReadAllBytes(fileEach.FullName);
                        if (TSPDecoding.ExtractTSPHeaderFromFileData(tempFileData, out currHeader) == false)
                            throw new Exception("Decode failed: file length too short");
                        if (TSPDecoding.VerifyTSPValidity_Step1ContainerType(ref currHeader) == false)
                            throw new Exception("Decode failed: file couldn't pass Step1 Validity");
                        if (_MySscanf(currHeader.SwVer, '.', out uint currHeaderVerArray1, out uint currHeaderVerArray2, out uint currHeaderVerArray3) == false)
                            throw new Exception("Decode failed: version info doesn't suit the format");

                        // Keeps only a strictly newer version, so on a tie the file met first
                        // stays. Example: with 1.2.3 held, 1.2.4 replaces it, while another 1.2.3
                        // or a 1.1.9 does not.
                        if (isFileFound == false || currHeaderVerArray1 > fileHeaderVerUintArrayElem1 ||
                            (currHeaderVerArray1 == fileHeaderVerUintArrayElem1 && currHeaderVerArray2 > fileHeaderVerUintArrayElem2) ||
                            (currHeaderVerArray1 == fileHeaderVerUintArrayElem1 && currHeaderVerArray2 == fileHeaderVerUintArrayElem2 && currHeaderVerArray3 > fileHeaderVerUintArrayElem3))
                        {
                            isFileFound = true;
                            fileData = tempFileData;
                            fileHeader = currHeader;
                            fileHeaderVerUintArrayElem1 = currHeaderVerArray1;
                            fileHeaderVerUintArrayElem2 = currHeaderVerArray2;
                            fileHeaderVerUintArrayElem3 = currHeaderVerArray3;
                        }
                    }
                    catch { }
                }

                // A directory with no .tsp files and one where no file passed decoding both end
                // here as NotFound.
                if (isFileFound == false)
                    throw new Exception("No File");
            }
            catch (Exception ex)
            {
                CurrFileState.Set(FileState.NotFound);
                LastErrorReason.Set(ErrorStrings.Get(ErrorSource.FileCheck, ex.Message));
                return;
            }

            // After founding tsp file -------------------------------------------
            try
            {
                // Fixed at 2048 for every signature check here; the device's own transfer size is
                // not used.
                uint transferSize = 2048;
                if (TSPDecoding.VerifyTSPValidity_Step2(ref fileData, transferSize) == false)
                    throw new Exception("Bad File: signature not matching");
                // The globals are set before the package walk, so after a FoundButBad result they
                // hold the rejected file; only CurrFileState tells whether they are usable.
                gHeader = fileHeader;
                gFileData = fileData;
                gContents = new List<TSPContents>();

                // First Validity: containder TSP
                int iter = TSPDecoding.SIZE_OF_TSP_HEADER;
                // Walks the packages after the outer header. Example with header size H: a file of
                // H + (H+100) + (H+40) bytes gives contents at offsets H and 2H+100, and iter ends
                // equal to the length.
                while (iter < gFileData.Length)
                {
                    byte[] splitedData = gFileData.Skip(iter).ToArray();
                    if (TSPDecoding.ExtractTSPHeaderFromFileData(splitedData, out currHeader) == false)
                        throw new Exception("Bad File: package header missing");
                    int size = TSPDecoding.SIZE_OF_TSP_HEADER + (int)currHeader.SwSize;
                    // Trims the data to this package before its own checks. If a package claims
                    // more bytes than remain, either its check fails or iter overshoots and the
                    // length test below rejects the file.
                    splitedData = splitedData.Take(size).ToArray();
                    if (TSPDecoding.VerifyTSPValidity_Step1NormalType(currHeader) == false ||
                        TSPDecoding.VerifyTSPValidity_Step2(ref splitedData, transferSize) == false)
                        throw new Exception("Bad File: invalid package included");
                    gContents.Add(new TSPContents(iter, currHeader));
                    iter += size;
                }
                if (iter != gFileData.Length)
                    throw new Exception("Bad File: file length unmatching");

                // FileVersion is the outer header's version, the one later compared with the
                // device.
                CurrFileState.Set(FileState.Ok);
                FileVersion.Set(gHeader.SwVer);
            }
            catch (Exception ex)
            {
                CurrFileState.Set(FileState.FoundButBad);
                LastErrorReason.Set(ErrorStrings.Get(ErrorSource.FileCheck, ex.Message));
            }
        }

        private void _background_DeviceExistenceChecker()
        {
            long currTick = Time.Now_ms();
            long updatedTick;
            try
            {
                // ----- Checking Thread: Polling DEC -----
                while (true)
                {
                    updatedTick = Time.Now_ms();
                    // Keeps a 200 ms period: if 50 ms passed since the previous tick it sleeps 150
                    // ms, and if 200 ms or more passed it does not sleep.
                    if (updatedTick - currTick < 200)
                        Thread.Sleep((int)(200 - (updatedTick - currTick)));
                    currTick = Time.Now_ms();

                    // The terminate flag is checked after the sleep, so a stop takes effect within
                    // one period and the last reported existence stays as it was.
                    if (IsDECTerminateRequested.Get() == true)
                        break;

                    // Only presence is checked here, by matching device paths of the DFU interface
                    // class; nothing is opened.
                    CurrDevExistence.Set(_FindDevice(VID_DFU, PID_DFU, GUID_DFU) ? DevExistence.Exists : DevExistence.DoesntExist);
                }
            }
            catch (ThreadAbortException)
            {
                // During Dispose or AbortAllThreads the abort is expected and leaves the state
                // untouched; any other abort is reported.
                if (IsAbortingAllThreads.Get() == true)
                    return;
                CurrDevExistence.Set(DevExistence.NotCheckingDevice);
                LastErrorReason.Set(ErrorStrings.Get(ErrorSource.DeviceExistenceChecker, DeviceexistencecheckerErrorReason.ThreadAbortedUnexpectedly));
            }
            catch (Exception ex)
            {
                CurrDevExistence.Set(DevExistence.NotCheckingDevice);
                LastErrorReason.Set(ErrorStrings.Get(ErrorSource.DeviceExistenceChecker, ex.Message));
            }
        }

        // not just check, but also open a device if it is found
        private void _background_RightDeviceWaiter()
        {
            IntPtr hDevice;
            List<MappingSector> sectors;
            ushort maxWriteBlockSize, detachTimeout;
            MappingSector writeSector, sharedSector;
            // True when the device now present was opened by this loop, which makes the waiter
            // open a device once per appearance rather than every 200 ms.
            bool wasAppExist = false;
            long currTick;
            bool isDeviceModeChangedBehind_OpenDFULib;
            int versionComparisonResult;
            try
            {
                CurrDevState.Set(DevState.StartedCheckingDevice);
                currTick = Time.Now_ms();
                long updatedTick;

                while (true)
                {
                    updatedTick = Time.Now_ms();
                    if (updatedTick - currTick < 200)
                        Thread.Sleep((int)(200 - (updatedTick - currTick)));
                    currTick = Time.Now_ms();

                    if (IsRDWTerminateRequested.Get() == true)
                        break;

                    // Carries the previous tick's flag and clears it; it is set again below only
                    // while the device stays present, so one absent tick allows opening again.
                    isDeviceModeChangedBehind_OpenDFULib = wasAppExist;
                    wasAppExist = false;
                    // Until the existence checker has reported a device, nothing is opened.
                    if (CurrDevExistence.Get() != DevExistence.Exists)
                    {
                        // Reports NotFound once, on the first tick after an opened device
                        // disappears; later absent ticks change nothing.
                        if (isDeviceModeChangedBehind_OpenDFULib)
                            CurrDevState.Set(DevState.NotFound);
                        continue;
                    }

                    // Device Exists
                    if (isDeviceModeChangedBehind_OpenDFULib)
                    {
                        // The device was already opened on an earlier tick, so the flag is kept
                        // and neither opening nor version comparison is repeated.
                        wasAppExist = true;
                        continue;
                    }

                    // now Device Exists, while Not due to This library
                    // can say that DFU found
                    CurrDevState.Set(DevState.FoundAndOpening);
                    // Zero means no DFU interface. Invalid means more than one, or an open or
                    // validation failure whose reason is in LastOpenDFUErrorReason. Either way the
                    // flag stays false and opening is retried on the next tick.
                    hDevice = _OpenDFU(out sectors, out maxWriteBlockSize, out detachTimeout, out writeSector, out sharedSector);
                    if (hDevice == Handles.Zero || hDevice == Handles.Invalid)
                    {
                        CurrDevState.Set(DevState.OpenFailed);
                        continue;
                    }
                    CurrDevState.Set(DevState.FoundAndOpened);

                    // A device opened before it was unplugged has its old handle closed here.
                    if (gHandle != Handles.Zero && gHandle != Handles.Invalid)
                        dfu.Close(ref gHandle);
                    gHandle = hDevice;
                    gSectors = sectors;
                    // The transfer size comes from this device's functional descriptor and
                    // replaces the 2048-byte default from the constructor. The hooks added so far
                    // move from the previous instance to the new one.
                    dfu.Dispose();
                    dfu = new DFU(maxWriteBlockSize);
                    RecoverHooks();
                    gDetachTimeout = detachTimeout;
                    gWriteSector = writeSector;
                    gSharedSector = sharedSector;
                    wasAppExist = true; 

                    // Without a good file the device stays open but chunking and comparison are
                    // skipped, and they are not redone if the file becomes Ok while the device
                    // stays connected.
                    if (CurrFileState.Get() != FileState.Ok)
                    {
                        CurrDevState.Set(DevState.OkAndNotComparing);
                        continue;
                    }

                    // The chunk limit is the write sector size minus one header, because every
                    // chunk is written behind a copy of the outer header.
                    if (_SeparateContents(gContents, (int)writeSector.dwSectorSize - TSPDecoding.SIZE_OF_TSP_HEADER, out List<int> separators) == false)
                    {
                        CurrDevState.Set(DevState.SeparationFailed);
                        continue;
                    }
                    gSeparators = separators;

                    CurrDevState.Set(DevState.OkAndVersionComparing);
                    try
                    {
                        // A failed comparison ends the waiter thread entirely, unlike the other
                        // failures on this path, which retry on the next tick.
                        versionComparisonResult = _DoVersionCompare(1000);
                    }
                    catch
                    {
                        CurrDevState.Set(DevState.VersionCompareFailed);
                        LastErrorReason.Set(ErrorStrings.Get(ErrorSource.RightDeviceWaiter, RightdevicewaiterErrorReason.VersionCompareFailed));
                        return;
                    }

                    // Negative means the device is older or its header is undecodable, so an
                    // update is needed; positive also covers a file version that could not be
                    // parsed.
                    if (versionComparisonResult < 0)
                        CurrDevState.Set(DevState.UpdateNeeded);
                    else if (versionComparisonResult > 0)
                        CurrDevState.Set(DevState.UpdateNotNeeded);
                    else
                        CurrDevState.Set(DevState.AlreadyUpdatedBySameVersion);
                }
            }
            catch (ThreadAbortException)
            {
                if (IsAbortingAllThreads.Get() == true)
                    return;
                CurrDevState.Set(DevState.NotCheckingDevice);
                LastErrorReason.Set(ErrorStrings.Get(ErrorSource.RightDeviceWaiter, RightdevicewaiterErrorReason.ThreadAbortedUnexpectedly));
            }
            catch (Exception ex)
            {
                CurrDevState.Set(DevState.NotCheckingDevice);
                LastErrorReason.Set(ErrorStrings.Get(ErrorSource.RightDeviceWaiter, ex.Message));
            }
        }

        private int _DoVersionCompare(int FlushTime_ms = 1000)
        {
            // It should be called after knowing Both file and device are OK
            // if Not, throws exception
            // Also, it just check STM versus Device
            TSPDecoding.TSPHeaderRaw_ods buf = new TSPDecoding.TSPHeaderRaw_ods();
            // Reads exactly one raw header's worth of bytes from the start of the write sector,
            // where each chunk is written behind a copy of the outer header.
            byte[] myArray = new byte[Marshal.SizeOf(buf)];
            dfu.SetConfig(ref gHandle);
            Thread.Sleep(FlushTime_ms);
            dfu.ReadData(gHandle, WRITE_ADDRESS, ref myArray, (uint)Marshal.SizeOf(buf), 0);
            TSPDecoding.ExtractTSPHeaderFromFileData(myArray, out TSPHeader deviceHeader);
            DeviceVersion.Set(deviceHeader.SwVer);
            // Passes on the first user-data byte of the device header; _VersionCompare treats any
            // nonzero value as an undecodable device version.
            int versionComparisonResult = _VersionCompare(deviceHeader.SwVer, gHeader.SwVer, deviceHeader.UserData[0]);
            // Reduces the raw difference, which can be int.MinValue or int.MaxValue, to -1, 0 or
            // 1.
            if (versionComparisonResult < 0) return -1;
            if (versionComparisonResult == 0) return 0;
            return 1; // compareResult > 0
        }

        private void _background_FirmwareUpdater(object args)
        {
            FirmwareUpdateArgs fuArgs;
            FuState state = FuState.Initial;
            FirmwareupdaterErrorReason errReason = FirmwareupdaterErrorReason.NoError;

            uint flags = 0;
            // lastData_byteLength starts at -1, so the first block always allocates the read-back
            // buffer.
            int blockLength, lastData_byteLength = -1, trialIdx = 0, progress = 0, progress_prev = 0;
            int chunkIdx = 0, chunkStartIdx = 0, chunkEndIdx = 0;
            int vectorEndIdx, vectorLen = 0;
            byte[] data = null, inData = null, outData = null, headerData = null;
            byte[] mvecEndIdxData = null;

            IntPtr hDevice;
            List<MappingSector> sectors;
            ushort maxWriteBlockSize, detachTimeout;
            MappingSector writeSector, sharedSector;
            bool pingSucc;
            long ping_tickThreshold_forConn = 0, ping_tickThreshold_forTimeout = 0;
            long ping_lastTick = 0;
            long nowTick;
            sbyte ping_lastData = 0, ping_inData;
            MappingSectorEqualityComparer msComparer = new MappingSectorEqualityComparer();

            // Makes the right-device waiter stop at its next tick, so it no longer opens or closes
            // the device or replaces dfu while the update runs.
            IsRDWTerminateRequested.Set(true);

            try
            {
                // An argument that is not FirmwareUpdateArgs fails the update, with
                // ArgumentException as the recorded reason, before any device access.
                if (args is FirmwareUpdateArgs == false)
                    throw new Exception(FirmwareupdaterErrorReason.ArgumentException.ToString());
                fuArgs = (args as FirmwareUpdateArgs);

                do
                {
                    switch (state)
                    {
                        case FuState.Initial:
                            {
                                CurrUpdateState.Set(UpdateState.InProgress);
                                // Copy of the outer header, put in front of every chunk.
                                headerData = gFileData.Take(TSPDecoding.SIZE_OF_TSP_HEADER).ToArray();
                                trialIdx = 0;
                                state = FuState.TrialInit;
                            }
                            break;

                        case FuState.TrialInit:
                            // trial number should be within 3
                            if (trialIdx >= FirmwareUpdate.DOWNLOAD_RETRY_LIMIT)
                            { state = FuState.FatalError; errReason = FirmwareupdaterErrorReason.RetryLimitExceeded; }
                            else
                            {
                                // Every pass, first or retry, restarts from chunk 0 with progress
                                // reset to 0; after DOWNLOAD_RETRY_LIMIT failed verifications the
                                // update fails instead.
                                Thread.Sleep(400);
                                CurrProgress.Set(0);
                                chunkIdx = 0;
                                state = FuState.ChunkInit;
                            }
                            break;
                        case FuState.ChunkInit:
                            // Chunk settings
                            if (chunkIdx >= gSeparators.Count)
                                state = FuState.Complete;
                            else
                            {
                                // The progress target for this chunk is its share of 100. With 4
                                // chunks, the second chunk (index 1) runs from 25 to 50.
                                progress_prev = CurrProgress.Get();
                                progress = Util.Round(100.0 * (chunkIdx + 1) / gSeparators.Count);
                                // The chunk covers the contents after the previous separator up to
                                // this separator; with gSeparators [1, 4], chunk 1 spans contents
                                // 2 to 4.
                                chunkStartIdx = (chunkIdx == 0) ? 0 : gSeparators[chunkIdx - 1] + 1;
                                chunkEndIdx = gSeparators[chunkIdx];
                                int startIdx = gContents[chunkStartIdx].StartIdx;
                                // The byte range runs from the first content's offset to the next
                                // content's offset, or to the end of the file when the chunk ends
                                // with the last content.
                                int fullLength = (chunkEndIdx != gContents.Count - 1 ? gContents[chunkEndIdx + 1].StartIdx : gFileData.Length) - startIdx;
                                data = headerData.Concat(gFileData.Skip(startIdx).Take(fullLength)).ToArray();
                                // Every chunk but the last gets 0xFF in its header copy at
                                // TSP_OFFSET_USERDATA, so only the final chunk leaves the file's
                                // own header byte on the device.
                                if (chunkIdx != gSeparators.Count - 1)
                                    data[TSPDecoding.TSP_OFFSET_USERDATA] = 0xFF;
                                // Each chunk erases and rewrites the same sector at WRITE_ADDRESS,
                                // replacing the previous chunk there.
                                dfu.EraseSector(gHandle, FirmwareUpdate.WRITE_ADDRESS);
                                Thread.Sleep(200);
                                // Writing starts at the second block, with flags 1 at offset
                                // MaxWriteBlockSize; the first block, holding the header copy, is
                                // written last with flags 0.
                                flags = 1;
                                vectorLen = dfu.MaxWriteBlockSize;
                                dfu.SetAddressPointer(gHandle, FirmwareUpdate.WRITE_ADDRESS);
                                state = FuState.BlockWriteAndVerify;
                            }
                            break;
                        case FuState.BlockWriteAndVerify:
                            // Block-wise Write and Verify
                            if (vectorLen >= data.Length) // to write and verify one chunk is done
                            {
                                // Once past the end, writing wraps to offset 0 with flags 0.
                                // Example with 2048-byte blocks and 5000 bytes: blocks at 2048
                                // (flags 1) and 4096 (904 bytes, flags 2), then the block at 0
                                // with flags 0.
                                flags = 0;
                                vectorLen = 0;
                            }

                            // The last block is shortened to the bytes left; a chunk no longer
                            // than one block wraps on its first visit and is written at once with
                            // flags 0.
                            blockLength = Util.MIN(dfu.MaxWriteBlockSize, data.Length - vectorLen);
                            outData = data.Skip(vectorLen).Take(blockLength).ToArray();

                            dfu.WriteData(gHandle, FirmwareUpdate.WRITE_ADDRESS, outData, (uint)blockLength, flags);

                            // Reuses the read buffer while the block length repeats; a shorter
                            // final block or any size change allocates a new one.
                            if (lastData_byteLength != blockLength)
                            {
                                inData = new byte[blockLength];
                                lastData_byteLength = blockLength;
                            }

                            dfu.ReadData(gHandle, FirmwareUpdate.WRITE_ADDRESS, ref inData, (uint)blockLength, flags);
                            // Any mismatch abandons the whole pass: trialIdx counts it, and
                            // TrialInit restarts from chunk 0, erasing again.
                            if (outData.SequenceEqual(inData) == false)
                            {
                                state = FuState.TrialInit;
                                trialIdx++;
                            }
                            else if (flags == 0) // if program downloaded at the last time above
                            {
                                // Writing covers 80% of the chunk's progress span, and the
                                // remaining 20% is set when the device reports completion.
                                // Example: prev 0 and target 50 give 40 here.
                                CurrProgress.Set(progress_prev + Util.Round(0.8 * (progress - progress_prev)));
                                state = FuState.InternalUpdateInit;
                            }
                            else
                            {
                                flags++;
                                vectorLen += blockLength;
                                // Only blocks after the first are counted. Continuing the
                                // 5000-byte example with target 50: after the block at 2048
                                // progress is round(40*2048/5000)=16, and after the block at 4096
                                // it is round(40*2952/5000)=24.
                                CurrProgress.Set(progress_prev + Util.Round(0.8 * (progress - progress_prev) * (vectorLen - dfu.MaxWriteBlockSize) / ((double)data.Length)));
                            }
                            break;
                        case FuState.InternalUpdateInit:
                            // Mvec Settings
                            DisableHooks();
                            // Number of contents in this chunk; a chunk of contents 2 to 4 gives
                            // 3.
                            vectorEndIdx = chunkEndIdx - chunkStartIdx + 1;
                            // The 12-byte record holds the count little-endian in bytes 4 to 7;
                            // byte 8 is 1 only for the first chunk, and the other bytes stay zero.
                            // Example with count 3 for chunk 0: 00 00 00 00 03 00 00 00 01 00 00
                            // 00.
                            mvecEndIdxData = new byte[12];
                            mvecEndIdxData[4] = (byte)(vectorEndIdx & 0xFF);
                            mvecEndIdxData[5] = (byte)((vectorEndIdx >> 8) & 0xFF);
                            mvecEndIdxData[6] = (byte)((vectorEndIdx >> 16) & 0xFF);
                            mvecEndIdxData[7] = (byte)((vectorEndIdx >> 24) & 0xFF);
                            mvecEndIdxData[8] = (byte)(chunkIdx == 0 ? 1 : 0);

                            outData = mvecEndIdxData;
                            dfu.WriteData(gHandle, FirmwareUpdate.SHAREDMEM_ADDRESS, outData, (uint)outData.Length, 0);

                            // Waits the device's detach timeout plus 3000 ms before the first
                            // reconnection attempt.
                            dfu.ReturnToApp(gHandle);
                            Thread.Sleep(gDetachTimeout + 3000);

                            pingSucc = false;
                            // Two deadlines start here: ReconnectionTimeoutThreshold for the
                            // device to reappear and ProgressStopTimeoutThreshold for its progress
                            // byte to move.
                            ping_tickThreshold_forConn = Time.Now_ms() + fuArgs.ReconnectionTimeoutThreshold;
                            ping_lastTick = Time.Now_ms();
                            ping_lastData = 0; // no data available among {1, ..., 100}
                            ping_tickThreshold_forTimeout = Time.Now_ms() + fuArgs.ProgressStopTimeoutThreshold;
                            state = FuState.InternalUpdateWaiting;
                            break;

                        case FuState.InternalUpdateWaiting: // Ping!
                            // checking algorithm
                            pingSucc = false;
                            // Opening is tried unless the existence checker reports absence;
                            // NotCheckingDevice still allows a try.
                            if (CurrDevExistence.Get() != DevExistence.DoesntExist)
                            {
                                hDevice = _OpenDFU(out sectors, out maxWriteBlockSize, out detachTimeout, out writeSector, out sharedSector);
                                // A reopened device counts as the same one only if its sector map,
                                // detach timeout and both special sectors equal those captured at
                                // the first open; otherwise the new handle is closed.
                                if (hDevice != Handles.Zero && hDevice != Handles.Invalid
                                    && Enumerable.SequenceEqual(sectors, gSectors, msComparer)
                                    && detachTimeout == gDetachTimeout && msComparer.Equals(writeSector, gWriteSector) && msComparer.Equals(sharedSector, gSharedSector))
                                {
                                    // This reopening runs on every poll, and each success closes
                                    // the previous handle and takes over gHandle.
                                    dfu.Close(ref gHandle);
                                    gHandle = hDevice;
                                    pingSucc = true;
                                }
                                else if (hDevice != Handles.Zero && hDevice != Handles.Invalid)
                                    dfu.Close(ref hDevice);
                            }

                            if (pingSucc == false)
                            {
                                // The reconnection deadline is never extended, so once it passes,
                                // any poll that fails to reopen ends the wait. A silent last chunk
                                // counts as Complete with full progress, and an earlier chunk
                                // fails with ConnectionLostWhileUpdating.
                                if (Time.Now_ms() > ping_tickThreshold_forConn) // no response for a pre-set time
                                {
                                    if (chunkIdx == gSeparators.Count - 1)
                                    {
                                        CurrProgress.Set(progress);
                                        Thread.Sleep(1000);
                                        state = FuState.Complete;
                                    }
                                    else
                                    {
                                        state = FuState.FatalError;
                                        errReason = FirmwareupdaterErrorReason.ConnectionLostWhileUpdating;
                                    }
                                    break;
                                }
                            }
                            else
                            {
                                // read count
                                data = new byte[gSharedSector.dwSectorSize];
                                dfu.ReadData(gHandle, FirmwareUpdate.SHAREDMEM_ADDRESS, ref data, gSharedSector.dwSectorSize, 0);
                                // Byte 0 of the shared sector is read as signed. A value of 100 or
                                // more means the chunk is applied, and a value below 0 (any raw
                                // byte from 0x80 up) means failure. Values from 0 to 99 are
                                // progress and must not fall.
                                ping_inData = (sbyte)data[0];
                                if (ping_inData >= 100)
                                {
                                    CurrProgress.Set(progress);
                                    if (chunkIdx == gSeparators.Count - 1)
                                    {
                                        Thread.Sleep(1000);
                                        state = FuState.Complete;
                                        break;
                                    }
                                    else // Still Working
                                    {
                                        // The next chunk goes back through ChunkInit with the
                                        // hooks restored, and the write sector is erased and
                                        // rewritten for it.
                                        chunkIdx++;
                                        state = FuState.ChunkInit;
                                        RecoverHooks();
                                        break;
                                    }
                                }
                                else if (ping_inData < 0)
                                {
                                    state = FuState.FatalError;
                                    errReason = FirmwareupdaterErrorReason.InternalUpdateReturnedFail;
                                    break;
                                }
                                else
                                {
                                    if (ping_lastData > ping_inData)
                                    {
                                        state = FuState.FatalError;
                                        errReason = FirmwareupdaterErrorReason.InternalUpdateValueDecreased;
                                        break;
                                    }
                                    else if (ping_lastData < ping_inData)
                                    {
                                        ping_lastData = ping_inData;
                                        // Each increase moves the stall deadline forward; an
                                        // unchanged value past that deadline fails with
                                        // InternalUpdateValueStopped.
                                        ping_tickThreshold_forTimeout = Time.Now_ms() + fuArgs.ProgressStopTimeoutThreshold;
                                    }
                                    else
                                    {
                                        if (Time.Now_ms() > ping_tickThreshold_forTimeout)
                                        {
                                            state = FuState.FatalError;
                                            errReason = FirmwareupdaterErrorReason.InternalUpdateValueStopped;
                                            break;
                                        }
                                    }
                                }
                            }

                            nowTick = Time.Now_ms();
                            // Spaces polls about 100 ms apart; the break statements above skip
                            // this, so a state change is handled at once.
                            if (nowTick - ping_lastTick < 100)
                                Thread.Sleep((int)(100 - (nowTick - ping_lastTick)));
                            ping_lastTick = Time.Now_ms();
                            break;
                    }
                } while (state != FuState.FatalError && state != FuState.Complete);

                // FatalError becomes an exception whose message is the reason's enum name, so both
                // failures and unexpected exceptions reach the same catch.
                switch (state)
                {
                    case FuState.FatalError:
                        throw new Exception(errReason.ToString());
                    case FuState.Complete:
                        CurrUpdateState.Set(UpdateState.Complete);
                        break;
                }
            }
            catch (ThreadAbortException)
            {
                // As in the other workers, an abort during Dispose or AbortAllThreads records
                // nothing.
                if (IsAbortingAllThreads.Get() == true)
                    return;
                LastErrorReason.Set(ErrorStrings.Get(ErrorSource.FirmwareUpdater, FirmwareupdaterErrorReason.ThreadAbortedUnexpectedly));
                CurrUpdateState.Set(UpdateState.Failed);
            }
            catch (Exception ex)
            {
                // The reason is stored before the state, so a caller that sees Failed reads it.
                LastErrorReason.Set(ErrorStrings.Get(ErrorSource.FirmwareUpdater, ex.Message));
                CurrUpdateState.Set(UpdateState.Failed);
            }
            finally
            {
                // Hooks are suspended while the device applies a chunk, so however the update
                // ends they are set back, each once.
                DisableHooks();
                RecoverHooks();
            }
        }


        private bool _FindDevice(ushort VID, ushort PID, Guid GUID)
        {
            // Lowercase pattern, for example vid_0483&pid_df11 for the DFU constants, matched as a
            // substring of each interface's device path.
            string pattern = string.Format("vid_{0:x4}&pid_{1:x4}", VID, PID);
            Guid guidInterface = GUID;

            IntPtr hInfoSet = SetupDiGetClassDevs(ref guidInterface, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            try
            {
                DeviceInterfaceData oInterface = new DeviceInterfaceData();
                oInterface.Size = Marshal.SizeOf(oInterface);
                // Enumerates interfaces of the given class GUID until the call fails; the first
                // path containing the pattern returns true.
                for (int i = 0; SetupDiEnumDeviceInterfaces(hInfoSet, 0, ref guidInterface, (uint)i, ref oInterface); i++)
                {
                    if (_GetDevicePath(hInfoSet, ref oInterface).IndexOf(pattern) >= 0)
                        return true;
                }

                // ERROR_NO_MORE_ITEMS is the normal end of the list and means no match. Any other
                // error code is thrown, and for the existence checker that ends its thread.
                if (Marshal.GetLastWin32Error() != 0)
                {
                    if (ERROR_NO_MORE_ITEMS == Marshal.GetLastWin32Error())
                        return false;
                    else if (ERROR_INVALID_USER_BUFFER == Marshal.GetLastWin32Error())
                        throw new Exception("Size member of hInfoSet is not set correctly (5 for 32bit or 8 for 64bit)");
                    else
                        throw new Exception("SetupDiEnumDeviceInterfaces returned error " + Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hInfoSet);
            }
            return false;
        }

        private IntPtr _OpenDFU(out List<MappingSector> Sectors, out ushort MaxWriteBlockSize, out ushort DetachTimeout, out MappingSector WriteSector, out MappingSector SharedSector)
        {
            uint InterfaceIndex = 0;
            Guid guidInterface = GUID_DFU;
            IntPtr hInfoSet = Handles.Invalid;
            DeviceInterfaceData oInterface = new DeviceInterfaceData();
            oInterface.Size = Marshal.SizeOf(oInterface);
            string devicePathName;
            IntPtr hDevice = Handles.Zero;

            // Outputs are cleared first, so every return path, including a failure, leaves them
            // defined.
            Sectors = null;
            MaxWriteBlockSize = 0;
            DetachTimeout = 0;
            WriteSector = null;
            SharedSector = null;

            try
            {
                hInfoSet = SetupDiGetClassDevs(ref guidInterface, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
                if (hInfoSet == Handles.Invalid)
                    throw new Exception("SetupDiGetClassDevs failed: " + Marshal.GetLastWin32Error());

                // Counts interfaces of the DFU class: none returns Zero, and more than one returns
                // Invalid because the target cannot be told apart. Only a single interface is
                // opened.
                InterfaceIndex = 0;
                while (SetupDiEnumDeviceInterfaces(hInfoSet, 0, ref guidInterface, InterfaceIndex, ref oInterface)) InterfaceIndex++;

                if (InterfaceIndex == 0)
                    return Handles.Zero;
                else if (1 < InterfaceIndex)
                    return Handles.Invalid;

                // Reads interface 0 into oInterface again, because the counting loop stepped past
                // it.
                SetupDiEnumDeviceInterfaces(hInfoSet, 0, ref guidInterface, 0, ref oInterface);

                // A null device path skips opening, and hDevice stays Zero, the same result as no
                // device.
                if ((devicePathName = _GetDevicePath(hInfoSet, ref oInterface)) != null)
                {
                    if (DFU.RET_NOERROR != dfu.Open(devicePathName, out hDevice))
                        throw new Exception("STDFU_Open failed: " + Marshal.GetLastWin32Error());

                    USB_DeviceDescriptor DeviceDesc = new USB_DeviceDescriptor();
                    if (DFU.RET_NOERROR != dfu.GetDeviceDescriptor(ref hDevice, ref DeviceDesc))
                        throw new Exception("STDFU_GetDeviceDescriptor failed: " + Marshal.GetLastWin32Error());

                    // Check out functional requirements

                    uint pConfNum = 0, pNumInterfaces = 0;
                    DFU_FunctionalDescriptor FuncDesc = new DFU_FunctionalDescriptor();
                    if (DFU.RET_NOERROR != dfu.GetDFUDescriptor(ref hDevice, ref pConfNum, ref pNumInterfaces, ref FuncDesc))
                        throw new Exception("STDFU_GetDFUDescriptor failed: " + Marshal.GetLastWin32Error());

                    // The transfer size and detach timeout come from the DFU functional
                    // descriptor. The waiter sizes dfu by the first, and the updater waits the
                    // second after each return to the application.
                    MaxWriteBlockSize = FuncDesc.wTransfertSize;
                    DetachTimeout = FuncDesc.wDetachTimeout_ms;

                    // Accepted versions run from 0x011A through 0x0120 inclusive.
                    if (FuncDesc.bcdDFUVersion < 0x011A || FuncDesc.bcdDFUVersion > 0x0120)
                        throw new Exception("Bad DFU protocol version: Should be 1.1A");
                    byte bitCanDnload = (byte)(FuncDesc.bmAttributes & 0x01);
                    byte bitWillDetach = (byte)(FuncDesc.bmAttributes & 0x02);
                    byte bitManifest = (byte)(FuncDesc.bmAttributes & 0x08);
                    byte bitCanUpload = (byte)(FuncDesc.bmAttributes & 0x04);
                    // Requires bits 0x01, 0x02 and 0x08 of bmAttributes set and bit 0x04 clear.
                    if (bitCanDnload == 0 || bitWillDetach == 0 || bitManifest == 0 || bitCanUpload != 0)
                        throw new Exception("USB's DFU functional requirements are insufficient");

                    // Builds the sector map from the interface string descriptors; it throws if
                    // the write or shared sector is missing, and the catch turns that into an
                    // Invalid result.
                    Sectors = _CreateMappingFromDevice(hDevice, out WriteSector, out SharedSector);
                }
            }
            catch (Exception ex)
            {
                // Any failure after opening closes the half-opened handle, returns Invalid and
                // leaves the message in LastOpenDFUErrorReason for the UI.
                if (Handles.Zero != hDevice && Handles.Invalid != hDevice && dfu != null)
                    dfu.Close(ref hDevice);
                hDevice = Handles.Invalid;
                LastOpenDFUErrorReason.Set(ex.Message);
            }
            finally
            {
                if (Handles.Zero != hInfoSet && Handles.Invalid != hInfoSet)
                    SetupDiDestroyDeviceInfoList(hInfoSet);
            }

            return hDevice;
        }

        // Returns Device Interface Details using Device Information set reference.
        private bool _GetDeviceInfo(IntPtr hInfoSet, ref DeviceInterfaceData refIfData, out DeviceInterfaceDetailData outIfDetail)
        {
            uint regSize = 0;

            outIfDetail = new DeviceInterfaceDetailData();
            // Find the size of the buffer for details.
            if (SetupDiGetDeviceInterfaceDetail(hInfoSet, ref refIfData, IntPtr.Zero, regSize, ref regSize, IntPtr.Zero) == false)
            {
                // fill out detail size since it never changes.
                // Must set to 8 on 64bit windows.
                if (IntPtr.Size == 8)
                    outIfDetail.Size = 8;
                else if (IntPtr.Size == 4)
                    outIfDetail.Size = 4 + 1;
                else
                    throw new Exception("Operating system is neither 32 nor 64 bits!");

                // The marshalled struct must be at least the regSize bytes reported by the sizing
                // call, or the second call would have no room to fill it.
                if (Marshal.SizeOf(outIfDetail) < regSize)
                    throw new Exception("'DeviceInterfaceDetailData' struct size is too small");

                if (SetupDiGetDeviceInterfaceDetail(hInfoSet, ref refIfData, ref outIfDetail, regSize, ref regSize, IntPtr.Zero))
                    return true;
            }
            // Reached when the sizing call succeeds or the detail call fails; callers then get a
            // null path.
            return false;
        }

        private string _GetDevicePath(IntPtr hInfoSet, ref DeviceInterfaceData oInterface)
        {
            DeviceInterfaceDetailData oDetail;
            if (_GetDeviceInfo(hInfoSet, ref oInterface, out oDetail))
                return oDetail.DevicePath;
            else
                return null;
        }

        // contentsIndices is the result of the process that puts together contents and stores indices
        private bool _SeparateContents(List<TSPContents> Contents, int MaxChunkSize, out List<int> Separators)
        {
            Separators = new List<int>();
            int contentIdx = 0;
            // Groups contents greedily: contents join a chunk until the next one would push it
            // over MaxChunkSize, and the index of the last one that fit closes the chunk. Example
            // with limit 100 and sizes 40, 50, 30: the third overflows, so the separators are [1,
            // 2].
            while (contentIdx < Contents.Count)
            {
                int len = 0;
                for (; contentIdx < Contents.Count; contentIdx++)
                {
                    // Each content is its header followed by SwSize bytes of payload, as in
                    // _FileCheck.
                    int thisContentSize = TSPDecoding.SIZE_OF_TSP_HEADER + (int)Contents[contentIdx].Header.SwSize;
                    // A single content larger than the limit can never fit a chunk, so the whole
                    // separation fails and Separators is null.
                    if (thisContentSize > MaxChunkSize)
                    {
                        Separators = null;
                        return false;
                    }
                    // On overflow contentIdx is not advanced, so the content that did not fit
                    // opens the next chunk.
                    if ((len = len + thisContentSize) > MaxChunkSize)
                        break;
                }
                Separators.Add(contentIdx - 1);
            }
            // An empty content list yields no separators and true, and the updater then goes
            // straight to Complete.
            return true;
        }

        // if Not Cheched, found value is the prev found thing and str's length is lesser
        private int _ReadAndCutInt(ref string str, in int startIndex, out uint result)
        {
            int iter = startIndex;
            result = 0;
            long lResult;
            bool isHex = false;
            // A 0x or 0X prefix at startIndex switches to hex and counts toward the returned
            // length.
            if (str.Length >= 2 && str.Substring(startIndex, 2).ToLower().Equals("0x"))
            {
                isHex = true;
                iter += 2;
            }

            // Reads digits until the first non-digit. Example: "/016Kg" from index 1 gives 16,
            // leaves "Kg" and returns 3, while "/0x1F*" gives 31, leaves "*" and returns 4.
            while (iter < str.Length)
            {
                if (str[iter] >= '0' && str[iter] <= '9')
                {
                    lResult = (uint)(str[iter] - '0');
                }
                else if (isHex && str[iter] >= 'a' && str[iter] <= 'f')
                {
                    lResult = (uint)(str[iter] - 'a' + 0xA);
                }
                else if (isHex && str[iter] >= 'A' && str[iter] <= 'F')
                {
                    lResult = (uint)(str[iter] - 'A' + 0xA);
                }
                else
                    break;
                lResult = result * (isHex ? 0x10 : 0xA) + lResult;
                // A digit that would take the value past uint.MaxValue stops the read there,
                // keeping the value so far and leaving the remaining digits in str.
                if (lResult > uint.MaxValue)
                    break;

                result = (uint)lResult;
                iter++;
            }
            // str keeps only the unread tail, or becomes empty when everything was read; the
            // return value counts the characters consumed from startIndex.
            str = iter >= str.Length ? String.Empty : str.Substring(iter);
            return iter - startIndex;
        }

        private List<MappingSector> _CreateMappingFromDevice(IntPtr hDevice, out MappingSector WriteSector, out MappingSector SharedSector)
        {
            List<MappingSector> Sectors = new List<MappingSector>();
            uint status;
            uint pConfNum = 0, pNumInterfaces = 0;
            DFU_FunctionalDescriptor FuncDesc = new DFU_FunctionalDescriptor();
            USB_InterfaceDescriptor InterfaceDesc = new USB_InterfaceDescriptor();
            uint i;
            // 512-byte unmanaged buffer reused for each interface's string descriptor.
            IntPtr pString = Marshal.AllocHGlobal(512);

            WriteSector = null;
            SharedSector = null;
            if (DFU.RET_NOERROR != (status = dfu.GetDFUDescriptor(ref hDevice, ref pConfNum, ref pNumInterfaces, ref FuncDesc)))
                throw new Exception("STDFU_GetDFUDescriptor returned " + status.ToString());

            // Each DFU interface's string descriptor describes one memory region as
            // @Name/start/count*size[unit]type,.../start/...; the code below parses it into one
            // MappingSector per sector.
            for (i = 0; i < pNumInterfaces; i++)
            {
                if (DFU.RET_NOERROR != (status = dfu.GetInterfaceDescriptor(ref hDevice, 0, pConfNum, i, ref InterfaceDesc)))
                    throw new Exception("STDFU_GetInterfaceDescriptor returned " + status.ToString());

                if (InterfaceDesc.iInterface == 0)
                    throw new Exception("STDFU_GetInterfaceDescriptor bad value in iInterface");

                if (DFU.RET_NOERROR != (status = dfu.GetStringDescriptor(ref hDevice, InterfaceDesc.iInterface, pString, 512)))
                    throw new Exception("STDFU_GetStringDescriptor returned " + status.ToString());

                string StringDesc = Marshal.PtrToStringAnsi(pString);
                // A descriptor that does not start with '@' fails the whole mapping.
                if ('@' != StringDesc[0])
                    throw new Exception("STDFU_GetStringDescriptor bad value in MapDesc, i=" + i);

                MappingSector sector;
                // Name is the text between '@' and the first '/', with trailing spaces trimmed.
                string Name = StringDesc.Substring(1, StringDesc.IndexOf('/') - 1);
                Name = Name.TrimEnd(' ');
                do
                {
                    uint StartAddr, NumSectors, SectorSize, Index;
                    byte SectorType;

                    // On the first pass the string still begins with the name, so IndexOf('/')
                    // finds the slash after it; on later passes it begins with '/' itself. A start
                    // address longer than 10 characters, such as 0x followed by more than 8 hex
                    // digits, is rejected.
                    if (10 < _ReadAndCutInt(ref StringDesc, StringDesc.IndexOf('/') + 1, out StartAddr))
                        throw new Exception("Bad String Descriptor");

                    // An optional '-' followed by a number is read and discarded.
                    if (StringDesc[0] == '-')
                        if (10 < _ReadAndCutInt(ref StringDesc, 1, out _))
                            throw new Exception("Bad String Descriptor");

                    if (StringDesc[0] != '/')
                        throw new Exception("Bad String Descriptor");

                    do
                    {
                        // Each count*size group is read after skipping its leading '/' or ','.
                        // Example: "/2*128Kg" gives 2 sectors of 128*1024 bytes.
                        _ReadAndCutInt(ref StringDesc, 1, out NumSectors);

                        if (StringDesc == null || '*' != StringDesc[0])
                            throw new Exception("Bad String Descriptor");

                        _ReadAndCutInt(ref StringDesc, 1, out SectorSize);

                        // The unit k multiplies the size by 1024 and m by 1024*1024; b or no unit
                        // leaves it in bytes.
                        if ('k' == char.ToLower(StringDesc[0]))
                        {
                            SectorSize *= 1024;
                            StringDesc = StringDesc.Substring(1);
                        }
                        else if ('m' == char.ToLower(StringDesc[0]))
                        {
                            SectorSize *= 1024 * 1024;
                            StringDesc = StringDesc.Substring(1);
                        }
                        else if ('b' == char.ToLower(StringDesc[0]))
                        {
                            StringDesc = StringDesc.Substring(1);
                        }

                        if (null == StringDesc || ('a' > StringDesc[0] || StringDesc[0] > 'g') && ('A' > StringDesc[0] || StringDesc[0] > 'G'))
                            throw new Exception("Bad String Descriptor");

                        // Type letters a to g map to 1 to 7, so g sets all three low bits.
                        SectorType = (byte)(char.ToLower(StringDesc[0]) - 'a' + 1); // this is (byte)(indexOf(SectorType[i]) + 1)

                        // Sectors in a group follow one another from StartAddr. Example:
                        // "/0x08040000/2*128Kg" yields sectors at 0x08040000 and 0x08060000, both
                        // type 7, and the first becomes WriteSector.
                        for (Index = 0; Index < NumSectors; Index++) // this is more than one for-loops
                        {
                            sector = new MappingSector(Name, SectorType, StartAddr, SectorSize, Index);
                            Sectors.Add(sector);

                            if (StartAddr == WRITE_ADDRESS)
                            {
                                // The write sector needs type bits 7 (letter g), and the shared
                                // sector needs bits 5 (letter e or g).
                                if (7 != (sector.bSectorType & 7))
                                    throw new Exception("Bad Sector Attribute");
                                WriteSector = sector;
                            }
                            else if (StartAddr == SHAREDMEM_ADDRESS)
                            {
                                if (5 != (sector.bSectorType & 5))
                                    throw new Exception("Bad Sector Attribute");
                                SharedSector = sector;
                            }

                            StartAddr += SectorSize;
                        }

                        // A type letter as the last character ends the descriptor. Otherwise that
                        // letter is dropped and the next character decides: ',' continues the
                        // group list and '/' starts a new start address.
                        if (1 == StringDesc.Length)
                        {
                            StringDesc = null;
                            break;
                        }

                        StringDesc = StringDesc.Substring(1);
                    } while (StringDesc != null && ',' == StringDesc[0]);
                } while (StringDesc != null && '/' == StringDesc[0]);

                // Any other text left after the last group is rejected.
                if (StringDesc != null)
                    throw new Exception("Bad String Descriptor");
            }
            Marshal.FreeHGlobal(pString);

            // Both special sectors must appear somewhere across all of the interfaces.
            if (WriteSector == null || SharedSector == null)
                throw new Exception("Cannot Find Specific Target Sectors");

            return Sectors;
        }

        private int _VersionCompare(in string deviceVersion, in string fileVersion, in byte userData_FB = 0)
        {
            uint deviceVersionArrEle1, deviceVersionArrEle2, deviceVersionArrEle3;
            uint fileVersionArrEle1, fileVersionArrEle2, fileVersionArrEle3;
            // Any nonzero user-data byte marks the device version bad, even if it parses.
            bool fileVersionBad = !_MySscanf(fileVersion, '.', out fileVersionArrEle1, out fileVersionArrEle2, out fileVersionArrEle3);
            bool deviceVersionBad = !_MySscanf(deviceVersion, '.', out deviceVersionArrEle1, out deviceVersionArrEle2, out deviceVersionArrEle3) || userData_FB != 0;
            // Undecodable versions are also shown as UNDECODABLE_VERSION_DISPLAY through the
            // shared version strings.
            if (fileVersionBad) FileVersion.Set(UNDECODABLE_VERSION_DISPLAY);
            if (deviceVersionBad) DeviceVersion.Set(UNDECODABLE_VERSION_DISPLAY);

            // A bad file is checked first and gives int.MaxValue, so no update is suggested even
            // if the device version is bad too.
            if (fileVersionBad) return int.MaxValue; // == return 1, greater than other
            if (deviceVersionBad) return int.MinValue; // == return -1, lower than other
            // Components are compared in order, and the uint difference cast to int gives the
            // sign. Example: device 1.2.3 against file 1.3.0 gives 2 - 3, which is -1.
            if (deviceVersionArrEle1 != fileVersionArrEle1) return (int)(deviceVersionArrEle1 - fileVersionArrEle1);
            if (deviceVersionArrEle2 != fileVersionArrEle2) return (int)(deviceVersionArrEle2 - fileVersionArrEle2);
            if (deviceVersionArrEle3 != fileVersionArrEle3) return (int)(deviceVersionArrEle3 - fileVersionArrEle3);
            return 0;
        }

        private bool _MySscanf(string str, char separator, out uint target1, out uint target2, out uint target3)
        {
            try
            {
                string[] strArray = str.Split(separator);
                if (strArray.Length < 3)
                    throw new Exception("Argument Exception");
                target1 = uint.Parse(strArray[0]);
                target2 = uint.Parse(strArray[1]);
                target3 = uint.Parse(strArray[2]);
            }
            catch
            {
                target3 = target2 = target1 = 0;
                return false;
            }

            return true;
        }

    }
}
