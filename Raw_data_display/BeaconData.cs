/*
 * Groups timestamped range readings from one beacon into fixed-length time windows and keeps one
 * averaged summary per window. Raw readings are buffered until a reading arrives past the current
 * window's end. The buffer is then collapsed into an AveragedRangeMeasure, stamped at the window's
 * centre, and appended to ranges. Readings arriving in non-decreasing time keep ranges sorted,
 * which removeBefore relies on.
 */
using System.Collections.Generic;

namespace Raw_data_display
{
    class BeaconData
    {
        /// <summary>
        /// Holds closed windows only; readings of the still-open window wait in newPoints and do
        /// not appear here.
        /// </summary>
        public List<AveragedRangeMeasure> ranges;

        List<RawRangeMeasure> newPoints;

        int m_ID;

        public int BeaconID
        {
            get
            {
                return m_ID;
            }
        }

        public int rangePoints
        {
            get
            {
                return ranges.Count;
            }
        }
        public float windowSize = 0.100f; // 100 milliseconds
        float currentWindowEndTime = 0.0f;

        public BeaconData(int ID)
        {
            m_ID = ID;
            ranges = new List<AveragedRangeMeasure>();
            newPoints = new List<RawRangeMeasure>();
            currentWindowEndTime = 0.0f;
        }

        /// <summary>
        /// Scans from the front and drops the leading run older than time, then returns how many
        /// entries remain.
        /// </summary>
        public int removeBefore(float time)
        {
            lock (ranges)
            {
                int i = 0;
                while (i < ranges.Count && ranges[i].time < time)
                    i++;
                if(i > 0)
                    ranges.RemoveRange(0, i);
            }
            return ranges.Count;
        }

        /// <summary>
        /// A reading exactly at the window end stays in that window, because only a strictly later
        /// time closes it. With windowSize 0.1, readings at 0.25 and 0.27 fall in the window ending
        /// at 0.3. A reading at 0.31 closes it, adds an average stamped 0.25 and moves the end to
        /// 0.4.
        /// </summary>
        public void addPoint(float time, float range, float quality)
        {
            // Are we over the current (now) window
            if (time > currentWindowEndTime)
            {
                // compute current point (if any)
                if (newPoints.Count > 0)
                {
                    ranges.Add(new AveragedRangeMeasure(currentWindowEndTime - windowSize / 2.0f, newPoints));
                    newPoints.Clear();
                }
                currentWindowEndTime = roundToTimeWindowEnd(time);
            }
            newPoints.Add(new RawRangeMeasure(time, range, quality));
        }
         
	    // works out the next window (or the current one if we're in it)
        float roundToTimeWindowEnd(float time)
        {
            // Truncates to the index of the window holding time and adds one, so 0.25 / 0.1 = 2.5
            // gives 3 and an end of 0.3.
            uint cureWindowNum = (uint)(time / windowSize) + 1;
            return cureWindowNum * windowSize;
        }

    }
    class RawRangeMeasure
    {
        public float range;
        public float quality;
        public float time;

        public RawRangeMeasure(float time_in, float range_in, float quality_in)
        {
            range = range_in;
            time = time_in;
            quality = quality_in;
        }
    }
    class AveragedRangeMeasure
    {
        public float average;
        public int points;

        public float max;
        public float min;
        public float time; // at time

        /// <summary>
        /// For ranges 2 and 4 this gives average 3, min 2 and max 4. An empty list leaves average 0
        /// and points 0, and the min/max check sets min to 0.
        /// </summary>
        public AveragedRangeMeasure(float timePoint, List<RawRangeMeasure> rawPoints)
        {
            time = timePoint;
            average = 0.0f;
            max = 0.0f;
            min = 1000.0f;
            points = 0;

            // compute average, max and min
            for (; points < rawPoints.Count; points++)
            {
                average += rawPoints[points].range;
                if (rawPoints[points].range > max)
                    max = rawPoints[points].range;

                if (rawPoints[points].range < min)
                    min = rawPoints[points].range;
            }

            // Check for min > max and fix
            if (min > max)
                min = max;

            if (points> 0)
                average /= points;
        }


    }
}
