// Plain stand-in, written for SensorHub, for the MATLAB runtime's MWNumericArray and for the
// compiled excavation-monitoring library (mExcaMonitor), which can't be had here. The analysis is
// a simple rule over the five sensors' readings, not the real algorithm.
using System;
using System.Linq;

namespace MathWorks.MATLAB.NET.Arrays
{
    public abstract class MWArray
    {
    }

    public class MWNumericArray : MWArray
    {
        internal readonly float[] Values;

        private MWNumericArray(float[] values)
        {
            Values = values;
        }

        public static implicit operator MWNumericArray(float[] values)
        {
            return new MWNumericArray(values);
        }
    }
}

namespace mExcaMonitor
{
    using MathWorks.MATLAB.NET.Arrays;

    public class excavationMonitoring
    {
        /// <summary>
        /// Outputs mark, distance and angle from the mean absolute reading of each sensor: mark 0
        /// when no sensor stands out (below 1.5 times the mean of all), 1 when the strongest is at
        /// least 3 times the mean, else 2; the distance shrinks as the strongest stands out more,
        /// and the angle points at the strongest sensor (45 degrees a sensor, the middle one 0).
        /// </summary>
        public object[] mExcaMonitor(int numArgsOut, params MWArray[] sensors)
        {
            double[] energy = sensors.Select(s => ((MWNumericArray)s).Values.Average(v => Math.Abs((double)v))).ToArray();
            double mean = energy.Average();
            int strongest = Array.IndexOf(energy, energy.Max());
            object[] result = { 0, 0.0, 0.0 };
            if (mean > 0 && energy[strongest] >= 1.5 * mean)
            {
                result[0] = energy[strongest] >= 3 * mean ? 1 : 2;
                result[1] = Math.Round(10 * mean / energy[strongest], 3);
                result[2] = (strongest - sensors.Length / 2) * 45.0;
            }
            return result.Take(numArgsOut).ToArray();
        }
    }
}
