/*
 * Queries all instances of one WMI class and appends a named property's value from each instance
 * to a caller-supplied list.
 */
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace Selmeria.SystemManagement
{
    public class WMI
    {
        public static void GetWMIValue(string wmiClass, string wmiProperty, ref List<string> wmiValue)
        {
            // A non-null class name that is not a single identifier (letters, digits, underscores,
            // no leading digit) returns early with the list unchanged.
            if (wmiClass != null && !Regex.IsMatch(wmiClass, "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                return;
            }
            // Both the searcher and the result collection are disposed once enumeration ends.
            using (ManagementObjectSearcher wmiSearch = new ManagementObjectSearcher("SELECT * FROM " + wmiClass))
            using (ManagementObjectCollection wmiResults = wmiSearch.Get())
            {
                foreach (ManagementObject mgrOS in wmiResults)
                {
                    // Appends one entry per instance, after any existing ones; a null value
                    // appends an empty string.
                    wmiValue.Add(System.Convert.ToString(mgrOS[wmiProperty]));
                }
            }
        }
    }
}
