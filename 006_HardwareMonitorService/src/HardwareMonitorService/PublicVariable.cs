namespace HardwareMonitorService
{
    /// <summary>
    /// The values the checkers compare the readings against.
    /// </summary>
    class PublicVariable
    {
        /// <summary>
        /// A network port's connectionStatus: 1 up, 0 down.
        /// </summary>
        public enum ConnectionState
        {
            Disconnection = 0
        }

        /// <summary>
        /// The mainboard's power indicator: Status_3 both supplies present, Status_1 or Status_2
        /// only one of them, None nothing reported.
        /// </summary>
        public enum PowerStatus
        {
            None = 0,
            Status_1 = 1,
            Status_2 = 2,
            Status_3 = 3
        }

        /// <summary>
        /// A disk's value is the sum of three SMART raw counts; only 0 is healthy.
        /// </summary>
        public enum AutoDetectSMART
        {
            Healthy = 0
        }
    }
}
