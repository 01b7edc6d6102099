using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace Selmeria.SystemManagement
{
    public class WMI
    {
        public static void GetWMIValue(string wmiClass, string wmiProperty, ref List<string> wmiValue)
        {
            // The class name is spliced into the query text, so only identifier-shaped names reach
            // it; others leave the list unchanged.
            if (wmiClass != null && !Regex.IsMatch(wmiClass, "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                return;
            }
            ManagementObjectSearcher wmiSearch = new ManagementObjectSearcher("SELECT * FROM " + wmiClass);
            foreach (ManagementObject mgrOS in wmiSearch.Get())
            {
                // Appends one entry per instance, after any existing ones.
                wmiValue.Add(mgrOS[wmiProperty].ToString());
            }
        }
    }
}
