/*
 * Asks WMI's Win32_Printer class whether a named printer is online and what driver it uses. Each
 * method runs a WQL search, reads properties from the matching printer objects, then disposes the
 * collection and searcher before returning. No state is kept between calls.
 */
using System;
using System.Linq;
using System.Management;

namespace PortalPluginsManager.Printing
{
    public class PrintersHelper
    {
        public static bool isPrinterPluggedIn(string printerNm)
        {
            bool pluggedIn = false;
            ManagementScope scope = new ManagementScope("\\root\\cimv2");
            scope.Connect();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
            string prtPort = "";

            ManagementObjectCollection printers = searcher.Get();
            // Every printer is checked, so if several names match, the last match decides the
            // result; no match leaves false.
            foreach (ManagementObject printer in printers)
            {
                prtPort = printer["Name"].ToString().ToLower();
                if (prtPort.ToLower().Equals(printerNm.ToLower()))
                {
                    Console.WriteLine("Printer = " + printer["Name"]);

                    // WorkOffline is compared as text, so only a value that renders as "true"
                    // counts as offline.
                    if (printer["WorkOffline"].ToString().ToLower().Equals("true"))
                    {
                        // printer is not hooked up
                        pluggedIn = false;
                    }
                    else
                    {
                        // printer is working
                        pluggedIn = true;
                    }
                }
            }
            printers.Dispose();
            searcher.Dispose();
            return pluggedIn;
        }
        

        public static string GetDriverName(string strPrinterName)
        {
            string strReturn = string.Empty;
            // you need to escape the "\" with "\\" for WMI
            if (strPrinterName.Contains(@"\")) strPrinterName = strPrinterName.Replace(@"\", @"\\");
            // Backslashes are doubled before quotes are escaped, because the other order would
            // double the backslash added before each quote. Example: O'Neil\Lab becomes
            // O\'Neil\\Lab.
            if (strPrinterName.Contains(@"'")) strPrinterName = strPrinterName.Replace(@"'", @"\'");
            string strQuery = string.Format("Select * FROM Win32_Printer Where Name = '{0}'", strPrinterName);
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(strQuery);

            ManagementObjectCollection oCollection = oSearcher.Get();
            // Only the first match is read; with no match, the empty string is returned.
            foreach (ManagementObject oItem in oCollection)
            {
                strReturn = oItem.Properties["DriverName"].Value.ToString();
                break;
            }
            oCollection.Dispose();
            oSearcher.Dispose();
            // return the driver name
            return strReturn;
        }
    }
}
