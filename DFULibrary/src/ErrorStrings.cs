/*
 * Builds a readable error message for one of the library's error sources by putting the source's
 * label in front of the Reason text. Each source accepts either a free-form string or its own
 * reason enum type. Any other Reason type, a null Reason, or an unlisted ErrorSource throws
 * ArgumentException instead of producing a message.
 */
using System;

namespace DFULibrary
{
    public class ErrorStrings
    {
        /// <summary>
        /// Reason is appended by string concatenation, so an enum value contributes its name. For
        /// example, FileCheck with the string "missing" gives "FileCheck() Error: missing".
        /// </summary>
        public static string Get(ErrorSource Source, object Reason)
        {
            switch(Source)
            {
                case ErrorSource.Constructor:
                    // The type test keeps sources from mixing: a FilecheckErrorReason passed with
                    // ErrorSource.Constructor throws instead of returning a mismatched message.
                    if ((Reason is string) || (Reason is ConstructorErrorReason)) return ("Constructor Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.AddEventHandler:
                    if ((Reason is string) || (Reason is AddeventhandlerErrorReason)) return ("Add*EventHandler() Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.DisposeThis:
                    if ((Reason is string) || (Reason is DisposethisErrorReason)) return ("Dispose() Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.IsReadyToClose:
                    if((Reason is string) || (Reason is IsreadytocloseErrorReason)) return ("IsReadyToClose() Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.AbortAllThreads:
                    if ((Reason is string) || (Reason is AbortallthreadsErrorReason)) return ("AbortAllThreads() Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.GetSharedObj:
                    // GetSharedObj uses the wildcard label "Get*() Error: ", just as
                    // AddEventHandler and SendTerminateSignalTo use starred labels.
                    if ((Reason is string) || (Reason is GetsharedobjErrorReason)) return ("Get*() Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.SendTerminateSignalTo:
                    if ((Reason is string) || (Reason is SendterminatesignaltoErrorReason)) return ("SendTerminateSignalTo*() Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.FileCheck:
                    if ((Reason is string) || (Reason is FilecheckErrorReason)) return ("FileCheck() Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.DeviceExistenceChecker:
                    if ((Reason is string) || (Reason is DeviceexistencecheckerErrorReason)) return ("DeviceExistenceChecker() Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.RightDeviceWaiter:
                    if ((Reason is string) || (Reason is RightdevicewaiterErrorReason)) return ("RightDeviceWaiter() Error: " + Reason);
                    else throw new ArgumentException();
                case ErrorSource.FirmwareUpdater:
                    if ((Reason is string) || (Reason is FirmwareupdaterErrorReason)) return ("FirmwareUpdater() Error: " + Reason);
                    else throw new ArgumentException();
                // Reached for any ErrorSource value outside the listed cases, including an integer
                // cast to the enum.
                default:
                    throw new ArgumentException();
            }
        }
    }
}
