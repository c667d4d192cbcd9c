/*
 * Holds two timeout thresholds, both zero until a caller assigns them.
 */
namespace DFULibrary
{
    public class FirmwareUpdateArgs
    {
        public int ReconnectionTimeoutThreshold;
        public int ProgressStopTimeoutThreshold;

        public FirmwareUpdateArgs()
        {
            
        }
    }
}
