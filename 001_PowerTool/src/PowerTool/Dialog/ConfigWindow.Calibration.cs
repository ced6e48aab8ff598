/*
 * Runs the calibration and sampling side of the configuration window. It copies user-entered
 * scales and zero offsets into float fields, sets the device output voltage, streams bulk packets
 * into the shared _Packets list and decodes them into per-channel voltage, current and ADC lists.
 * It then compares the average measured current with the current expected from a known load
 * resistor (average voltage / load × 1000) and rescales gains or zero offsets. Each calibration
 * step follows the order SetHvVout, PM_SendUSBStartPacket, GetSamples, ProcessPackets, then
 * adjustScalingValue. Reset empties every shared list between steps, so each average covers only
 * the latest step.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using MathNet.Numerics;

namespace PowerTool.Dialog;

public partial class ConfigWindow : Form
{
    /// <summary>
    /// Loads every scale, zero offset and reference/zero override textbox into its field.
    /// float.TryParse writes 0 to the field when the text is empty or not a number, so a blank box
    /// zeroes that value rather than keeping the old one. Calibrate, linearRegCalibrate and
    /// SampleLoop call this first, so later processing uses whatever the UI currently shows.
    /// </summary>
    private void updateScales()
    {
        float.TryParse(MainFineScaleTbox.Text, out _mainFineScale);
        float.TryParse(MainCoarseScaleTbox.Text, out _mainCoarseScale);
        float.TryParse(USBFineScaleTbox.Text, out _usbFineScale);
        float.TryParse(USBCoarseScaleTbox.Text, out _usbCoarseScale);
        float.TryParse(AuxFineScaleTbox.Text, out _auxFineScale);
        float.TryParse(AuxCoarseScaleTbox.Text, out _auxCoarseScale);
        float.TryParse(MainFineZeroOffsetTbox.Text, out _mainFineZeroOffset);
        float.TryParse(MainCoarseZeroOffsetTbox.Text, out _mainCoarseZeroOffset);
        float.TryParse(USBFineZeroOffsetTbox.Text, out _usbFineZeroOffset);
        float.TryParse(USBCoarseZeroOffsetTbox.Text, out _usbCoarseZeroOffset);
        float.TryParse(auxFineZeroOffsetTbox.Text, out _auxFineZeroOffset);
        float.TryParse(auxCoarseZeroOffsetTbox.Text, out _auxCoarseZeroOffset);
        float.TryParse(CoarseRefCalTbox.Text, out _mainCoarseOverrideRefCal);
        float.TryParse(CoarseZeroCalTbox.Text, out _mainCoarseOverrideCalZero);
        float.TryParse(FineRefCalTbox.Text, out _mainFineOverrideRefCal);
        float.TryParse(FineZeroCalTbox.Text, out _mainFineOverrideCalZero);
        float.TryParse(USBfineRefCalTbox.Text, out _USBFineOverrideRefCal);
        float.TryParse(USBFineZeroCalTbox.Text, out _USBFineOverrideCalZero);
        float.TryParse(USBCoarseRefCalTbox.Text, out _USBCoarseOverrideRefCal);
        float.TryParse(USBCoarseZeroCalTbox.Text, out _USBCoarseOverrideCalZero);
    }

    /// <summary>
    /// Reads one status packet and converts its raw USB and aux voltage counts. Each raw count is
    /// multiplied by 62.5 / 1,000,000. For example, a raw 80000 gives 5.0, and that becomes 10.0 on
    /// a PR3-or-later unit.
    /// </summary>
    private void voltageInit()
    {
        var zeroCalBuf = new byte[128];

        // Streaming is stopped before the single status read, which waits up to 1000 ms.
        pmapi.SendStopPacket(g_device._handle);
        ReadPacket(g_device, ref zeroCalBuf, 1000);
        g_device.NewStatusPacket(zeroCalBuf);
        _initUsbVoltage = g_device._statusPacket.usbVoltage * 62.5f / 1000000.0f;
        // The comparison relies on the HardwareRevision enum order. USB voltage is doubled from
        // PR3 onward, and aux voltage only from PR4 onward.
        if (_hardwareRevision >= HardwareRevision.PR3)
        {
            _initUsbVoltage *= 2;
        }

        _initAuxVoltage = g_device._statusPacket.auxVoltage * 62.5f / 1000000.0f;

        if (_hardwareRevision >= HardwareRevision.PR4)
        {
            _initAuxVoltage *= 2;
        }
    }

    // Clean up containers
    public void Reset()
    {
        // Empties the certificate data, every raw and processed sample list, and the list boxes
        // that show them. The calibration routines call this between voltage steps so a step's
        // averages never mix with the previous step's samples.
        _cert.clear();
        _Packets.Clear();

        _mainZeroCalFine.Clear();
        _mainRefCalFine.Clear();
        _mainZeroCalCoarse.Clear();
        _mainRefCalCoarse.Clear();
        _usbZeroCalFine.Clear();
        _usbRefCalFine.Clear();
        _usbZeroCalCoarse.Clear();
        _usbRefCalCoarse.Clear();
        _auxZeroCalFine.Clear();
        _auxRefCalFine.Clear();
        _auxZeroCalCoarse.Clear();
        _auxRefCalCoarse.Clear();

        MeasurementsLbox.Items.Clear();
        MainFineRefCalLbox.Items.Clear();

        VUSBLbox.Items.Clear();

        _USBCurrentRaw.Clear();

        AuxVoltageLbox.Items.Clear();
        AuxCurrentLbox.Items.Clear();
        _AuxADC.Clear();
        _AuxCurrent.Clear();
        AuxADCLbox.Items.Clear();

        _outRawStrings.Clear();
        PacketRawHexValuesTbox.Clear();

        _Packets.Clear();

        _mainVoltage.Clear();
        _mainCurrent.Clear();
        _USBCurrent.Clear();
        _USBVoltage.Clear();
        _usbADC.Clear();
        _mainRaw.Clear();
        _MainADC.Clear();
        // The _ignore and _ignoreCal counters restart at zero along with the lists.
        _ignore = 0;
        _ignoreCal = 0;
    }

    // get raw packet data and return total amount of bytes read
    public int ReadPacket(Device d, ref byte[] buf, int timeout)
    {
        // GetPacket fills a fixed 128-byte staging buffer. Only the part described by its first
        // byte is copied out to the caller.
        var packet = new byte[128];
        var retVal = 0;

        // A result of zero or less means no packet arrived within the timeout.
        retVal = (int)pmapi.GetPacket(d._handle, packet, (uint)timeout);

        // Any buffer the caller passed in is dropped. The caller always receives a new array or
        // null, never its own buffer refilled.
        if (buf != null)
        {
            buf = null;
        }

        if (retVal > 0)
        {
            // packet[0] is a length byte, and the copy includes that byte. If packet[0] is 14, buf
            // becomes 15 bytes long.
            buf = new byte[packet[0] + 1];
            Array.Copy(packet, buf, packet[0] + 1);
        }

        packet = null;

        // On failure buf is null and GetPacket's own return value is passed back. Callers must
        // check for a result above 0 before touching buf.
        if (retVal <= 0)
        {
            buf = null;
            return retVal;
        }

        // On success the return value is the copied length (packet[0] + 1), not GetPacket's count.
        retVal = buf.Length;

        return retVal;
    }

    // Adjust main current scaling value
    // Calculate Main current zero offset calibration values for fine and coarse mode
    private bool Calibrate()
    {
        // Scales and offsets must be refreshed from the UI before any pass, because
        // adjustScalingValue reads the fields.
        updateScales();

        g_device.SetSampleDataMeasurement(_CurrentSampleMode);

        // These defaults do not survive a failed parse. TryParse overwrites them with 0 when the
        // textbox text is invalid.
        uint sampleTime = 10;
        ushort calTime = 10;
        uint.TryParse(SampleTimeTbox.Text, out sampleTime);
        ushort.TryParse(CalTimeTbox.Text, out calTime);
        // float.Parse throws on an empty or non-numeric set-voltage box, before any device command
        // is sent.
        var setVoltage =
            float.Parse(DebugSetVoltageText.Text);

        // In fine mode the low-voltage point is the load resistance × 0.055, capped at 13. A load
        // of 100 gives 5.5, and a load of 500 gives 27.5, which is capped to 13.
        float test = 13; //lo voltage
        var testHi = 1.5f; //hi voltage
        if (_CurrentSampleMode == SampleMode.Fine)
        {
            test = Math.Min((float)(float.Parse(MainLoadResistorValue.Text) * 0.055), 13);
        }

        // On the Aux channel both the low and high passes use the entered set voltage.
        if (_voltChannel == Channel.Aux)
        {
            test = setVoltage;
            testHi = setVoltage;
        }

        // Voltages are multiplied by 2^20 (1048576) before being passed to SetHvVout. For example,
        // 13 becomes 13,631,488.
        g_device.SetHvVout((int)(test * 1048576));

        // Four passes follow. The first rescales gain at the low voltage, the second adjusts the
        // zero offset at the high voltage, and the third rescales again at the low voltage. The
        // last runs at the entered voltage with both flags off, so it only updates the readouts
        // and histogram.
        Reset();
        pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, calTime, sampleTime);
        // GetSamples returns the _Packets list itself, so this assignment keeps the same object,
        // which the next Reset empties.
        _Packets = GetSamples(sampleTime);
        ProcessPackets(_Packets);
        adjustScalingValue(_Packets, true, false);

        pmapi.SendUSBStopPacket(g_device);

        Reset();

        g_device.SetHvVout((int)(testHi * 1048576));
        pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, calTime, sampleTime);
        _Packets = GetSamples(sampleTime);
        ProcessPackets(_Packets);
        // The zero-offset step runs after the gain step, so deProcessCurrent inside it sees the
        // scale just computed.
        adjustScalingValue(_Packets, false, true);

        Reset();

        //Revalidate on low range
        g_device.SetHvVout((int)(test * 1048576));
        pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, calTime, sampleTime);
        _Packets = GetSamples(sampleTime);
        ProcessPackets(_Packets);
        adjustScalingValue(_Packets, true, false);

        Reset();
        //Expected Voltage
        g_device.SetHvVout((int)(setVoltage * 1048576));
        pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, calTime, sampleTime);
        _Packets = GetSamples(sampleTime);
        ProcessPackets(_Packets);
        adjustScalingValue(_Packets, false, false);

        // Clears the running flag and re-enables the controls. This method returns false on every
        // path.
        _running = false;
        enableControls();
        return false;
    }

    private bool linearRegCalibrate()
    {
        // Fits aux current calibration by least squares over three set voltages. It pairs every
        // aux ADC sample with the current computed from that step's average voltage and the aux
        // load resistor.
        updateScales();

        var Coarse = _CurrentSampleMode == SampleMode.Coarse;
        var setVoltage =
            float.Parse(DebugSetVoltageText.Text);

        g_device.SetSampleDataMeasurement(_CurrentSampleMode);

        // As in Calibrate, a failed TryParse replaces this default with 0.
        uint sampleTime = 5000;
        ushort calTime = 10;
        uint.TryParse(SampleTimeTbox.Text, out sampleTime);
        ushort.TryParse(CalTimeTbox.Text, out calTime);
        var measurements = new List<double>();
        var ADCvalues = new List<double>();
        // Coarse mode uses the coarse aux load and the coarse textboxes; fine mode uses the fine
        // ones. The textbox references are kept so the fit results can be written back to the
        // selected pair.
        var R = Coarse ? float.Parse(AuxCoarseLoadTbox.Text) : float.Parse(AuxFineLoadTbox.Text);
        var zeroOffset = Coarse ? auxCoarseZeroOffsetTbox : auxFineZeroOffsetTbox;
        var scalingValue = Coarse ? AuxCoarseScaleTbox : AuxFineScaleTbox;

        if (!Coarse)
            // current range is limited to measuring 55uA at the HI ranges
            Math.Min((float)(R * 0.055), 5);
        // One sampling pass runs at each of 3, 4 and 5.
        var calVoltages = new List<float> { 3f, 4.0f, 5f };
        foreach (var setVoltage1 in calVoltages)
        {
            g_device.SetHvVout((int)(setVoltage1 * 1048576)); // measurement voltage
            pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, calTime, sampleTime);
            _Packets = GetSamples(sampleTime);
            ProcessPackets(_Packets);
            pmapi.PM_SendStopPacket(g_device._handle);
            // Current for the step uses the same ×1000 scaling as adjustScalingValue. For example,
            // an average of 4.0 over a load of 2000 gives 2.0.
            double measuredCurrent = ArrayAverageFloat(_mainVoltage) / R * 1000.0f;

            // Convert the ADC values to doubles and add them in pairs with the measured current to the list
            foreach (object V in _AuxADC)
            {
                // Unboxing to short only works if each _AuxADC entry was stored as a boxed short.
                // Any other boxed type throws InvalidCastException here.
                var converted_V = (short)V * 1.0;
                ADCvalues.Add(converted_V);
                // Every ADC sample of a step gets that step's single current value, so a step with
                // more samples weighs more in the fit.
                measurements.Add(measuredCurrent); //current in uA
            }

            // The lists must be cleared before the next voltage step, or its average would include
            // this step's samples.
            Reset();
        }

        // Fit.Line takes arrays, so the two lists are copied pairwise. Index i in both arrays
        // refers to the same sample.
        var measured_adc = new double[ADCvalues.Count];
        var measured_currents = new double[measurements.Count];
        for (var i = 0; i < ADCvalues.Count; i++)
        {
            measured_adc[i] = ADCvalues[i];
            measured_currents[i] = measurements[i];
        }

        // Create a linear model (y = Ax + b) to predict the ADC value given the current
        var linfit = Fit.Line(measured_currents, measured_adc);

        // Extract the parameters from the tuple
        var offset = (int)linfit.Item1;
        // Item1 of the MathNet fit is the intercept and Item2 is the slope, with current as x and
        // ADC as y. Both are truncated toward zero. A fit of ADC = 100.7 + 49.9 × current gives an
        // offset of 100 and a scale of 49.
        var experimentalScale = (int)linfit.Item2;

        // The UI boxes are updated as well as the fields, so a later updateScales reads back the
        // same fitted values.
        zeroOffset.Text = offset.ToString();
        scalingValue.Text = experimentalScale.ToString();

        if (Coarse)
        {
            _auxCoarseZeroOffset = (int)linfit.Item1;
            _auxCoarseScale = (int)linfit.Item2;
        }
        else
        {
            _auxFineZeroOffset = (int)linfit.Item1;
            _auxFineScale = (int)linfit.Item2;
        }

        // verify the first set point
        g_device.SetHvVout((int)(3.5f * 1048576)); //HI range = 3.5 V
        // Verification sampling at 3.5 uses the new fitted scale and offset, with the gain check
        // of adjustScalingValue.
        Reset();
        pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, calTime, sampleTime);
        _Packets = GetSamples(sampleTime);
        ProcessPackets(_Packets);
        var mainValid = adjustScalingValue(_Packets, true, false);
        pmapi.SendUSBStopPacket(g_device);
        Reset();

        // verify the second point
        var LowValid = pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, calTime, sampleTime);
        // The second verification keeps the 3.5 output set for the first one, because no new
        // SetHvVout call comes before it.
        _Packets = GetSamples(sampleTime);
        ProcessPackets(_Packets);
        adjustScalingValue(_Packets, true, false);
        pmapi.SendUSBStopPacket(g_device);

        // The method reports success only if the first check passed and the second start packet
        // call returned true.
        return mainValid && LowValid;
    }

    // Compare the measured current with the expected current and adjust the scaling and zero offset values
    private bool adjustScalingValue(ArrayList Packets, bool ScaleCal, bool ZeroCal)
    {
        // Compares the average measured current with the expected current (average voltage / load
        // × 1000) for the selected channel. It fills the readout boxes and histogram, then
        // rescales the gain when ScaleCal is set and recomputes the main zero offset when ZeroCal
        // is set.
        var avgMainVoltage = 0.0f;
        var expectedLoad = 0.0f;
        var expectedCurrentMain = 0.0f;

        var Coarse = _CurrentSampleMode == SampleMode.Coarse;
        var scaling = Coarse ? _mainCoarseScale : _mainFineScale;
        // The range and zero calibration values come from the device for the current mode.
        var rangeVolt = Coarse ? (ushort)MainRefCalCoarse : (ushort)MainRefCalFine;
        var offsetVolt = Coarse ? MainZeroCalCoarse : MainZeroCalFine;
        // coarseFineZeroOffset is the user offset plus the device zero calibration, and it feeds
        // deProcessCurrent. origZeroOffset keeps the user offset alone, so the new offset stays in
        // user terms.
        var coarseFineZeroOffset = Coarse ? _mainCoarseZeroOffset : _mainFineZeroOffset;
        var origZeroOffset = coarseFineZeroOffset;
        coarseFineZeroOffset += offsetVolt;
        switch (_voltChannel)
        {
            case Channel.Main:
                avgMainVoltage = ArrayAverageFloat(_mainVoltage);
                expectedLoad = _CurrentSampleMode == SampleMode.Coarse
                    ? float.Parse(MainCoarseLoadTbox.Text)
                    : float.Parse(MainLoadResistorValue.Text);

                // For example, an average of 5.0 over a load of 1000 gives an expected 5.0.
                expectedCurrentMain = avgMainVoltage / expectedLoad * 1000.0f; // expected main current in uA
                VoltageTbox.Text = avgMainVoltage.ToString();

                createHistogram(_mainCurrent, expectedCurrentMain, histogramChart);

                ExpectedCurrentTbox.Text = expectedCurrentMain.ToString();
                CurrentTbox.Text = ArrayAverageFloat(_mainCurrent).ToString();
                MainRefCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? MainRefCalCoarse.ToString()
                    : MainRefCalFine.ToString();
                MainZeroCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? MainZeroCalCoarse.ToString()
                    : MainZeroCalFine.ToString();
                // Shows the spread of raw main samples as max − min.
                MainRawRangeTbox.Text = (Convert.ToInt32(_mainRaw.ToArray().Max()) -
                                         Convert.ToInt32(_mainRaw.ToArray().Min())).ToString();

                if (ScaleCal)
                {
                    var scalingValue = _CurrentSampleMode == SampleMode.Coarse
                        ? MainCoarseScaleTbox
                        : MainFineScaleTbox;
                    // The new gain is the old gain × expected / measured. An expected 5.0 against
                    // a measured 4.0 gives 1.25, so a scale of 1000 becomes 1250. The uint cast
                    // truncates, and a zero measured average makes the ratio infinite.
                    var ScalingAdjust = expectedCurrentMain / ArrayAverageFloat(_mainCurrent);

                    // The main branch starts from the field value.
                    var oldScale = (uint)scaling;
                    var newScale = (uint)(ScalingAdjust * oldScale);

                    scalingValue.Text = newScale.ToString();

                    if (_CurrentSampleMode == SampleMode.Coarse)
                    {
                        _mainCoarseScale = newScale;
                    }
                    else
                    {
                        _mainFineScale = newScale;
                    }
                }

                if (ZeroCal)
                {
                    rangeVolt = Coarse ? (ushort)MainRefCalCoarse : (ushort)MainRefCalFine;
                    offsetVolt = Coarse ? MainZeroCalCoarse : MainZeroCalFine;
                    var calScaling = _CurrentSampleMode == SampleMode.Coarse
                        ? MainCoarseZeroOffsetTbox
                        : MainFineZeroOffsetTbox;

                    // Both currents go through deProcessCurrent with the same scale, range and
                    // offset, so the difference reflects only the gap between the measured and
                    // expected currents. For example, adcAvg 520 against expectedAdc 500 with an
                    // original offset of 10 gives a new offset of 30.
                    var adcAvg = deProcessCurrent(Coarse, scaling, ArrayAverageFloat(_mainCurrent), rangeVolt,
                        coarseFineZeroOffset);
                    var expectedAdc = deProcessCurrent(Coarse, scaling, expectedCurrentMain, rangeVolt,
                        coarseFineZeroOffset);
                    // The cast to int truncates the fractional part of the new offset.
                    var ScalingAdjust = adcAvg - expectedAdc + origZeroOffset;

                    calScaling.Text = ((int)ScalingAdjust).ToString();

                    if (_CurrentSampleMode == SampleMode.Coarse)
                    {
                        _mainCoarseZeroOffset = (int)ScalingAdjust;
                    }
                    else
                    {
                        _mainFineZeroOffset = (int)ScalingAdjust;
                    }
                }

                break;

            // The USB branch acts on ScaleCal only. ZeroCal has no effect for this channel.
            case Channel.USB:
                avgMainVoltage = ArrayAverageFloat(_USBVoltage);
                expectedLoad = _CurrentSampleMode == SampleMode.Coarse
                    ? float.Parse(USBCoarseLoadTbox.Text)
                    : float.Parse(USBfineLoadTbox.Text);

                expectedCurrentMain = avgMainVoltage / expectedLoad * 1000.0f; // expected main current in uA
                VoltageTbox.Text = avgMainVoltage.ToString();

                createHistogram(_USBCurrent, expectedCurrentMain, histogramChart);

                ExpectedCurrentTbox.Text = expectedCurrentMain.ToString();
                CurrentTbox.Text = ArrayAverageFloat(_USBCurrent).ToString();
                MainRefCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? UsbRefCalCoarse.ToString()
                    : UsbRefCalFine.ToString();
                MainZeroCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? UsbZeroCalCoarse.ToString()
                    : UsbZeroCalFine.ToString();
                if (ScaleCal)
                {
                    var scalingValue = _CurrentSampleMode == SampleMode.Coarse
                        ? USBCoarseScaleTbox
                        : USBFineScaleTbox;
                    var ScalingAdjust = expectedCurrentMain / ArrayAverageFloat(_USBCurrent);

                    // Unlike the main branch, the old scale is parsed from the textbox. Text that
                    // is not a plain non-negative integer, such as "1250.5", makes uint.Parse
                    // throw, and nothing in this branch catches it.
                    var oldScale = uint.Parse(scalingValue.Text);
                    var newScale = (uint)(ScalingAdjust * oldScale);

                    scalingValue.Text = newScale.ToString();

                    if (_CurrentSampleMode == SampleMode.Coarse)
                    {
                        _usbCoarseScale = newScale;
                    }
                    else
                    {
                        _usbFineScale = newScale;
                    }
                }

                break;

            // Any exception in the Aux branch, including a bad load or scale text, shows the
            // negative-scale message and returns false. The Main and USB branches have no such
            // handler.
            case Channel.Aux:
                try
                {
                    // The Aux branch takes its voltage from the main voltage list, not an aux
                    // list.
                    avgMainVoltage = ArrayAverageFloat(_mainVoltage);
                    expectedLoad = _CurrentSampleMode == SampleMode.Coarse
                        ? float.Parse(AuxCoarseLoadTbox.Text)
                        : float.Parse(AuxFineLoadTbox.Text);

                    expectedCurrentMain = avgMainVoltage / expectedLoad * 1000.0f; // expected main current in uA
                    VoltageTbox.Text = avgMainVoltage.ToString();

                    createHistogram(_AuxCurrent, expectedCurrentMain, histogramChart);

                    ExpectedCurrentTbox.Text = expectedCurrentMain.ToString();
                    CurrentTbox.Text = ArrayAverageFloat(_AuxCurrent).ToString();
                    MainRefCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                        ? AuxRefCalCoarse.ToString()
                        : AuxRefCalFine.ToString();
                    MainZeroCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                        ? AuxZeroCalCoarse.ToString()
                        : AuxZeroCalFine.ToString();
                    if (ScaleCal)
                    {
                        var scalingValue = _CurrentSampleMode == SampleMode.Coarse
                            ? AuxCoarseScaleTbox
                            : AuxFineScaleTbox;
                        var ScalingAdjust = expectedCurrentMain / ArrayAverageFloat(_AuxCurrent);

                        var oldScale = uint.Parse(scalingValue.Text);
                        var newScale = (uint)(ScalingAdjust * oldScale);

                        scalingValue.Text = newScale.ToString();

                        if (_CurrentSampleMode == SampleMode.Coarse)
                        {
                            _auxCoarseScale = newScale;
                        }
                        else
                        {
                            _auxFineScale = newScale;
                        }
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(
                        "Error, found negative scale!  Try using a different resistor, or calibrating manually");
                    return false;
                }

                break;
        }

        // The method reaches true for every channel that finishes without an exception.
        return true;
    }

    /// <summary>
    /// Mirrors adjustScalingValue with three differences. The flags come from the _AutoCal and
    /// _ZeroCal fields, the zero offset is parsed from its textbox, and results go only to
    /// textboxes. The scale and offset fields stay unchanged until updateScales reads the boxes
    /// again.
    /// </summary>
    private void adjustZeroOffset()
    {
        var avgMainVoltage = 0.0f;
        var expectedLoad = 0.0f;
        var expectedCurrentMain = 0.0f;

        var Coarse = _CurrentSampleMode == SampleMode.Coarse;
        var scaling = Coarse ? _mainCoarseScale : _mainFineScale;
        var rangeVolt = Coarse ? (ushort)MainRefCalCoarse : (ushort)MainRefCalFine;
        var offsetVolt = Coarse ? MainZeroCalCoarse : MainZeroCalFine;
        // float.Parse throws if the selected zero-offset box is empty or not numeric.
        var coarseFineZeroOffset = Coarse
            ? float.Parse(MainCoarseZeroOffsetTbox.Text)
            : float.Parse(MainFineZeroOffsetTbox.Text);
        var origZeroOffset = coarseFineZeroOffset;
        coarseFineZeroOffset += offsetVolt;
        switch (_voltChannel)
        {
            case Channel.Main:
                avgMainVoltage = ArrayAverageFloat(_mainVoltage);
                expectedLoad = _CurrentSampleMode == SampleMode.Coarse
                    ? float.Parse(MainCoarseLoadTbox.Text)
                    : float.Parse(MainLoadResistorValue.Text);

                expectedCurrentMain = avgMainVoltage / expectedLoad * 1000.0f; // expected main current in uA
                VoltageTbox.Text = avgMainVoltage.ToString();

                createHistogram(_mainCurrent, expectedCurrentMain, histogramChart);

                ExpectedCurrentTbox.Text = expectedCurrentMain.ToString();
                CurrentTbox.Text = ArrayAverageFloat(_mainCurrent).ToString();
                MainRefCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? MainRefCalCoarse.ToString()
                    : MainRefCalFine.ToString();
                MainZeroCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? MainZeroCalCoarse.ToString()
                    : MainZeroCalFine.ToString();
                MainRawRangeTbox.Text = (Convert.ToInt32(_mainRaw.ToArray().Max()) -
                                         Convert.ToInt32(_mainRaw.ToArray().Min())).ToString();

                if (_AutoCal)
                {
                    var scalingValue = _CurrentSampleMode == SampleMode.Coarse
                        ? MainCoarseScaleTbox
                        : MainFineScaleTbox;
                    var ScalingAdjust = expectedCurrentMain / ArrayAverageFloat(_mainCurrent);

                    // Every branch of this method parses the old scale from the textbox, so it
                    // must hold a plain non-negative integer.
                    var oldScale = uint.Parse(scalingValue.Text);
                    var newScale = (uint)(ScalingAdjust * oldScale);

                    scalingValue.Text = newScale.ToString();
                }

                if (_ZeroCal)
                {
                    var calScaling = _CurrentSampleMode == SampleMode.Coarse
                        ? MainCoarseZeroOffsetTbox
                        : MainFineZeroOffsetTbox;

                    var adcAvg = deProcessCurrent(Coarse, scaling, ArrayAverageFloat(_mainCurrent), rangeVolt,
                        coarseFineZeroOffset);
                    var expectedAdc = deProcessCurrent(Coarse, scaling, expectedCurrentMain, rangeVolt,
                        coarseFineZeroOffset);
                    // The new offset is computed the same way as in adjustScalingValue, but it is
                    // only displayed, not stored in a field.
                    var ScalingAdjust = adcAvg - expectedAdc + origZeroOffset;

                    calScaling.Text = ((int)ScalingAdjust).ToString();
                }

                break;

            case Channel.USB:
                avgMainVoltage = ArrayAverageFloat(_USBVoltage);
                expectedLoad = _CurrentSampleMode == SampleMode.Coarse
                    ? float.Parse(USBCoarseLoadTbox.Text)
                    : float.Parse(USBfineLoadTbox.Text);

                expectedCurrentMain = avgMainVoltage / expectedLoad * 1000.0f; // expected main current in uA
                VoltageTbox.Text = avgMainVoltage.ToString();

                createHistogram(_USBCurrent, expectedCurrentMain, histogramChart);

                ExpectedCurrentTbox.Text = expectedCurrentMain.ToString();
                CurrentTbox.Text = ArrayAverageFloat(_USBCurrent).ToString();
                MainRefCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? UsbRefCalCoarse.ToString()
                    : UsbRefCalFine.ToString();
                MainZeroCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? UsbZeroCalCoarse.ToString()
                    : UsbZeroCalFine.ToString();
                if (_AutoCal)
                {
                    var scalingValue = _CurrentSampleMode == SampleMode.Coarse
                        ? USBCoarseScaleTbox
                        : USBFineScaleTbox;
                    var ScalingAdjust = expectedCurrentMain / ArrayAverageFloat(_USBCurrent);

                    var oldScale = uint.Parse(scalingValue.Text);
                    var newScale = (uint)(ScalingAdjust * oldScale);

                    scalingValue.Text = newScale.ToString();
                }

                break;

            case Channel.Aux:
                avgMainVoltage = ArrayAverageFloat(_mainVoltage);
                expectedLoad = _CurrentSampleMode == SampleMode.Coarse
                    ? float.Parse(AuxCoarseLoadTbox.Text)
                    : float.Parse(AuxFineLoadTbox.Text);

                expectedCurrentMain = avgMainVoltage / expectedLoad * 1000.0f; // expected main current in uA
                VoltageTbox.Text = avgMainVoltage.ToString();

                createHistogram(_AuxCurrent, expectedCurrentMain, histogramChart);

                ExpectedCurrentTbox.Text = expectedCurrentMain.ToString();
                CurrentTbox.Text = ArrayAverageFloat(_AuxCurrent).ToString();
                MainRefCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? AuxRefCalCoarse.ToString()
                    : AuxRefCalFine.ToString();
                MainZeroCalTbox.Text = _CurrentSampleMode == SampleMode.Coarse
                    ? AuxZeroCalCoarse.ToString()
                    : AuxZeroCalFine.ToString();
                if (_AutoCal)
                {
                    var scalingValue = _CurrentSampleMode == SampleMode.Coarse
                        ? AuxCoarseScaleTbox
                        : AuxFineScaleTbox;
                    var ScalingAdjust = expectedCurrentMain / ArrayAverageFloat(_AuxCurrent);

                    var oldScale = uint.Parse(scalingValue.Text);
                    var newScale = (uint)(ScalingAdjust * oldScale);

                    scalingValue.Text = newScale.ToString();
                }

                break;
        }
    }

    private void ProcessPackets(ArrayList Packets)
    {
        // Each element must be a byte[], or the foreach cast throws. Each packet is reordered by
        // SwizzleUSB, then decoded by processUSBPacket or processLVUSBPacket depending on
        // checkHardwareModel. Both decoders receive _setVoltage.
        foreach (byte[] packet in Packets)
        {
            var packetswizzle = SwizzleUSB(packet);
            if (g_device.checkHardwareModel)
            {
                processUSBPacket(packetswizzle, _setVoltage);
            }
            else
            {
                processLVUSBPacket(packetswizzle, _setVoltage);
            }
        }
    }

    // Main function for receiving packets from the power tool
    private bool SampleLoop()
    {
        // Starts an open-ended capture. With the HVPM protocol it hands sampling to the background
        // worker and waits for the completion signal. Otherwise it reads packets synchronously
        // until a read times out, then stops streaming either way.
        updateScales();

        uint sampleTime = 10;
        ushort calTime = 10;
        var pipeTimeout = 50;
        var packetbuf = new byte[64];

        // The three named Win32 events are auto-reset and start unsignaled. If an event with the
        // same name already exists, CreateEvent opens that event instead.
        readEventHandle[0] = Win32.CreateEvent(IntPtr.Zero, false, false, "ReadEvent0");
        readEventHandle[1] = Win32.CreateEvent(IntPtr.Zero, false, false, "ReadEvent1");
        readEventHandle[2] = Win32.CreateEvent(IntPtr.Zero, false, false, "ReadFinished");
        uint.TryParse(SampleTimeTbox.Text, out sampleTime);
        ushort.TryParse(CalTimeTbox.Text, out calTime);
        var data = new byte[64];

        g_device.SetSampleDataMeasurement(_CurrentSampleMode);


        // A count of unchecked((uint)-1), which is uint.MaxValue, puts no limit on the start
        // request. Capture length is set instead by the worker's sampleTime or by the read
        // timeout.
        pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, calTime, unchecked((uint)-1));

        if (g_device._HVPMProtcol)
        {
            //Asnyc
            if (!SampleCollectorWorker.IsBusy && !SampleCollector2.IsBusy)
            {
                // The worker starts only if both workers are idle. If either is busy, execution
                // goes straight to the stop packet without sampling.
                SampleCollectorWorker.RunWorkerAsync(sampleTime);
                // The thread blocks until the completed handler has processed the packets and
                // signals event 0.
                Win32.WaitForSingleObject(readEventHandle[0],
                    unchecked((uint)-1));
            }

            pmapi.SendStopPacket(g_device._handle);
        }
        else
        {
            // Each ReadPacket call waits at most 50 ms. The first empty or failed read ends the
            // loop.
            while (true)
                if (ReadPacket(g_device, ref packetbuf, pipeTimeout) > 0)
                {
                    ProcessPacket(packetbuf);
                    // ReadPacket allocates a new buffer on every call, so dropping the reference
                    // here loses nothing.
                    packetbuf = null;
                }
                else
                {
                    break;
                }

            pmapi.SendStopPacket(g_device._handle);
        }

        return true;
    }

    // Reset the USB pipe
    private void setupPipe()
    {
        // Pending I/O on the handle is cancelled before the pipe is aborted and flushed.
        Win32.CancelIo(g_device._handle);
        Win32.WinUsb_AbortPipe(g_device._handle, g_device._inPipe);
        Win32.WinUsb_FlushPipe(g_device._handle, g_device._inPipe);

        //Wait for some time so the pipes could be reset properly
        Thread.Sleep(20);
    }

    // Copy the packet and add it to the queue
    public void addPacketToQueue(byte[] packet)
    {
        // GetSamples clears and reuses one packet buffer on every read. Without this copy, every
        // queued entry would be the same array, holding only the last read.
        byte[] packedBytes = new byte[packet.Length];
        Array.Copy(packet, packedBytes, packet.Length);
        _Packets.Add(packedBytes);
    }

    private ArrayList GetSamples(uint maxTime)
    {
        // Reads bulk transfers until the per-packet counts reach maxTime or maxTime further reads
        // have run, then stops streaming. It returns _Packets itself, not a copy. Any later Reset,
        // GetSamples or Clear on that list empties what a caller holds.
        ArrayList Packetlocal = new ArrayList();
        _Packets.Clear();
        var packetbuf = new byte[64];
        var data = new byte[64];
        var packetCounter = 0;
        var readComplete = 0U;

        _samplingTimer.Reset();
        _samplingTimer.Start();

        // The data buffer is pinned for PM_GetBulkData and freed after the loop.
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var timeout = _samplingTimer.Elapsed.TotalMilliseconds;

        // read packet
        readComplete = pmapi.PM_GetBulkData(g_device, ref packetbuf, g_device._inPipe, 64, readComplete, handle);
        // if read success, add to queue
        if (packetbuf[3] > 0)
        {
            packetCounter += packetbuf[3];
            addPacketToQueue(packetbuf);
        }

        for (var i = 1; i <= maxTime; i++)
        {
            // clear previous data, zero outstanding reads
            Array.Clear(packetbuf, 0, packetbuf.Length);
            readComplete = 0U;

            // The check runs before each read. With maxTime 10 and 4 per transfer, the reads give
            // 4, 8 and 12, and the loop stops at i = 3 with three packets queued. With maxTime 0
            // only the first read happens.
            if (packetCounter >= maxTime) break;

            // read
            timeout = _samplingTimer.Elapsed.TotalMilliseconds;
            readComplete = pmapi.PM_GetBulkData(g_device, ref packetbuf, g_device._inPipe, 64, readComplete, handle);
            if (packetbuf[3] > 0)
            {
                packetCounter += packetbuf[3];
                addPacketToQueue(packetbuf);
            }
        }

        handle.Free();

        // Streaming is stopped here, so callers do not need to stop it after GetSamples.
        pmapi.SendUSBStopPacket(g_device);

        _samplingTimer.Stop();

        Console.WriteLine("Time taken: " + _samplingTimer.Elapsed.TotalMilliseconds);
        // Signals the ReadFinished event after the stop packet, so anything waiting on it resumes
        // only once streaming has ended.
        Win32.SetEvent(readEventHandle[2]);
        Console.WriteLine("Number of samples: " + packetCounter);

        return _Packets;
    }

    /// <summary>
    /// NoOptimization keeps the JIT from optimizing this method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoOptimization)]
    private void SampleCollectorWorker_DoWork(object sender, DoWorkEventArgs e)
    {
        ArrayList localList = new ArrayList();
        ArrayList localPacketlist = new();
        uint maxSampleTIme = 0;
        // The unboxing cast requires RunWorkerAsync to have been given a uint. SampleLoop passes
        // its uint sampleTime.
        maxSampleTIme = (uint)e.Argument;
        localPacketlist = GetSamples(maxSampleTIme);

        if (CharacterizeCB.Checked)
        {
            // With characterization on, a CSV header row starts the raw output lines.
            _outRawStrings.Add("Set Voltage, Measured Voltage, Measured Current, Expected Current, Percent Difference, +1, -1, Plus 50 uA, Minus 50 uA, ZeroCal, RefCal");

            // Both fields use Parse, so invalid text throws inside the worker.
            var startVoltage = float.Parse(RawStartTbox.Text);
            var voltageSteps = int.Parse(RawStepsTbox.Text);

            // set hv out voltage by steps
            for (var i = 0; i <= voltageSteps; i++)
            {
                // The pipe is aborted and flushed before each step, so no data from the previous
                // voltage is read.
                Win32.WinUsb_AbortPipe(g_device._handle, g_device._inPipe);
                Win32.WinUsb_FlushPipe(g_device._handle, g_device._inPipe);

                // Steps are 0.1 apart, and the step count is inclusive. A start of 1.0 with 5
                // steps visits 1.0 through 1.5, six points.
                _setVoltage = (float)(startVoltage + 0.1 * i);
                Console.WriteLine("Voltage Step " + _setVoltage);
                // The step voltage is scaled by 2^20, the same encoding SetHvVout receives
                // elsewhere.
                var vout = (float)((startVoltage + 0.1 * i) * 1048576);

                g_device.SetHvVout((int)vout);

                // get usb status
                pmapi.PM_SendUSBStartPacket(g_device, pmapi.Operation.sendStatus, 10, maxSampleTIme);

                // get observation
                localList = GetSamples(maxSampleTIme);
                Thread.Sleep(5);
                // _ignore restarts at zero for every step, before that step's packets are decoded.
                _ignore = 0;
                foreach (byte[] packet in localList)
                {
                    var swizzle = SwizzleUSB(packet);
                    if (g_device.checkHardwareModel)
                    {
                        processUSBPacket(swizzle, _setVoltage);
                    }
                    else
                    {
                        processLVUSBPacket(swizzle, _setVoltage);
                    }
                }

                // localList is the shared _Packets list returned by GetSamples, so this clear also
                // empties localPacketlist, which is the same object.
                localList.Clear();
            }
        }

        // The packet list becomes the worker result for the completed handler.
        e.Result = localPacketlist;
    }
}
