/*
 * Holds one channel's power test result in public fields that callers set and read directly;
 * clear() resets the record so it can be reused for another channel.
 */
using System.IO.Ports;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Management;
using System.DirectoryServices;
using MathNet.Numerics;
using System.DirectoryServices.AccountManagement;

namespace PowerTool
{
    public class certificate
    {
        public string Channelname;
        public float loadResistor;
        public float Voltage;
        public float expectedCurrent;
        public string passingRange;
        public float currentLow;
        public float currentAverage;
        public float currentHigh;
        public string pass;
        public string ChartFile;
        //result recode structure end
        public void clear()
        {
            //initial recode
            Channelname = "";
            // passingRange and pass are not reset here, so they keep their earlier values after
            // clear.
            expectedCurrent = 0;
            loadResistor = 0;
            Voltage = 0;
            currentLow = 0;
            currentAverage = 0;
            currentHigh = 0;
            ChartFile = "";
        }
    }
}
