/*
 * Turns monitored readings into alerts. A controller holds the checkers, stores each new reading
 * by list position, then asks every checker to judge its reading against its alert setting. Each
 * checker keeps a grace count and flag per alert side and passes them by ref to shared base
 * methods, which count bad checks, write a log entry and send one Start when the grace count is
 * reached. When the reading recovers, the side that sent Start sends Stop. A static counter shared
 * by all checkers holds that Stop back until no other Start is unmatched.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using HardwareMonitor;
using static HardwareMonitor.Alert;

namespace HardwareMonitorService
{
    class ValueCheckerController
    {
        /// <summary>
        /// UpdateMonitorValue addresses checkers by their position here, so readings must come in
        /// the order the checkers were added.
        /// </summary>
        public List<ValueCheckerFactory> _triggerItemList = new List<ValueCheckerFactory>();

        public void AddTriggerAlert(ValueCheckerFactory triggerItem) => _triggerItemList.Add(triggerItem);

        /// <summary>
        /// The checkers go without a Stop, so the count of alerts in force starts again.
        /// </summary>
        public void ClearTriggerAlert()
        {
            _triggerItemList.Clear();
            ValueCheckerFactory._alertsInForce = 0;
        }

        /// <summary>
        /// Checkers run one after another on the caller's thread, in list order, and each may call
        /// into the alert output before the next runs.
        /// </summary>
        public void CheckValue()
        {
            foreach (ValueCheckerFactory triggerItem in _triggerItemList)
            {
                triggerItem.CheckValue();
            }
        }

        /// <summary>
        /// Only stores the reading; nothing is compared until CheckValue runs. An index outside the
        /// list throws ArgumentOutOfRangeException.
        /// </summary>
        public void UpdateMonitorValue(int index, int value) => this._triggerItemList[index]._value = value;
    }

    /// <summary>
    /// Base for all checkers: holds the setting and latest reading and provides the grace, log and
    /// Start/Stop steps that each CheckValue override calls.
    /// </summary>
    abstract class ValueCheckerFactory
    {
        public WindowsEventLogger _serviceLogger = new WindowsEventLogger("Selmeria Proactive Monitoring Service", "System", 8919);
        public AlertSetting _triggerAlert;
        /// <summary>
        /// Latest reading written by the controller; the subclass decides its meaning (a measured
        /// value, a connection state, a power status or a disk health code).
        /// </summary>
        public int _value;

        /// <summary>
        /// Starts sent and not yet stopped, over every checker. They share the one relay or
        /// program, so Stop goes out only when the last of them clears.
        /// </summary>
        internal static int _alertsInForce;

        /// <summary>
        /// Does nothing by default, so a checker that does not override it never alerts.
        /// </summary>
        public virtual void CheckValue() { }

        /// <summary>
        /// Called on every bad check. The grace count advances first, then the log is written, so a
        /// lasting fault logs on every check, during the grace period and after Start alike.
        /// </summary>
        public void DoAlertAction(ref int gracePeriod, ref bool alertFlag, IAlertLog log)
        {
            CheckGracePeriod(ref gracePeriod, ref alertFlag);
            log.StartAlertLog(_serviceLogger, _triggerAlert, _value);
        }

        /// <summary>
        /// Readies the side for its next episode. Callers send Stop before this, since resetting
        /// the flag to true erases the sign that Start was sent.
        /// </summary>
        public void NoAlertAction(ref int gracePeriod, ref bool alertFlag)
        {
            gracePeriod = 0;
            alertFlag = true;
        }

        /// <summary>
        /// Start goes out only with relay output enabled. With period alert on, e.g. threshold 3:
        /// counts 1, 2, 3, and Start on the third bad check; later checks stay at 3 and find the
        /// flag cleared. Threshold 0 starts on the first bad check, as does period alert off.
        /// </summary>
        public void CheckGracePeriod(ref int gracePeriod, ref bool alertFlag)
        {
            if (_triggerAlert.alertItemSetting.enablePeriodAlert == 1)
            {
                if (gracePeriod < _triggerAlert.alertItemSetting.periodThresholdValue)
                {
                    gracePeriod++;
                }

                if (gracePeriod == _triggerAlert.alertItemSetting.periodThresholdValue && _triggerAlert.alertItemSetting.enableRelayOutput == 1)
                {
                    CheckAlertFlag(ref alertFlag);
                }
            }
            else if (_triggerAlert.alertItemSetting.enableRelayOutput == 1)
            {
                CheckAlertFlag(ref alertFlag);
            }
        }

        /// <summary>
        /// The flag stays false after Start, so Start goes out once per episode however many bad
        /// checks follow.
        /// </summary>
        private void CheckAlertFlag(ref bool alertFlag)
        {
            if (alertFlag)
            {
                PerformAlertOutput((int)AlertMode.Start);
                alertFlag = false;
            }
        }

        /// <summary>
        /// Start always counts up and goes out. Stop goes out only when its decrement leaves zero
        /// or less: two checkers in alert give 1 then 2, the first to recover leaves 1 and returns,
        /// and the second leaves 0 and sends Stop.
        /// </summary>
        public void PerformAlertOutput(int alertMode)
        {
            if (alertMode == (int)AlertMode.Start)
            {
                Interlocked.Increment(ref _alertsInForce);
            }
            else if (alertMode == (int)AlertMode.Stop && Interlocked.Decrement(ref _alertsInForce) > 0)
            {
                return;
            }

            string FileName = string.Empty;
            string Arguments = string.Empty;
            SetupIni setupIni = new SetupIni();
            var util = new Utils();
            var configFile = new ConfigFile();

            // Output type is read again on every call, so a changed setting applies to the next
            // Start or Stop. A type other than 0, 1 or 2 sends nothing, though the counter has
            // already moved.
            dynamic configSetting = configFile.ReadJSONConfigFile();
            int alertOutputType = configSetting["UserSettings"]["AlertOutputType"];
            Alert alert = new Alert();

            switch (alertOutputType)
            {
                // run executable program by the user 
                case 0:
                    // The mode picks which INI section supplies the program path and arguments.
                    if (alertMode == (int)AlertMode.Start)
                    {
                        // read alert start setting 
                        FileName = setupIni.IniReadValue("Alert Start", "FileName", "CustomSetting.ini");
                        Arguments = setupIni.IniReadValue("Alert Start", "Arguments", "CustomSetting.ini");
                        util.ExecuteProgram(FileName, Arguments, true);
                    }
                    if (alertMode == (int)AlertMode.Stop)
                    {
                        // read alert stop setting 
                        FileName = setupIni.IniReadValue("Alert Stop", "FileName", "CustomSetting.ini");
                        Arguments = setupIni.IniReadValue("Alert Stop", "Arguments", "CustomSetting.ini");
                        util.ExecuteProgram(FileName, Arguments, true);
                    }
                    break;
                // use local digital output relay (Default)
                case 1:
                    // The relay class set here receives the mode, as an unsigned value, through
                    // Alert.PerformAlertOutput.
                    alert.alertOutput = new LocalRelayOutput();
                    alert.PerformAlertOutput((uint)alertMode);
                    break;
                // use di/os module output relay 
                case 2:
                    alert.alertOutput = new IoLogicRelayOutput();
                    alert.PerformAlertOutput((uint)alertMode);
                    break;
            }
        }
    }

    // For monitorint threshold value (Temperature, CPU Loading, etc..)
    class NormalValueChecker : ValueCheckerFactory
    {
        /// <summary>
        /// Over and below sides keep separate counts and flags, so their episodes are tracked
        /// apart, but both add to the shared count of alerts in force.
        /// </summary>
        private int overGracePeriod = 0;
        private int belowGracePeriod = 0;
        private bool overAlertFlag = true;
        private bool belowAlertFlag = true;

        private IAlertLog overThresholdLog = new OverThresholdLog();
        private IAlertLog belowThresholdLog = new BelowThresholdLog();

        public override void CheckValue()
        {
            if (this._triggerAlert.alertItemSetting.enableMaxAlert == 1)
            {
                // Strict test: a reading equal to maxThresholdValue is normal.
                if (this._value > this._triggerAlert.alertItemSetting.maxThresholdValue)
                {
                    DoAlertAction(ref overGracePeriod, ref overAlertFlag, overThresholdLog);
                }
                else
                {
                    // Stop is sent only if this side sent Start in the current episode, and goes
                    // out once no other alert is in force.
                    if (!overAlertFlag)
                    {
                        PerformAlertOutput((int)AlertMode.Stop);                        
                    }
                    NoAlertAction(ref overGracePeriod, ref overAlertFlag);
                }
            }
            else {
                // A disabled side is reset without sending Stop.
                NoAlertAction(ref overGracePeriod, ref overAlertFlag);
            }

            if (this._triggerAlert.alertItemSetting.enableMinAlert == 1)
            {
                // Strict test: a reading equal to minThresholdValue is normal.
                if (this._value < this._triggerAlert.alertItemSetting.minThresholdValue)
                {
                    DoAlertAction(ref belowGracePeriod, ref belowAlertFlag, belowThresholdLog);
                }
                else
                {
                    if (!belowAlertFlag)
                    {
                        PerformAlertOutput((int)AlertMode.Stop);
                    }
                    NoAlertAction(ref belowGracePeriod, ref belowAlertFlag);
                }
            }
            else
            {
                NoAlertAction(ref belowGracePeriod, ref belowAlertFlag);
            }           
        }
    }

    // For ping check 
    class DisconnectionChecker : ValueCheckerFactory
    {
        private int gracePeriod = 0;
        private bool alertFlag = true;
        private IAlertLog log = new DisconnectionLog();

        public override void CheckValue()
        {
            // Only the Disconnection state is bad; any other value ends the episode.
            if (this._value == (int)PublicVariable.ConnectionState.Disconnection)
            {
               DoAlertAction(ref gracePeriod, ref alertFlag, log);
            }         
            else
            {
                if (!alertFlag)
                {
                    PerformAlertOutput((int)AlertMode.Stop);                    
                }
                NoAlertAction(ref gracePeriod, ref alertFlag);
            }
        }   
    }

    // For monitor power status 
    class PowerLostChecker : ValueCheckerFactory
    {
        private int gracePeriod = 0;
        private bool alertFlag = true;
        private IAlertLog log = new PowerLostLog();

        public override void CheckValue()
        {
            // Values below Status_3 count as power lost, except None, which ends any episode like
            // normal power.
            if (this._value < (int)PublicVariable.PowerStatus.Status_3 && this._value != (int)PublicVariable.PowerStatus.None) // power lost 
            {
                DoAlertAction(ref gracePeriod, ref alertFlag, log);
            }
            else
            {
                if (!alertFlag)
                {
                    PerformAlertOutput((int)AlertMode.Stop);
                    
                }
                NoAlertAction(ref gracePeriod, ref alertFlag);
            }
        }
    }

    // For monitor disk health status
    class DiskHealthChecker : ValueCheckerFactory
    {
        private int gracePeriod = 0;
        private bool alertFlag = true;
        private IAlertLog log = new DiskHealthLog();

        public override void CheckValue()
        {
            // Any code above Healthy is treated as a disk error.
            if (this._value > (int)PublicVariable.AutoDetectSMART.Healthy) // disk error 
            {
                DoAlertAction(ref gracePeriod, ref alertFlag, log);
            }
            else
            {
                if (!alertFlag)
                {
                    PerformAlertOutput((int)AlertMode.Stop);
                    
                }
                NoAlertAction(ref gracePeriod, ref alertFlag);
            }
        }
    }

    /// <summary>
    /// Writes the event-log entry for one bad check. Each implementation writes only when enableLog
    /// is 1, and value is the reading that failed.
    /// </summary>
    interface IAlertLog {
        void StartAlertLog(WindowsEventLogger serviceLogger,AlertSetting triggerAlert, int value);
    }

    class OverThresholdLog : IAlertLog
    {
        public void StartAlertLog(WindowsEventLogger serviceLogger, AlertSetting triggerAlert, int value)
        {
            if (triggerAlert.alertItemSetting.enableLog == 1)
            {
                serviceLogger.WriteToWindowsEvent($"{triggerAlert.friendlyName} : {value} {triggerAlert.unit} over the threshold : {triggerAlert.alertItemSetting.maxThresholdValue} {triggerAlert.unit}.", EventLogEntryType.Warning);
            }
        }
    }

    class BelowThresholdLog : IAlertLog
    {
        public void StartAlertLog(WindowsEventLogger serviceLogger, AlertSetting triggerAlert, int value)
        {
            if (triggerAlert.alertItemSetting.enableLog == 1)
            {
                serviceLogger.WriteToWindowsEvent($"{triggerAlert.friendlyName} : {value} {triggerAlert.unit} below the threshold : {triggerAlert.alertItemSetting.minThresholdValue} {triggerAlert.unit}. ", EventLogEntryType.Warning);
            }
        }
    }

    class DisconnectionLog : IAlertLog
    {
        public void StartAlertLog(WindowsEventLogger serviceLogger, AlertSetting triggerAlert, int value)
        {
            if (triggerAlert.alertItemSetting.enableLog == 1)
            {
                serviceLogger.WriteToWindowsEvent($"{triggerAlert.friendlyName} network status : disconnection. ", EventLogEntryType.Warning);
            }
        }
    }

    class PowerLostLog : IAlertLog
    {
        public void StartAlertLog(WindowsEventLogger serviceLogger, AlertSetting triggerAlert, int value)
        {
            if (triggerAlert.alertItemSetting.enableLog == 1)
            {
                // Only Status_1 and Status_2 produce an entry; any other triggering value writes
                // nothing.
                if (value == (int)PublicVariable.PowerStatus.Status_1)
                {
                    serviceLogger.WriteToWindowsEvent($"Mainboard power 2 lost. ", EventLogEntryType.Warning);
                }
                else if (value == (int)PublicVariable.PowerStatus.Status_2)
                {
                    serviceLogger.WriteToWindowsEvent($"Mainboard power 1 lost. ", EventLogEntryType.Warning);
                }
            }
        }
    }

    class DiskHealthLog : IAlertLog
    {
        public void StartAlertLog(WindowsEventLogger serviceLogger, AlertSetting triggerAlert, int value)
        {
            if (triggerAlert.alertItemSetting.enableLog == 1)
            {
                serviceLogger.WriteToWindowsEvent($"Getting the disk health status error messages from disk : {triggerAlert.friendlyName}.", EventLogEntryType.Warning);
            }
        }
    }
}
