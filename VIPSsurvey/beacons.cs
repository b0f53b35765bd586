using System.Collections.Generic;
using System.Linq;

namespace VIPSsurvey
{
// stores a single raw range measurement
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

// stores a range measure averaged over a number of measurement samples for time period defined by time.
class AveragedRangeMeasure
{
    public float average; // range from antenna to beacons
    public int points;
    public float max;
    public float min;
    public float time; // use window mid time as point time stamp

    // it is expected that all the raw points are in the time period for this object
    public AveragedRangeMeasure(float timePoint, List<RawRangeMeasure> rawPoints)
    {
        time = timePoint;
        average = 0;
        max = 0;
        min = 1000;
        points = 0;

        // The loop counter is also the stored sample count.
        for (points = 0; points < rawPoints.Count; points++) 
        {
            average += rawPoints[points].range;
            
            if (rawPoints[points].range > max)
                max = rawPoints[points].range;

            if (rawPoints[points].range < min)
                min = rawPoints[points].range;
        }

        // Keeps min ≤ max when no sample went below the starting value of 1000, including the
        // empty case.
        if (min > max)
            min = max;

        if (points > 0)
            average /= points;
    }

}

// storage for all beacon data for a session
class BeaconManager
{

    public float latestTime { get { return m_lastTime; } }

    // most recent time measure time
    private float m_lastTime = 0;

    private List<BeaconData> beacons;  

    public void SetTime(float newTime)
    {
        m_lastTime = newTime;
    }

    public BeaconManager()
    {
        beacons = new List<BeaconData>();
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not skip the next beacon. A beacon left with no
    /// averaged ranges is dropped from the list.
    /// </summary>
    public void trimToTime(float time)
    {
        for (int i = beacons.Count - 1; i >= 0; i--)
        {
            if (beacons[i].removeBefore(time) == 0)
                beacons.RemoveAt(i);
        }
    }

    /// <summary>
    /// Never returns null. An unknown ID is added to the list, so lookups also create beacons.
    /// </summary>
    public BeaconData getBeaconID(int id)
    {
        for (int i = 0; i < beacons.Count; i++)
        {
            if (beacons[i].BeaconID == id)
                return beacons[i];
        }

        BeaconData bd = new BeaconData(id);
        beacons.Add(bd);
        return bd;
    }

    // gets the beacon number in list
    public BeaconData getBeaconNumber(int number)
    {
        // Returns null for an index that is out of range.
        if (number < beacons.Count && number >= 0)
            return beacons[number];
        else
            return null;
    }

    // add measure to beacon
    public void addPoint(int id, float range, float quality)
    {
        // SetTime must be called before adding readings, otherwise they carry the previous or
        // initial time.
        BeaconData bd = getBeaconID(id);
        bd.addPoint(m_lastTime, range, quality);
    }

    public int beaconCount { get { return beacons.Count; } }

}

class BeaconData
{

    public List<AveragedRangeMeasure> ranges;

    public int BeaconID { get { return m_ID; } }

    public int rangePoints { get { return ranges.Count; } }

    // the time window size at which we should average the range data
    public float windowSize = 0.1f;

    // during a measurement session any newly added range points are generally passed to here 
    private List<RawRangeMeasure> newPoints;

    private int m_ID; // the beacon number being read by the module
    private float currentWindowEndTime = 0;

    public BeaconData(int ID)
    {
        m_ID = ID;
        ranges = new List<AveragedRangeMeasure>();
        newPoints = new List<RawRangeMeasure>();
        currentWindowEndTime = 0;
    }

    // only remove points if past the last time window for which we store a pair of range points (for range nulling)
    // this although means we could get some range measures past the IMU num times
    public int removeBefore(float time)
    {
        lock (ranges)
        {
            int start = 0;
            while (start < ranges.Count && ranges[start].time < time)
                start++;

            if (start > 0)
            {
                ranges.RemoveRange(0, start);
            }
        }
        return ranges.Count;
    }

    // periodically (based on time window) store data points in a single averaged point at the correct rate for range nulling
    public void addPoint(float time, float range, float quality)
    {
        if (time > currentWindowEndTime)
        {
            // just store the points if we are at the start.
            if (newPoints.Count > 0)
            {
                //store new points in a big point
                ranges.Add(new AveragedRangeMeasure(currentWindowEndTime - windowSize / 2, newPoints));

                // clear temp storage for next window
                newPoints.Clear();
            }

            // open the window this point falls in, the first one too
            currentWindowEndTime = roundToTimeWindowEnd(time);
        }

        // store the point in temp storage for the time window
        newPoints.Add(new RawRangeMeasure(time, range, quality));
    }

    /// <summary>
    /// Same rounding as the IMU windows: 0.23 with a 0.1 window gives 0.3.
    /// </summary>
    private float roundToTimeWindowEnd(float time)
    {
        uint sizeCount = (uint)(time / windowSize);
        sizeCount++;
        return sizeCount * windowSize;
    }


}

}
