/*
 * Reads the process arguments into the shared settings object from GlobalSetting.GetSettings(),
 * checking each value as it goes and recording each accepted switch as a bit in a local flags
 * word, then tests that word for forbidden or missing combinations. Parsing usually stops at the
 * first argument that fails, with a break, leaving an exit code in the settings and a false
 * result; a few failures let the loop go on but still end in false. Some values depend on earlier
 * ones: SAVEFILE builds its default path from the TEMPDIR and SERIAL values already parsed, so
 * those must come first on the line. The capture mask helpers convert both ways between a 16-bit
 * capture data mask and the power, current and voltage SelectField selections held in the same
 * settings object.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Globalization;

namespace PowerTool
{
    /// <summary>
    /// Holds no state of its own beyond constants; each method reads or writes the settings
    /// singleton, so calls from here change what the rest of the program sees.
    /// </summary>
    static class CmdLineParser
    {
        /// <summary>
        /// Each constant is one distinct bit; ParseCmd ORs it into its local flags when the
        /// matching switch is accepted, and the checks after the loop test these bits to learn
        /// which switches were seen together.
        /// </summary>
        const long flagRunMode      = 0x0001;
        const long flagTrigger      = 0x0002;
        const long flagTestMin      = 0x0004;
        const long flagTestMax      = 0x0008;
        const long flagLoadFile     = 0x0010;
        const long flagSaveFile     = 0x0020;
        const long flagSampling     = 0x0040;
        const long flagCaptureMask  = 0x0080;
        const long flagNoPowerBox   = 0x0100;
        const long flagSerial       = 0x0200;
        const long flagKeepPower    = 0x0400;
        const long flagVout         = 0x0800;
        const long flagTempDir      = 0x1000;
        const long flagExitCode     = 0x2000;
        


        /// <summary>
        /// Returns false when any argument or combination is rejected, with set.exitCode naming the
        /// cause and an error box already printed. It also returns true after /HELP or /EXITCODES,
        /// so callers must check for ExitCode.ExitRequested before starting work.
        /// </summary>
        public static bool ParseCmd( string[] args )
        {
            // Starts empty; a bit is added only when its switch has been accepted, so a rejected
            // value never counts as present.
            long        flags = 0L;
            bool        status = true;
            GlobalSetting   set = GlobalSetting.GetSettings();
            Device          dev = Device.Instance();
            // Shared upper bound in amperes for RUNCURRENTLIM and STARTCURRENTLIM, also printed in
            // their error text.
            const float maxCurrentValue = 15.625f;

            // Any argument, even a help request, marks the run as started from the command line.
            if (args.Length > 0)
            {
                set.bCmdLine = true;
            }
            for (int i = 0; i < args.Length; i++)
            {
                // The uppercased copy is only used to recognise the switch; most values are cut
                // from the original args[i] so file names, serial numbers and trigger codes keep
                // their case.
                string argument = args[i].ToUpper();
                if (argument[ 0 ] == '/' || argument[ 0 ] == '-')
                {
                    // Only one leading character is removed, so "/NOGUI" and "-nogui" both become
                    // "NOGUI".
                    argument = argument.Remove(0, 1);
                }
                else
                {
                    // An argument with no leading '/' or '-' is treated as a file to load. For
                    // "run.pt5" the text becomes "LOADFILE=RUN.PT5"; the LOADFILE branch then
                    // reads args[i], where IndexOf('=') is -1, so Substring(0) yields the whole
                    // original "run.pt5".
                    argument = "LOADFILE=" + argument;
                }
                // Switches are matched by prefix with StartsWith, so text after a keyword is
                // ignored and "/NOGUIX" is taken as /NOGUI. Keywords that need a value include the
                // '=' in their prefix.
                if (argument.StartsWith("NOGUI") )
                {
                    set.runMode = RunMode.NoGUI;
                    flags |= flagRunMode;
                }
                else if (argument.StartsWith("ISTART"))
                {
                    // Only sets the setting; no flag bit is kept, so no later check depends on it.
                    set.immediateStart = true;
                }
                else if (argument.StartsWith("NOEXITWAIT"))
                {
                    set.noExitWait = true;
                }
                else if (argument.StartsWith("USBPASSTHROUGH=") || argument.StartsWith("USB="))
                {
                    // The value is uppercased separately, so "/usb=on" works. An unknown mode does
                    // not break out of the loop: later arguments are still parsed, but status
                    // stays false and the method returns false with this exit code unless a later
                    // error replaces it.
                    switch (args[i].Substring(args[i].IndexOf('=') + 1).ToUpper())
                    {
                        case "AUTO":
                            set.cmdPassthroughMode = UsbPassthroughMode.Auto;
                            break;
                        case "ON":
                            set.cmdPassthroughMode = UsbPassthroughMode.On;
                            break;
                        case "OFF":
                            set.cmdPassthroughMode = UsbPassthroughMode.Off;
                            break;
                        case "TRIGGER":
                            set.cmdPassthroughMode = UsbPassthroughMode.Trigger;
                            break;
                        case "SYNC":
                            set.cmdPassthroughMode = UsbPassthroughMode.Sync;
                            break;
                        default:
                            set.exitCode = ExitCode.CommandLineSwitchError;
                            status = false;
                            Console.WriteLine("------------------------------------------------------");
                            Console.WriteLine("    USB Passthrough Mode Error!");
                            Console.WriteLine("    Mode must be AUTO, ON, OFF, TRIGGER, or SYNC");
                            Console.WriteLine("------------------------------------------------------");
                            break;
                    }
                }
                else
                {
                    if (argument.StartsWith("TRIGGER="))
                    {
                        // The code text after '=' keeps its case and is handed to the trigger code
                        // analyzer; an empty code or a null result is reported as a trigger code
                        // error.
                        set.triggerSettingCode = args[i].Substring(args[i].IndexOf('=') + 1);
                        set.triggerSettingStruct = TriggerCodeAnalyzer.CodeToTriggerSetting(set.triggerSettingCode);
                        if (set.triggerSettingCode != "" && set.triggerSettingStruct != null)
                        {
                            // The trigger bit is set only for a code that was converted, and NoGUI
                            // runs need it after the loop.
                            flags |= flagTrigger;

                            // A trigger whose start type is E also turns on immediate start, as if
                            // /ISTART had been given.
                            if(set.triggerSettingStruct.start.startType == StartType.E)
                            {
                                set.immediateStart = true;
                            }
                        }
                        else
                        {
                            set.exitCode = ExitCode.TriggerCodeAnalysisError;
                            status = false;
                            Console.WriteLine("------------------------------------------------------");
                            Console.WriteLine("    Trigger Code Error!");
                            Console.WriteLine("    Trigger code: [" + set.triggerSettingCode + "] is invalid.");
                            Console.WriteLine("    You can get help forming trigger codes via the GUI.");
                            Console.WriteLine("       Select the 'Set Capture Triggers' button, select your");
                            Console.WriteLine("       desired values, and then select the 'Code' button");
                            Console.WriteLine("       to see the formatting of the resulting trigger code.");
                            Console.WriteLine("------------------------------------------------------");
                            break;
                        }
                    }
                    else if (argument.StartsWith("TESTMINPOWER="))
                    {
                        // Parsed with '.' as the decimal separator; a malformed number throws out
                        // of ParseCmd, as nothing here catches it. TESTMINPOWER and TESTMAXPOWER
                        // may not both be given, and either needs /NOGUI.
                        set.testMinMainPower = float.Parse(args[i].Substring(args[i].IndexOf('=') + 1), CultureInfo.InvariantCulture);
                        flags |= flagTestMin;
                    }
                    else if (argument.StartsWith("TESTMAXPOWER="))
                    {
                        // Parsed the same way as TESTMINPOWER, with the same uncaught exception on
                        // bad text.
                        set.testMaxMainPower = float.Parse(args[i].Substring(args[i].IndexOf('=') + 1), CultureInfo.InvariantCulture);
                        flags |= flagTestMax;
                    }
                    else if (argument.StartsWith("LOADFILE="))
                    {
                        // The file must exist when the arguments are read; a relative name is
                        // looked up from the current directory, and a missing file stops parsing
                        // with LoadFileNotFound.
                        set.loadFileName = args[i].Substring(args[i].IndexOf('=') + 1);
                        if (File.Exists(set.loadFileName))
                        {
                            flags |= flagLoadFile;
                        }
                        else
                        {
                            set.exitCode = ExitCode.LoadFileNotFound;
                            status = false;
                            Console.WriteLine("------------------------------------------------------");
                            Console.WriteLine("    File \"" + set.loadFileName + "\" does not exist!");
                            Console.WriteLine("------------------------------------------------------");
                            break;
                        }
                    }
                    else if (argument.StartsWith("SAMPLING="))
                    {
                        // The value after '=' is never read; the software rate is copied from the
                        // hardware rate, the sampling value is fixed, and the switch is then
                        // treated as accepted.
                        Console.WriteLine("------------------------------------------------------");
                        Console.WriteLine("   Warning: SAMPLING argument ignored.");
                        Console.WriteLine("   Sampling rate fixed at 5000.");
                        Console.WriteLine("------------------------------------------------------");
                        set.swSampleRate = set.hwSampleRate;
                        set.sampling = 5000f;
                        flags |= flagSampling;
                    }
                    else if (argument.StartsWith("CAPTUREDATAMASK="))
                    {
                        // The prefix test uses the uppercased text, so both "0x" and "0X" count as
                        // hex. For "/CaptureDataMask=0x1777" the hex branch skips '=' plus the two
                        // prefix characters, parses "1777" in base 16 and stores 6007.
                        string arg = argument.Substring(argument.IndexOf('=') + 1);
                        try
                        {
                            if (arg.StartsWith("0X"))
                            {
                                set.captureDataMask = Convert.ToUInt16(args[i].Substring(args[i].IndexOf('=') + 3), 16);// hex
                            }
                            else
                            {
                                set.captureDataMask = UInt16.Parse(args[i].Substring(args[i].IndexOf('=') + 1)); // decimal
                            }
                            // The mask must contain at least one bit of set.chanMask. A valid mask
                            // is also spread into the three SelectField settings by
                            // ParseCaptureField, and continue skips the break below.
                            if ((set.captureDataMask & set.chanMask) != 0)
                            {
                                ParseCaptureField(set.captureDataMask);
                                flags |= flagCaptureMask;
                                continue;
                            }
                            else
                            {
                                set.exitCode = ExitCode.CaptureDataMaskParameterError;
                                status = false;
                                Console.WriteLine("------------------------------------------------------");
                                Console.WriteLine("    Invalid Capture Data Mask!");
                                Console.WriteLine("------------------------------------------------------");
                            }
                        }
                        catch
                        {
                            // Takes parse failures, including values too large for 16 bits such as
                            // 70000 or a five-digit hex value, and reports them the same way as a
                            // mask without channel bits.
                            set.exitCode = ExitCode.CaptureDataMaskParameterError;
                            status = false;
                            Console.WriteLine("------------------------------------------------------");
                            Console.WriteLine("    Invalid Capture Data Mask!");
                            Console.WriteLine("------------------------------------------------------");
                        }
                        // Only reached when the mask was rejected, either by the channel test or
                        // by the catch, so parsing stops there.
                        break;
                    }
                    else if (argument.StartsWith("NOHARDWARE"))
                    {
                        // NOHARDWARE together with SERIAL is rejected after the loop.
                        set.noPowerBox = true;
                        flags |= flagNoPowerBox;
                    }
                    else if (argument.StartsWith("SERIAL="))
                    {
                        // Kept as text and also used as a folder name when SAVEFILE builds its
                        // default path, so it must come before SAVEFILE to take effect there.
                        set.serialNumber = args[i].Substring(args[i].IndexOf('=') + 1);
                        flags |= flagSerial;
                    }
                    else if (argument.StartsWith("SAVEFILE="))
                    {
                        // Without the '@' mark the name goes under tempDirectory and a folder
                        // named after the serial number: with TEMPDIR=C:\tmp and SERIAL=1234
                        // already parsed, SAVEFILE=run.pt5 becomes C:\tmp\1234\run.pt5. Values
                        // given later on the line do not change this path.
                        set.saveFileName = args[i].Substring(args[i].IndexOf('=') + 1);
                        // if marked with '@' use the path as given else make path relative to tempDir
                        if ((set.saveFileName[0] == '@') || (set.saveFileName[1] == '@'))
                        {
                            // Drops only the first character, so "@C:\data\run.pt5" becomes
                            // "C:\data\run.pt5" and is used as given.
                            set.saveFileName = set.saveFileName.Substring(1);
                        }
                        else
                        {
                            // Set SaveFile to be located in temp directory
                            set.saveFileName = set.tempDirectory + "\\" + set.serialNumber.ToString() + "\\" + args[i].Substring(args[i].IndexOf('=') + 1);
                        }

                        // By default Version 4 files are saved in XML format with an extension of '.pt4'.
                        // However old PowerTool version 4.* customers may return to us not realizing that 
                        //  the new version of PowerTool 5.* does not save in XML (pt4) format.
                        // Therefore we must intercept the use of the XML extension on command line.
                        if (set.saveFileName.EndsWith("pt4"))
                        {
                            Console.WriteLine("---------------------------------------------------------------");
                            Console.WriteLine("    pt4 filemode no longer supported.  Change SAVEFILE to .pt5 ");
                            Console.WriteLine("---------------------------------------------------------------");
                            break;
                        }

                        // Set only after the name has passed the pt4 test; most NoGUI runs without
                        // this bit are rejected after the loop.
                        flags |= flagSaveFile;
                    }
                    else if (argument.StartsWith("KEEPPOWER"))
                    {
                        set.keepPower = true;
                        flags |= flagKeepPower;
                    }
                    else if (argument.StartsWith("VOUT="))
                    {
                        // Accepted range in volts, inclusive at both ends; 0 is also accepted as a
                        // separate case.
                        const float minVoutValue = 0.8f;
                        const float maxVoutValue = 13.55f;
                        // The setting is switched to Custom before the number is checked, so it
                        // stays Custom even when the value is rejected and parsing stops.
                        set.voutSetting = VoutSetting.Custom;
                        try
                        {
                            // Unlike the power switches, a malformed number here is caught and
                            // reported as a Vout error.
                            set.vout = float.Parse(args[i].Substring(args[i].IndexOf('=') + 1), CultureInfo.InvariantCulture);
                            // For example 0.8, 5 and 13.55 pass, 0 passes through the second test,
                            // and 0.5 or 14 fail and end in VoutParameterError.
                            if (((set.vout >= minVoutValue) && (set.vout <= maxVoutValue)) || (set.vout == 0.0F))
                            {
                                // An input of exactly 2.00 is stored as 2.01; every other accepted
                                // value is kept as given.
                                if (set.vout == 2.00f)
                                    set.vout = 2.01f;
                                set.startWithVout = true;
                                flags |= flagVout;
                                // continue skips the error block, which is reached only after a
                                // rejected or unparsable value.
                                continue;
                            }
                            else
                            {
                                status = false;
                            }
                        }
                        catch
                        {
                            status = false;
                        }
                        if (!status)
                        {
                            set.exitCode = ExitCode.VoutParameterError;
                            status = false;
                            Console.WriteLine("------------------------------------------------------");
                            Console.WriteLine("    Vout parameter error!");
                            Console.WriteLine("    Please input a voltage value between 0.80 and 13.55!");
                            Console.WriteLine("------------------------------------------------------");
                            break;
                        }
                    }
                    else if(argument.StartsWith("RUNCURRENTLIM="))
                    {
                        // InvariantCulture means '.' is always the decimal separator, as for the
                        // power and VOUT parsing. A parse failure is not caught.
                        set.runCurrentLim = float.Parse(args[i].Substring(args[i].IndexOf('=') + 1), CultureInfo.InvariantCulture);
                        // The accepted range is 0.01 to 15.625 A inclusive. A failure prints an
                        // error and sets a command line switch exit code.
                        if (set.runCurrentLim >= 0.01f && set.runCurrentLim <= maxCurrentValue)
                        {
                            // Do nothing
                        }
                        else
                        {
                            set.exitCode = ExitCode.CommandLineSwitchError;
                            status = false;
                            Console.WriteLine("------------------------------------------------------");
                            Console.WriteLine("    Run Current Limit parameter error!");
                            Console.WriteLine("    Please input a current value between .01 and " + maxCurrentValue);
                            Console.WriteLine("------------------------------------------------------");
                            break;
                        }
                    }
                    else if (argument.StartsWith("STARTCURRENTLIM="))
                    {
                        // This parses with InvariantCulture and has the same 0.01 to 15.625 A
                        // range and exitCode behaviour as RUNCURRENTLIM.
                        set.startCurrentLim = float.Parse(args[i].Substring(args[i].IndexOf('=') + 1), CultureInfo.InvariantCulture);
                        if (set.startCurrentLim >= 0.01f && set.startCurrentLim <= maxCurrentValue)
                        {
                            // Do nothing
                        }
                        else
                        {
                            set.exitCode = ExitCode.CommandLineSwitchError;
                            status = false;
                            Console.WriteLine("------------------------------------------------------");
                            Console.WriteLine("    Power-up Current Limit parameter error!");
                            Console.WriteLine("    Please input a current value between .01 and " + maxCurrentValue);
                            Console.WriteLine("------------------------------------------------------");
                            break;
                        }
                    }
                    else if (argument.StartsWith("BREAKFILE="))
                    {
                        // The break file name is stored without any existence check and sets no
                        // flag bit.
                        set.exitFile = args[i].Substring(args[i].IndexOf('=') + 1);
                    }
                    else if (argument.StartsWith("TEMPDIR="))
                    {
                        // The directory must already exist. It only changes SAVEFILE names parsed
                        // after it, because that path is built when SAVEFILE is read.
                        set.tempDirectory = args[i].Substring(args[i].IndexOf('=') + 1);
                        if (Directory.Exists(set.tempDirectory))
                        {
                            flags |= flagTempDir;
                        }
                        else
                        {
                            set.exitCode = ExitCode.TempDirectoryDoesNotExist;
                            status = false;
                            Console.WriteLine("------------------------------------------------------");
                            Console.WriteLine("    Directory does not exist!");
                            Console.WriteLine("------------------------------------------------------");
                            break;
                        }
                    }
                    else if (argument.StartsWith("EXITCODES"))
                    {
                        // Prints the exit code table and stops parsing; with ExitRequested set,
                        // the method returns true before the combination checks.
                        ShowExitCodes();
                        set.exitCode = ExitCode.ExitRequested;
                        break;
                    }
                    else if (argument.Equals("?") || argument.Equals("H") || argument.Equals("HELP"))
                    {
                        // Equals, not StartsWith, so only "?", "H" or "HELP" match; "/HELPME"
                        // falls through to the file test and, unless such a file exists, to the
                        // unknown-switch error.
                        Usage();
                        set.exitCode = ExitCode.ExitRequested;
                        break;
                    }
                    else if (argument.StartsWith("CONFIG"))
                    {
                        // Stops reading the remaining arguments but, unlike help, still runs the
                        // combination checks below.
                        set.isConfig = true;
                        break;
                    }
                    else if (argument.StartsWith("FACTORY")) //look for factory settings
                    {
                        // Implies config mode but, unlike CONFIG, parsing carries on with the next
                        // argument.
                        set.isFactory = true;
                        set.isConfig = true;
                    }
                    else if (File.Exists(argument))
                    {
                        set.loadFileName = argument;
                        flags |= flagLoadFile;
                    }
                    else
                    {
                        // Any other switch is an error and ends parsing; the uppercased form is
                        // printed.
                        set.exitCode = ExitCode.CommandLineSwitchError;
                        status = false;
                        Console.WriteLine("------------------------------------------------------");
                        Console.WriteLine("    Arg: " + argument + " is not a valid command line flag!");
                        Console.WriteLine("------------------------------------------------------");
                        break;
                    }
                }
            }

            // Fix for MCxxxxx-4998:  Make function return immediately
            //  when status == false. This way exitCode will already
            //  have been set and the value saved.
            if (status == false)
            {
                return (status);
            }
            // Help and exit-code requests end here with status still true, so the combination
            // checks are skipped.
            if(set.exitCode == ExitCode.ExitRequested)
            {
                return (status);
            }

            // The checks form an else-if chain, so at most one combination error is reported, in
            // this order. Giving both test limits is rejected.
            if (((flags & flagTestMin) != 0) & ((flags & flagTestMax) != 0))
            {
                set.exitCode = ExitCode.CommandLineSwitchError;
                status = false;
                Console.WriteLine("------------------------------------------------------");
                Console.WriteLine("    Command line usage Error!");
                Console.WriteLine("    You may only specify one of either /TESTMINPOWER or /TESTMAXPOWER.");
                Console.WriteLine("------------------------------------------------------");
            }
            else if ((((flags & flagTestMin) != 0) | ((flags & flagTestMax) != 0)) && ((flags & flagRunMode) == 0))
            {
                set.exitCode = ExitCode.CommandLineSwitchError;
                status = false;
                Console.WriteLine("------------------------------------------------------");
                Console.WriteLine("    Command line usage Error!");
                Console.WriteLine("    You may not specify /TESTMINPOWER or /TESTMAXPOWER unless you specify /NOGUI.");
                Console.WriteLine("------------------------------------------------------");
            }
            else if (((flags & flagNoPowerBox) != 0) & ((flags & flagSerial) != 0))
            {
                status = false;
                set.exitCode = ExitCode.CommandLineSwitchError;
                Console.WriteLine("------------------------------------------------------");
                Console.WriteLine("    Command line usage Error!");
                Console.WriteLine("    If you specify to run in view only mode (/VIEWONLY),");
                Console.WriteLine("    do not specify a serial number(/SERIAL) for a device.");
                Console.WriteLine("------------------------------------------------------");
            }
            else if (((flags & flagRunMode) == 0) && ((flags & flagLoadFile) != 0) && ((flags & flagSaveFile) != 0))
            {
                    status = false;
                    set.exitCode = ExitCode.CommandLineSwitchError;
                    Console.WriteLine("------------------------------------------------------");
                    Console.WriteLine("    Command line usage Error!");
                    Console.WriteLine("    You may not specify both /LOADFILE  and /SAVEFILE unless you specify /NOGUI.");
                    Console.WriteLine("------------------------------------------------------");
            }
            else if ( (flags & flagRunMode) != 0 )
            {
                // In NoGUI mode a trigger and a save file are required except in one case: a
                // loaded file, a power test limit and NOHARDWARE all given. For /NOGUI /LOADFILE=x
                // /TESTMINPOWER=5 /NOHARDWARE the no-load part, the no-test-limit part and the
                // hardware part are all false, so the requirements are skipped.
                if ((flags & flagLoadFile) == 0 || (((flags & flagTestMin) == 0) && ((flags & flagTestMax) == 0) || ((flags & flagNoPowerBox) == 0)))
                {
                    // The trigger is checked before the save file, so a line missing both reports
                    // only the trigger error.
                    if ( (flags & flagTrigger) == 0 )
                    {
                        status = false;
                        set.exitCode = ExitCode.TriggerCodeAnalysisError;
                        Console.WriteLine("------------------------------------------------------");
                        Console.WriteLine("    Trigger Code Error!");
                        Console.WriteLine("    You must specify a /TRIGGER when running in NoGUI (/NOGUI) mode.");
                        Console.WriteLine("------------------------------------------------------");
                    }
                    else if ((flags & flagSaveFile) == 0)
                    {
                        status = false;
                        set.exitCode = ExitCode.SaveFileError;
                        Console.WriteLine("------------------------------------------------------");
                        Console.WriteLine("    Save File Error!");
                        Console.WriteLine("    You must specify a /SAVEFILE when running in NoGUI mode.");
                        Console.WriteLine("    Make sure the filename contains an extension of '.pt5'.");
                        Console.WriteLine("------------------------------------------------------");
                    }
                }
            }

            // True here means every argument was accepted and no combination rule failed.
            return (status);
        }

        /// <summary>
        /// Prints each entry of GlobalString.ExitCodeStrings after its array index; it only writes
        /// to the console, and ParseCmd sets ExitRequested afterwards.
        /// </summary>
        public static void ShowExitCodes()
        {
            Console.WriteLine("PowerMonitor Capture Data Tool.");
            Console.WriteLine("------------------------------------------------------");
            for (int i = 0; i < GlobalString.ExitCodeStrings.Length; i++)
            {
                Console.WriteLine("    {0}  {1}", i, GlobalString.ExitCodeStrings[i]);
            }
            Console.WriteLine("------------------------------------------------------");
            Console.WriteLine("ExitCode [{0}] \"{1}\"", ExitCode.Success, ExitCode.Success.ToString());
        }

        /// <summary>
        /// Writes a fixed help text only; ParseCmd sets ExitRequested after calling it. The
        /// defaults named in the text are not applied by this parser.
        /// </summary>
        public static void Usage()
        {
            Console.WriteLine("PowerMonitor Capture Data Tool Help.");
            Console.WriteLine("------------------------------------------------------");
            Console.WriteLine("/trigger={CODE}");
            Console.WriteLine("     . When this switch is present, trigger corresponding to the {CODE}");
            Console.WriteLine("       should be used");
            Console.WriteLine("     . If CODE is invalid, the PowerTool must exit with an appropriate");
            Console.WriteLine("       error message. The error message should indicate the {CODE} can be");
            Console.WriteLine("       obtained from the GUI");
            Console.WriteLine("     . This switch is required for non-GUI operation");
            Console.WriteLine("/IStart");
            Console.WriteLine("     . This switch indicates that sampling should begin immediately");
            Console.WriteLine("/NOGUI");
            Console.WriteLine("     . When this switch is present, the PowerTool does not launch the GUI");
            Console.WriteLine("       (operates in commandline mode)");
            Console.WriteLine("/TestMinPower={power_in_mW}");
            Console.WriteLine("     . If this switch is present, the PowerTool should return a success if");
            Console.WriteLine("       average power over the entire capture buffer (whether captured or read");
            Console.WriteLine("       in via /File switch) is greater or equal to the {power_in_mW},");
            Console.WriteLine("       otherwise it should return a failure exit code (TBD). ");
            Console.WriteLine("/TestMaxPower={power_in_mW}");
            Console.WriteLine("     . This switch is mutually exclusive but analogous to /TestMinPower,");
            Console.WriteLine("       however the pass criteria is for the power to be less than or equal to");
            Console.WriteLine("       {power_in_mW}");
            Console.WriteLine("/LoadFile={filename}");
            Console.WriteLine("     . This switch makes the PowerTool load the capture file into the");
            Console.WriteLine("       buffer on start-up");
            Console.WriteLine("     . /LoadFile= switch may be omitted, if a non-switch (argument not");
            Console.WriteLine("       beginning with \"/\") is found, it is assumed to be the filename");
            Console.WriteLine("/SaveFile={filename}");
            Console.WriteLine("     . This switch specifies the capture file name to be used for the ");
            Console.WriteLine("       capture buffer.");
            Console.WriteLine("     . The filename must be specified with a .pt5 extension.");
            Console.WriteLine("     . An absolute path can be designated using @\"<full path>\" formatting");
            Console.WriteLine("     . i.e. /SAVEFILE=@\"C:Test_Results\\testData.pt5\".");
            Console.WriteLine("     . ");
            Console.WriteLine("     . This switch is required for non-GUI operation");
            Console.WriteLine("/BreakFile={path\\filename}");
            Console.WriteLine("     . This switch specifies the directory path and name of the file you want to");
            Console.WriteLine("     . use in order to break a measurement loop.");
            Console.WriteLine("     . If using a directory path surround the path with \"\" ");
            Console.WriteLine("     . i.e \"C:\\breakFile.txt\"");
            Console.WriteLine("/CaptureDataMask={value}");
            Console.WriteLine("     . This switch specifies which data to capture.");
            Console.WriteLine("     . The value may be given in decimal format, or hexadecimal if prefixed");
            Console.WriteLine("       with \"0x\"");
            Console.WriteLine("     . If this switch is not specified, the default value is 0x1777.");
            Console.WriteLine("/NoHardware");
            Console.WriteLine("     . This switch forces the PowerTool not to look for any PowerMonitor ");
            Console.WriteLine("       hardware (viewer-only mode).");
            Console.WriteLine("/Serial={serial_number}");
            Console.WriteLine("     . Forces the PowerTool to locate and connect to a specific PowerMonitor. ");
            Console.WriteLine("       If the PowerMonitor is not found,the PowerTool should return with an error");
            Console.WriteLine("/KeepPower");
            Console.WriteLine("     . This switch makes sure that main output voltage is not disabled on exit.");
            Console.WriteLine("/Vout={x.xx}");
            Console.WriteLine("     . This switch sets the main output voltage value. Default is 3.7V if not set.");
            Console.WriteLine("/StartCurrentLim={x.xx}");
            Console.WriteLine("     . This switch sets the start-up/ power-up current limit value. Default is 0.5A if not set.");
            Console.WriteLine("/RunCurrentLim={x.xx}");
            Console.WriteLine("     . This switch sets the runtime current limit value. Default is 4.6A if not set.");
            Console.WriteLine("/TempDir={path}");
            Console.WriteLine("     . This switch will force the use of {path} for temporary files");
            Console.WriteLine("/UsbPassthroughMode={AUTO|ON|OFF}");
            Console.WriteLine("     . Sets USB passthrough mode to AUTO, ON, or OFF");
            Console.WriteLine("     . Default value is AUTO");
            Console.WriteLine("/NOEXITWAIT");
            Console.WriteLine("     . Program will exit without waiting for \"Press any key...\"");
            Console.WriteLine("/ExitCodes");
            Console.WriteLine("     . This switch causes the PowerTool to display all ExitCodes and their");
            Console.WriteLine("       descriptions.PowerTool exits immediately after displaying the help.");
            Console.WriteLine("/? or /h or /help");
            Console.WriteLine("     . This switch causes PowerTool to display the help text showing all");
            Console.WriteLine("       available switches, their syntax and brief description. PowerTool exits");
            Console.WriteLine("       immediately after displaying the help.");
            Console.WriteLine("");
            Console.WriteLine("Example:");
            Console.WriteLine("POWERTOOL /NoGUI /Trigger={CODE} /SaveFile={filename}");
            Console.WriteLine("    [/Vout={x.xx}] [[/LoadFile=][drive:][path]filename]");
            Console.WriteLine("    ");
            Console.WriteLine("------------------------------------------------------");
            Console.WriteLine("ExitCode [0].");
        }

        /*
		 * Function args in use: power, current, vout
		 * 
		 */
        public static ushort ParseCaptureMask(SelectField power, SelectField current, SelectField vout, ref uint fieldCount)
        {
            // Builds a capture data mask from the three SelectField selections: each Min, Avg or
            // Max flag ORs in the settings bit for that statistic and adds one to fieldCount.
            // Channel flags in the selections are not read, so the result carries no channel bits.
            // For power Min|Avg, current None and vout Max the result is
            // fieldMinPwr|fieldAvgPwr|fieldMaxVolt with fieldCount 3.
            GlobalSetting set = GlobalSetting.GetSettings();
            ushort retval = 0;

            // The caller's count is overwritten, not added to, and ends as the number of
            // statistics selected, from 0 to 9.
            fieldCount = 0;
            if ((power & SelectField.Min) != 0)
            {
                retval |= set.fieldMinPwr;
                fieldCount++;
            }
            if ((power & SelectField.Avg) != 0)
            {
                retval |= set.fieldAvgPwr;
                fieldCount++;
            }
            if ((power & SelectField.Max) != 0)
            {
                retval |= set.fieldMaxPwr;
                fieldCount++;
            }
            if((current & SelectField.Min) != 0){
                fieldCount++;
                retval |= set.fieldMinCurr;
            }
            if((current & SelectField.Avg) != 0){
                fieldCount++;
                retval |= set.fieldAvgCurr;
            }
            if((current & SelectField.Max) != 0){
                retval |= set.fieldMaxCurr;
                fieldCount++;
            }
            if((vout & SelectField.Min) != 0){
                retval |= set.fieldMinVolt;
                fieldCount++;
            }
            if((vout & SelectField.Avg) != 0){
                retval |= set.fieldAvgVolt;
                fieldCount++;
            }
            if((vout & SelectField.Max) != 0){
                retval |= set.fieldMaxVolt;
                fieldCount++;
            }

            // Returns 0 when no statistic is selected in any of the three arguments.
            return (retval);
        }


        public static ushort ParseCaptureMask(GlobalSetting g, ref uint fieldcount)
        {
            // Reads the selections from g, but the bit values for each statistic still come from
            // the settings singleton inside the other overload.
            return (CmdLineParser.ParseCaptureMask(g.powerField, g.currentField, g.voltageField, ref fieldcount));
        }

        public static void ParseCaptureField(ushort field)
        {
            // Reverses ParseCaptureMask for the statistic bits and also maps the channel bits:
            // each quantity with at least one statistic gets the same Main, Usb and Aux flags. For
            // a mask holding fieldAvgPwr, fieldMaxCurr and chanMain, power becomes Avg|Main,
            // current Max|Main and voltage stays None.
            GlobalSetting set = GlobalSetting.GetSettings();
            // All three selections are cleared first so flags from an earlier mask never carry
            // over.
            set.powerField = SelectField.None;
            set.currentField = SelectField.None;
            set.voltageField = SelectField.None;

            if( ( field & set.fieldMinPwr )!=0 ){
                set.powerField |= SelectField.Min;
            }
            if( ( field & set.fieldAvgPwr )!=0 ){
                set.powerField |= SelectField.Avg;
            }
            if( ( field & set.fieldMaxPwr )!=0 ){
                set.powerField |= SelectField.Max;
            }
            // Channel flags are added only when a power statistic was selected, so a mask with
            // channel bits but no power statistic leaves power as None.
            if( (byte)set.powerField != 0 ){
                if((field & set.chanMain) != 0){
                    set.powerField |= SelectField.Main;
                }
                if( (field & set.chanUSB)!=0 ){
                    set.powerField |= SelectField.Usb;
                }
                if ((field & set.chanAux) != 0)
                {
                    set.powerField |= SelectField.Aux;
                }
            }
            if( ( field & set.fieldMinCurr )!=0 ){
                set.currentField |= SelectField.Min;
            }
            if((field & set.fieldAvgCurr) != 0){
                set.currentField |= SelectField.Avg;
            }
            if((field & set.fieldMaxCurr) != 0){
                set.currentField |= SelectField.Max;
            }
            // Current follows the same rule: channel flags only after a current statistic was
            // found.
            if((byte) set.currentField != 0){
                if((field & set.chanMain) != 0){
                    set.currentField |= SelectField.Main;
                }
                if((field & set.chanUSB) != 0){
                    set.currentField |= SelectField.Usb;
                }
                if ((field & set.chanAux) != 0)
                {
                    set.currentField |= SelectField.Aux;
                }
            }
            if((field & set.fieldMinVolt) != 0){
                set.voltageField |= SelectField.Min;
            }
            if((field & set.fieldAvgVolt) != 0){
                set.voltageField |= SelectField.Avg;
            }
            if((field & set.fieldMaxVolt) != 0){
                set.voltageField |= SelectField.Max;
            }

            // As for power and current, voltage only gets channel flags after a voltage statistic
            // was found.
            if ((byte)set.voltageField != 0)
            {
                if ((field & set.chanMain) != 0)
                {
                    set.voltageField |= SelectField.Main;
                }
                if ((field & set.chanUSB) != 0)
                {
                    set.voltageField |= SelectField.Usb;
                }
                if ((field & set.chanAux) != 0)
                {
                    set.voltageField |= SelectField.Aux;
                }
            }
        }
    }
}
