namespace HardwareMonitor
{
    /// <summary>
    /// The mode is handed to the alert output as the relay's value: Start switches it on, Stop off.
    /// </summary>
    public enum AlertMode
    {
        Stop = 0,
        Start = 1
    }

    /// <summary>
    /// One way of raising an alert outside the program, chosen by UserSettings.AlertOutputType.
    /// </summary>
    public interface IAlertOutput
    {
        void PerformAlertOutput(uint alertMode);
    }

    public abstract class AbstractAlert
    {
        /// <summary>
        /// Must be set before PerformAlertOutput, which hands the mode to it.
        /// </summary>
        public IAlertOutput alertOutput;

        public void PerformAlertOutput(uint alertMode)
        {
            alertOutput.PerformAlertOutput(alertMode);
        }
    }
}
