/*
 * Holds voltage readings as lists of string arrays, with one list for ordinary values and one for
 * logon values.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Management;

namespace HardwareMonitor
{
    public class VoltageClass
    {
        public class VoltageData
        {
            public List<string[]> voltageValue = new List<string[]>();
            public List<string[]> voltageLogonValue = new List<string[]>();

        }
    }
}
