/*
 * Decides when a data capture starts or stops by passing each incoming point through a trigger
 * object. Each subclass implements IsOK with one rule: a fixed flag, a count of marked points, a
 * field-value test, a sample count or elapsed time. In the rule-based subclasses, once the rule
 * fires the flag stays set for later points. Before checking its rule, every subclass hands the
 * point to the shared ProcessConditionBuffer, which keeps a rolling pre-trigger window or counts
 * down delay and after-trigger samples. Callers read CaptureState to learn when that extra work is
 * done, and call AddBufferBeforeTrigger to move the window out.
 */
using System;

namespace PowerTool
{
    public abstract class Trgg
    {
        protected bool bFlag;
        public bool CurState
        {
            set { bFlag = value; }
            get { return bFlag; }
        }
        /// <summary>
        /// True means no pre, delay or after work is pending. Any of the three sample setters
        /// clears it, and it is set again when that work finishes.
        /// </summary>
        protected bool bCapture = true;
        public bool CaptureState
        {
            get { return bCapture; }
        }

        protected Trgg()
        {
        }

        /// <summary>
        /// Called once per point. The marker argument is only consulted by TrggMarker.
        /// </summary>
        public abstract bool IsOK(newDataFilePoint dfp, bool marker);

        protected int samplesBefore;
        protected int samplesDelay;
        protected int samplesAfter;
        public newDataFileBuffer newBuffer;

        public int SamplesBefore
        {
            get { return samplesBefore; }
            set { samplesBefore = value; bCapture = false; }
        }
        public int SamplesDelay
        {
            get { return samplesDelay; }
            set { samplesDelay = value; bCapture = false; }
        }
        public int SamplesAfter
        {
            get { return samplesAfter; }
            set { samplesAfter = value; bCapture = false; }
        }

        public newDataFileBuffer NewBuffer
        {
            get { return newBuffer; }
        }

        /// <summary>
        /// Runs before each subclass evaluates its rule, so countdowns keep advancing even after
        /// the trigger has fired.
        /// </summary>
        protected void ProcessConditionBuffer(newDataFilePoint dfp)
        {
            // Once triggered, the pre-trigger window is frozen so AddBufferBeforeTrigger can
            // collect it.
            if (bFlag && samplesBefore > 0)
                return;

            if (samplesBefore > 0) //已經加入 樣本數大於0 則一律存入向量內 超出則 刪除第一個
            {
                if (newBuffer == null)
                    newBuffer = new newDataFileBuffer();
                // Keeps a sliding window of the newest samplesBefore points. For example, with
                // samplesBefore = 3 and points p1 to p5, the buffer ends holding p3, p4 and p5.
                if ((long)newBuffer.PointCount >= samplesBefore)
                    newBuffer.RemoveEntry(0);
                newBuffer.AddPoint(dfp);
            }
            else //不要求樣本
            {
                // The delay countdown runs first. The after countdown only starts decrementing
                // once samplesDelay has reached zero.
                if (samplesDelay > 0 && bFlag)
                { //開啟 等待延遲計數器
                    samplesDelay--;
                    if (samplesDelay == 0)
                    {
                        Console.WriteLine(DateTime.Now.ToString() + " Start:delay trigger over.");
                        bCapture = true;
                    }
                }
                else if (samplesAfter > 0 && bFlag)
                { //開啟 附加計數器
                    samplesAfter--;
                    if (samplesAfter == 0)
                    {
                        bCapture = true;
                        Console.WriteLine(DateTime.Now.ToString() + " Stop:After trigger over.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the number of points moved, or 0 when no window was ever filled.
        /// </summary>
        public ulong AddBufferBeforeTrigger(newDataFileBuffer bufSource, ulong pos, uint fieldCount)
        {
            if (newBuffer == null)
                return 0;

            Console.WriteLine("Start:before trigger over: Buffer size= {0}", newBuffer.PointCount);

            newBuffer.PointCount = newBuffer.PointCount;
            newBuffer.FieldCount = fieldCount;
            ulong iBuffer = newBuffer.PointCount; //取得此時樣本數量

            if (bufSource == null)
                bufSource = new newDataFileBuffer(pos, fieldCount);

            // Points are appended in arrival order, oldest first, after whatever bufSource already
            // holds.
            for (ulong i = 0; i < newBuffer.PointCount; i++)
            {
                bufSource.AddPoint(newBuffer.GetPoint((int)i));
            }
            newBuffer.Clear();          //清空 暫存 樣本 向量
            newBuffer = null;           //刪除 暫存 樣本 向量
            // Dropping the window ends the pre-trigger work. ProcessConditionBuffer does not
            // rebuild it, because it returns early while bFlag is set.
            bCapture = true;            //強制停止 暫存 樣本 功能
            return iBuffer;
        }
    }

    public class TrggManual : Trgg
    {
        public TrggManual(bool f)
        {
            bFlag = f;
        }
        /// <summary>
        /// In any run mode other than normal, the trigger starts unfired regardless of f, and only
        /// a CurState assignment can set it.
        /// </summary>
        public TrggManual(bool f, RunMode run)
        {
            if (run == RunMode.normal)
                bFlag = f;
            else
                bFlag = false;
        }
        public override bool IsOK(newDataFilePoint dfp, bool marker)
        {
            ProcessConditionBuffer(dfp);
            return bFlag;
        }
    }

    /// <summary>
    /// Fires after m marked points. With m = 0 it fires on the first call, and a negative m never
    /// reaches zero, so it never fires.
    /// </summary>
    public class TrggMarker : Trgg
    {
        private int markers;

        public TrggMarker(int m)
        {
            markers = m;
        }

        public override bool IsOK(newDataFilePoint dfp, bool marker)
        {
            ProcessConditionBuffer(dfp);

            if (bFlag)
                return bFlag;

            if (marker)
                if (markers > 0)
                    markers--;

            if (markers == 0)
                bFlag = true;

            return bFlag;
        }
    }

    public class TrggCondition : Trgg
    {
        private CaptureField _type;
        private Condition _con;
        private float _value;
        /// <summary>
        /// MinValue marks "no previous reading", so the first usable point becomes its own previous
        /// value.
        /// </summary>
        private float _lastValue = float.MinValue;
        private newDataFilePoint newLast;

        public TrggCondition(CaptureField type, Condition con, float v)
        {
            _type = type;
            _con = con;
            _value = v;
        }
        public override bool IsOK(newDataFilePoint dfp, bool marker)
        {
            ProcessConditionBuffer(dfp); //控制緩衝器狀態

            GlobalSetting gs = GlobalSetting.GetSettings();

            if (bFlag)
                return bFlag;

            float compareValue = -1;
            // Points hold only the enabled fields, packed in field order, so the index is the
            // number of enabled fields up to and including _type, minus one. For example, with
            // fields 0 and 2 enabled and _type = 2, the offset is 1. A field is enabled when both
            // its channel bit and its statistic bit are in the mask, as points are packed.
            if (IsCaptured(gs, (int)_type))
            {
                int offset = -1;
                for (int i = 0; i <= (int)_type; i++)
                {
                    if (IsCaptured(gs, i))
                        offset++;
                }
                compareValue = (float)dfp.Point[offset];
            }

            // A field that is not captured leaves -1 here. A field whose actual value is exactly
            // -1 is treated the same way and never fires.
            if (compareValue == -1)
                return false;

            if (_lastValue == float.MinValue)
                _lastValue = compareValue;

            newLast = dfp;

            switch (_con)
            {
                case Condition.A:
                    bFlag = (compareValue >= _value);
                    break;

                case Condition.B:
                    bFlag = (compareValue <= _value);
                    break;

                case Condition.C:
                    // A rise from the previous reading must exceed _value. On the first point the
                    // rise is 0, so C cannot fire there when _value is 0 or more.
                    bFlag = (compareValue - _lastValue > _value);
                    break;

                case Condition.D:
                    // Fires on a fall from the previous reading that is positive but smaller than
                    // _value. For example, with _value = 5, a drop from 10 to 7 fires, while 10 to
                    // 4 or 10 to 12 does not.
                    bFlag = ((_lastValue - compareValue < _value) && ((_lastValue - compareValue) > 0));
                    break;
            }

            _lastValue = compareValue;
            if (bFlag)
                gs.selectionData.triggerStart = gs.selectionData.sampleCount;
            return bFlag;
        }

        /// <summary>
        /// A field counts as captured only when its mask bits overlap the capture mask both inside
        /// and outside the channel mask.
        /// </summary>
        private static bool IsCaptured(GlobalSetting gs, int field)
        {
            ushort key = gs.fieldMask[field];
            return ((gs.captureDataMask & key & gs.chanMask) != 0) && ((gs.captureDataMask & key & ~gs.chanMask) != 0);
        }
    }

    public class TrggSamples : Trgg
    {
        private long samples;
        public TrggSamples(long s)
        {
            samples = s;
        }
        public override bool IsOK(newDataFilePoint dfp, bool marker)
        {
            ProcessConditionBuffer(dfp);
            if (bFlag)
                return bFlag;
            // Counts calls down to zero. With s = 3 the third call fires, s = 0 fires at once, and
            // a negative s never fires.
            if (samples > 0) samples--;
            if (samples == 0)
                bFlag = true;
            return bFlag;
        }
    }

    public class TrggTime : Trgg
    {
        private DateTime dtStart = DateTime.MinValue;
        private long lStart = 0;
        private long _seconds;
        public DateTime DtStart
        {
            get { return dtStart; }
            set { dtStart = value; }
        }

        /// <summary>
        /// The limit is kept in microseconds to match DateDiff. With unit A it is multiplied by a
        /// million and with B by a thousand, so s = 2 with A gives 2,000,000.
        /// </summary>
        public TrggTime(long s, TimeScale unit)
        {
            _seconds = s;
            switch (unit)
            {
                case TimeScale.A: _seconds *= (1000 * 1000); break;
                case TimeScale.B: _seconds *= 1000; break;
                default: break;
            }
        }
        public override bool IsOK(newDataFilePoint dfp, bool marker)
        {
            ProcessConditionBuffer(dfp);
            if (bFlag)
                return bFlag;

            // The clock starts on the first evaluated point unless DtStart was set beforehand.
            if (dtStart == DateTime.MinValue)
                dtStart = DateTime.Now;
            bFlag = DateDiff(dtStart, DateTime.Now);

            if (lStart == 0)
                lStart = DateTime.Now.Ticks;

            return bFlag;
        }

        private bool DateDiff(DateTime dtFrom, DateTime dtTo)
        {
            bool result = true;

            try
            {
                // Time portion of DateTime values.   
                TimeSpan ts1 = new TimeSpan(dtFrom.Ticks);
                TimeSpan ts2 = new TimeSpan(dtTo.Ticks);

                // Calculate difference.   
                TimeSpan ts3 = ts1.Subtract(ts2).Duration();
                // TotalMilliseconds times 1000 gives microseconds. For example, 2.5 s elapsed
                // gives 2,500,000, which exceeds 2,000,000 and fires.
                result = (Math.Ceiling(ts3.TotalMilliseconds * 1000) > _seconds);
            }
            catch
            {
                result = true;
            }
            return result;
        }
    }
}
