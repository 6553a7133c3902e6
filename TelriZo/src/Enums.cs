namespace TelriZo
{
    /// <summary>
    /// Ordered from least to most verbose: Logger compares levels with &lt;.
    /// </summary>
    public enum LoggingLevel
    {
        FATAL,
        ERROR,
        WARN,
        INFO,
        DEBUG,
        CHATTY
    }

    public enum DFUFileExtension : uint
    {
        SINGLE = 1,
        DOUBLE = 2
    }

    /// <summary>
    /// Same slots as TwoStageDFUFileExtractor.LOADER_INDEX and FWAPP_INDEX.
    /// </summary>
    public enum DevType : uint
    {
        LOAD_TYPE = 0,
        FW_TYPE = 1
    }
}

namespace TelriZo.Enums
{
    public static class TelriZoEnums
    {
        public enum AnimationType
        {
            Flashing,
            Charging,
            NotCharging
        }

        public enum DeviceState
        {
            DeviceNotDetected,
            DeviceDetected,
            DeviceFlashing
        }
    }
}
