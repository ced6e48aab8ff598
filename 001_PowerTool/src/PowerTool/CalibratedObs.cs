using System;
using MathNet.Numerics.LinearAlgebra;
using System.Windows.Forms;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PowerTool
{
	/// <summary>
	/// Class for containing a fully decoded, calibrated observation.
	/// </summary>
	public class CalibratedObs
	{
		#region Member Fields
		/// <summary>
		/// Min of a particular measurement
		/// </summary>
		public float minMainCurrent;
		/// <summary>
		/// Avg of a particular measurement
		/// </summary>
		public float avgMainCurrent;
		/// <summary>
		/// Max of a particular measurement
		/// </summary>
		public float maxMainCurrent;

		/// <summary>
		/// Min of a particular measurement
		/// </summary>
		public float minUsbCurrent;
		/// <summary>
		/// Avg of a particular measurement
		/// </summary>
		public float avgUsbCurrent;
		/// <summary>
		/// Max of a particular measurement
		/// </summary>
		public float maxUsbCurrent;

		/// <summary>
		/// Min of a particular measurement
		/// </summary>
		public float minAuxCurrent;
		/// <summary>
		/// Avg of a particular measurement
		/// </summary>
		public float avgAuxCurrent;
		/// <summary>
		/// Max of a particular measurement
		/// </summary>
		public float maxAuxCurrent;

		/// <summary>
		/// The voltage and power fields follow the same min/avg/max pattern as the current fields
		/// above.
		/// </summary>
		public float minMainVoltage;
		public float avgMainVoltage;
		public float maxMainVoltage;
		public float minUsbVoltage;
		public float avgUsbVoltage;
		public float maxUsbVoltage;
		public float minAuxVoltage;
		public float avgAuxVoltage;
		public float maxAuxVoltage;

		public float minMainPower;
		public float avgMainPower;
		public float maxMainPower;
		public float minUsbPower;
		public float avgUsbPower;
		public float maxUsbPower;
		public float minAuxPower;
		public float avgAuxPower;
		public float maxAuxPower;

		/// <summary>
		/// No idea, but it's associated with a sample
		/// </summary>
		public bool orMarker0;
		/// <summary>
		/// No idea, but it's associated with a sample
		/// </summary>
		public bool andMarker0;
		/// <summary>
		/// No idea, but it's associated with a sample
		/// </summary>
		public bool orMarker1;
		/// <summary>
		/// No idea, but it's associated with a sample
		/// </summary>
		public bool andMarker1;

		/// <summary>
		/// Number of samples collectively represented by this Observation.
		/// </summary>
		public ulong sampleCount;

		/// <summary>
		/// Flag denoting that one or more members were burning over missing data.
		/// </summary>
		public bool isMissing;
		#endregion

		#region Member Methods
		/// <summary>
		/// Set all members using a common float value
		/// </summary>
		public void SetAll(float floatVal, bool orFlagVal, bool andFlagVal, ushort countVal, bool isMissing)
		{
			// Every min, avg and max is given the same value, so after this call min == avg == max
			// for all nine quantities.
			this.minMainCurrent = floatVal;
			this.avgMainCurrent = floatVal;
			this.maxMainCurrent = floatVal;

			this.minUsbCurrent = floatVal;
			this.avgUsbCurrent = floatVal;
			this.maxUsbCurrent = floatVal;

			this.minAuxCurrent = floatVal;
			this.avgAuxCurrent = floatVal;
			this.maxAuxCurrent = floatVal;

			#region Voltage and Power
			this.minMainVoltage = floatVal;
			this.avgMainVoltage = floatVal;
			this.maxMainVoltage = floatVal;

			this.minUsbVoltage = floatVal;
			this.avgUsbVoltage = floatVal;
			this.maxUsbVoltage = floatVal;

			this.minAuxVoltage = floatVal;
			this.avgAuxVoltage = floatVal;
			this.maxAuxVoltage = floatVal;

			this.minMainPower = floatVal;
			this.avgMainPower = floatVal;
			this.maxMainPower = floatVal;

			this.minUsbPower = floatVal;
			this.avgUsbPower = floatVal;
			this.maxUsbPower = floatVal;

			this.minAuxPower = floatVal;
			this.avgAuxPower = floatVal;
			this.maxAuxPower = floatVal;
			#endregion

			// Both marker pairs receive the same or/and values.
			this.orMarker0 = orFlagVal;
			this.andMarker0 = andFlagVal;
			this.orMarker1 = orFlagVal;
			this.andMarker1 = andFlagVal;

			// The count is a ushort here, so observations built through SetAll represent at most
			// 65535 samples even though the field is a ulong.
			this.sampleCount = countVal;

			this.isMissing = isMissing;
		} // SetAll



		/// <summary>
		/// Generate an empty missing observation, with all values set to Positive Infinity
		/// </summary>
		/// <param name="count">Number of missing samples this observation represents</param>
		public static CalibratedObs Missing(ushort count = 0)
		{
			// The result has every reading at positive infinity and isMissing set. The + operator
			// treats it as a neutral element.
			CalibratedObs returnVal = new CalibratedObs();
			returnVal.SetMissing(count);
			return returnVal;
		} // Missing



		/// <summary>
		/// Set all values to 0, typically for faking data
		/// </summary>
		public void SetZero()
		{
			// The OR markers start false and the AND markers start true. These are the neutral
			// values for || and &&, so combining with this observation leaves another
			// observation's markers unchanged.
			SetAll(0.0f, false, true, 0, false);
		} // SetZero



		/// <summary>
		/// Generate an empty, perfectly masquerading observation, with all values set to 0.0
		/// </summary>
		public static CalibratedObs Zero()
		{
			CalibratedObs returnVal = new CalibratedObs();
			returnVal.SetZero();
			return returnVal;
		} // Zero



		/// <summary>
		/// Set all values to Positive Infinity, and mark the observation as missing data
		/// </summary>
		/// <param name="count">Number of missing samples this observation represents</param>
		public void SetMissing(ushort count)
		{
			// Positive infinity is written into the min, avg and max fields alike. Code reading a
			// missing observation should check isMissing rather than rely on these values.
			SetAll(float.PositiveInfinity, false, true, (ushort)count, true);
		} // SetMissing
		#endregion

		#region Constructors
		/// <summary>
		/// Default constructor.
		/// </summary>
		public CalibratedObs() { }



		/// <summary>
		/// Constructor taking all possible values for this structure.
		/// </summary>
		public CalibratedObs(float minMainCurrent, float avgMainCurrent, float maxMainCurrent,
			float minUsbCurrent, float avgUsbCurrent, float maxUsbCurrent,
			float minAuxCurrent, float avgAuxCurrent, float maxAuxCurrent,
			float minMainVoltage, float avgMainVoltage, float maxMainVoltage,
			float minUsbVoltage, float avgUsbVoltage, float maxUsbVoltage,
			float minAuxVoltage, float avgAuxVoltage, float maxAuxVoltage,
			float minMainPower, float avgMainPower, float maxMainPower,
			float minUsbPower, float avgUsbPower, float maxUsbPower,
			float minAuxPower, float avgAuxPower, float maxAuxPower,
			bool orMarker0, bool andMarker0,
			bool orMarker1, bool andMarker1,
			uint sampleCount, bool isMissing = false)
		{
			// No consistency between min, avg and max is checked here. The caller supplies values
			// as they are.
			this.minMainCurrent = minMainCurrent;
			this.avgMainCurrent = avgMainCurrent;
			this.maxMainCurrent = maxMainCurrent;

			this.minUsbCurrent = minUsbCurrent;
			this.avgUsbCurrent = avgUsbCurrent;
			this.maxUsbCurrent = maxUsbCurrent;

			this.minAuxCurrent = minAuxCurrent;
			this.avgAuxCurrent = avgAuxCurrent;
			this.maxAuxCurrent = maxAuxCurrent;

			this.minMainVoltage = minMainVoltage;
			this.avgMainVoltage = avgMainVoltage;
			this.maxMainVoltage = maxMainVoltage;
			this.minUsbVoltage = minUsbVoltage;
			this.avgUsbVoltage = avgUsbVoltage;
			this.maxUsbVoltage = maxUsbVoltage;
			this.minAuxVoltage = minAuxVoltage;
			this.avgAuxVoltage = avgAuxVoltage;
			this.maxAuxVoltage = maxAuxVoltage;

			this.minMainPower = minMainPower;
			this.avgMainPower = avgMainPower;
			this.maxMainPower = maxMainPower;
			this.minUsbPower = minUsbPower;
			this.avgUsbPower = avgUsbPower;
			this.maxUsbPower = maxUsbPower;
			this.minAuxPower = minAuxPower;
			this.avgAuxPower = avgAuxPower;
			this.maxAuxPower = maxAuxPower;

			this.orMarker0 = orMarker0;
			this.andMarker0 = andMarker0;
			this.orMarker1 = orMarker1;
			this.andMarker1 = andMarker1;

			this.sampleCount = sampleCount;

			this.isMissing = isMissing;
		} // constructor (grand)



		/// <summary>
		/// Standard copy contructor.
		/// </summary>
		/// <param name="obs">Obs to copy from.</param>
		public CalibratedObs(CalibratedObs obs)
		{
			// The fields are copied one by one, so the result is independent of obs afterwards.
			this.minMainCurrent = obs.minMainCurrent;
			this.avgMainCurrent = obs.avgMainCurrent;
			this.maxMainCurrent = obs.maxMainCurrent;

			this.minUsbCurrent = obs.minUsbCurrent;
			this.avgUsbCurrent = obs.avgUsbCurrent;
			this.maxUsbCurrent = obs.maxUsbCurrent;

			this.minAuxCurrent = obs.minAuxCurrent;
			this.avgAuxCurrent = obs.avgAuxCurrent;
			this.maxAuxCurrent = obs.maxAuxCurrent;

			this.minMainVoltage = obs.minMainVoltage;
			this.avgMainVoltage = obs.avgMainVoltage;
			this.maxMainVoltage = obs.maxMainVoltage;
			this.minUsbVoltage = obs.minUsbVoltage;
			this.avgUsbVoltage = obs.avgUsbVoltage;
			this.maxUsbVoltage = obs.maxUsbVoltage;
			this.minAuxVoltage = obs.minAuxVoltage;
			this.avgAuxVoltage = obs.avgAuxVoltage;
			this.maxAuxVoltage = obs.maxAuxVoltage;

			this.minMainPower = obs.minMainPower;
			this.avgMainPower = obs.avgMainPower;
			this.maxMainPower = obs.maxMainPower;
			this.minUsbPower = obs.minUsbPower;
			this.avgUsbPower = obs.avgUsbPower;
			this.maxUsbPower = obs.maxUsbPower;
			this.minAuxPower = obs.minAuxPower;
			this.avgAuxPower = obs.avgAuxPower;
			this.maxAuxPower = obs.maxAuxPower;

			this.orMarker0 = obs.orMarker0;
			this.orMarker1 = obs.orMarker1;
			this.andMarker0 = obs.andMarker0;
			this.andMarker1 = obs.andMarker1;

			this.sampleCount = obs.sampleCount;

			this.isMissing = obs.isMissing;
		} // copy constructor
		#endregion

		#region Scary, Dangerous Operators
		/// <summary>
		/// Combine two observations into one covering the samples of both.
		/// </summary>
		public static CalibratedObs operator + (CalibratedObs obs1, CalibratedObs obs2)
		{
			// start out blank
			CalibratedObs returnVal = CalibratedObs.Missing(0);

			// if both are missing data, we keep it that way
			if (obs1.isMissing && obs2.isMissing)
				returnVal.sampleCount = obs1.sampleCount + obs2.sampleCount;

			// if one is missing data, we propogate the other one
			else if (obs1.isMissing && !obs2.isMissing)
			{
				returnVal = new CalibratedObs(obs2);
				returnVal.sampleCount += obs1.sampleCount;
			} // if obs1.missing
			else if (!obs1.isMissing && obs2.isMissing)
			{
				returnVal = new CalibratedObs(obs1);
				returnVal.sampleCount += obs2.sampleCount;
			} // if obs2.missing

			// otherwise we need to do the work to compute the union
			else
			{
				returnVal.minMainCurrent = Math.Min(obs1.minMainCurrent, obs2.minMainCurrent);
				// Each avg field first holds a weighted sum; the division by the total count
				// happens below. For example, an avg of 2.0 over 3 samples and 4.0 over 1 sample
				// give 6 + 4 = 10, then 10 / 4 = 2.5.
				returnVal.avgMainCurrent = (obs1.avgMainCurrent * obs1.sampleCount) + (obs2.avgMainCurrent * obs2.sampleCount);
				returnVal.maxMainCurrent = Math.Max(obs1.maxMainCurrent, obs2.maxMainCurrent);

				returnVal.minUsbCurrent = Math.Min(obs1.minUsbCurrent, obs2.minUsbCurrent);
				returnVal.avgUsbCurrent = (obs1.avgUsbCurrent * obs1.sampleCount) + (obs2.avgUsbCurrent * obs2.sampleCount);
				returnVal.maxUsbCurrent = Math.Max(obs1.maxUsbCurrent, obs2.maxUsbCurrent);

				returnVal.minAuxCurrent = Math.Min(obs1.minAuxCurrent, obs2.minAuxCurrent);
				returnVal.avgAuxCurrent = (obs1.avgAuxCurrent * obs1.sampleCount) + (obs2.avgAuxCurrent * obs2.sampleCount);
				returnVal.maxAuxCurrent = Math.Max(obs1.maxAuxCurrent, obs2.maxAuxCurrent);

				// Voltage follows the same min, weighted-sum and max rule as current.
				returnVal.minMainVoltage = Math.Min(obs1.minMainVoltage, obs2.minMainVoltage);
				returnVal.avgMainVoltage = (obs1.avgMainVoltage * obs1.sampleCount) + (obs2.avgMainVoltage * obs2.sampleCount);
				returnVal.maxMainVoltage = Math.Max(obs1.maxMainVoltage, obs2.maxMainVoltage);

				returnVal.minUsbVoltage = Math.Min(obs1.minUsbVoltage, obs2.minUsbVoltage);
				returnVal.avgUsbVoltage = (obs1.avgUsbVoltage * obs1.sampleCount) + (obs2.avgUsbVoltage * obs2.sampleCount);
				returnVal.maxUsbVoltage = Math.Max(obs1.maxUsbVoltage, obs2.maxUsbVoltage);

				returnVal.minAuxVoltage = Math.Min(obs1.minAuxVoltage, obs2.minAuxVoltage);
				returnVal.avgAuxVoltage = (obs1.avgAuxVoltage * obs1.sampleCount) + (obs2.avgAuxVoltage * obs2.sampleCount);
				returnVal.maxAuxVoltage = Math.Max(obs1.maxAuxVoltage, obs2.maxAuxVoltage);

				// Power is combined the same way. Each average is weighted by sample count
				// independently of the voltage and current averages.
				returnVal.minMainPower = Math.Min(obs1.minMainPower, obs2.minMainPower);
				returnVal.avgMainPower = (obs1.avgMainPower * obs1.sampleCount) + (obs2.avgMainPower * obs2.sampleCount);
				returnVal.maxMainPower = Math.Max(obs1.maxMainPower, obs2.maxMainPower);

				returnVal.minUsbPower = Math.Min(obs1.minUsbPower, obs2.minUsbPower);
				returnVal.avgUsbPower = (obs1.avgUsbPower * obs1.sampleCount) + (obs2.avgUsbPower * obs2.sampleCount);
				returnVal.maxUsbPower = Math.Max(obs1.maxUsbPower, obs2.maxUsbPower);

				returnVal.minAuxPower = Math.Min(obs1.minAuxPower, obs2.minAuxPower);
				returnVal.avgAuxPower = (obs1.avgAuxPower * obs1.sampleCount) + (obs2.avgAuxPower * obs2.sampleCount);
				returnVal.maxAuxPower = Math.Max(obs1.maxAuxPower, obs2.maxAuxPower);

				// An OR marker is set if either side saw it. An AND marker stays set only if both
				// sides saw it.
				returnVal.orMarker0 = (obs1.orMarker0 || obs2.orMarker0);
				returnVal.orMarker1 = (obs1.orMarker1 || obs2.orMarker1);
				returnVal.andMarker0 = (obs1.andMarker0 && obs2.andMarker0);
				returnVal.andMarker1 = (obs1.andMarker1 && obs2.andMarker1);

				// The sample counts add. When both sides hold 0 samples, the weighted sums above
				// are 0.
				returnVal.sampleCount = obs1.sampleCount + obs2.sampleCount;

				// if we have more than one sample, compute the averages
				if (returnVal.sampleCount > 1)
				{
					// With a total of 1, the division is skipped. That total means one side had 0
					// samples, so the weighted sum already equals the single side's average.
					returnVal.avgMainCurrent /= returnVal.sampleCount;
					returnVal.avgMainVoltage /= returnVal.sampleCount;
					returnVal.avgMainPower /= returnVal.sampleCount;

					returnVal.avgUsbCurrent /= returnVal.sampleCount;
					returnVal.avgUsbVoltage /= returnVal.sampleCount;
					returnVal.avgUsbPower /= returnVal.sampleCount;

					returnVal.avgAuxCurrent /= returnVal.sampleCount;
					returnVal.avgAuxVoltage /= returnVal.sampleCount;
					returnVal.avgAuxPower /= returnVal.sampleCount;
				}

				// A merge of two present observations is never marked missing.
				returnVal.isMissing = false;
			} // else

			// The result can be a fresh object or one of the two operands, depending on which
			// branch ran.
			return returnVal;
		} // addition operator
		#endregion
	} // class CalibratedObs
} // namespace PowerTool
