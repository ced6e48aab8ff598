/*
 * Lists the attached devices' serial numbers through the PowerTool Automation object and closes
 * that application. It then starts one thread per serial, and each thread launches its own
 * PowerToolCmd.exe that captures into a file named after the serial. The On* handlers only print
 * event names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using PowerTool;

namespace multiPMExample {
    class Program {
        private static void OnSampleStopped() {
            Console.WriteLine("Event: Automation.SampleStopped()");
        }
        private static void OnDeviceDisconnected() {
            Console.WriteLine("Event: Automation.DeviceDisconnected()");
        }
        private static void OnUnhandledException( Exception e ) {
            Console.WriteLine("Event: Automation.UnhandledException(e.Message=\"{0}\")", e.Message);
        }
        private static void OnApplicationClosed( ExitCode exitCode ) {
            Console.WriteLine("Event: Automation.ApplicationClosed(" + exitCode + ")");
        }

        [STAThread]
        static void Main( string[] args ) {
            Automation _automation = new Automation();

            uint count = 0;
            ushort[] serialNumber_list = null;
            count = _automation.EnumerateDevices( out serialNumber_list );
            // The application is closed right after enumeration, before any command-line process
            // starts.
            _automation.CloseApplication( false, false );
            if ( 0 == count ) {
                Console.WriteLine("No device detected");
                return;
            }

            List<Thread> ppthread_list = new List<Thread>();
            foreach ( var serial in serialNumber_list ) {
                // Each loop iteration captures its own serial, so every thread receives a distinct
                // serial number.
                ppthread_list.Add( new Thread( () => {
                    StartProcess(serial);
                } ) );
            }

            foreach ( Thread thread in ppthread_list ) {
                thread.Start();
            }
        }

        private static void StartProcess(ushort serialNumber ) {
            using ( var process = new Process() ) {
                process.StartInfo = new ProcessStartInfo {
                    FileName               = @"PowerToolCmd.exe",
                    Arguments              = "/Trigger=ATA /VOUT=4.0 " + "/SaveFile=" + serialNumber + ".pt5 /SERIAL=" + serialNumber,
                    RedirectStandardOutput = false,
                    UseShellExecute        = true
                };
                // The static overload starts a new process, and the thread returns without waiting
                // for it to exit.
                Process.Start( process.StartInfo );
            }
        }
    }
}
