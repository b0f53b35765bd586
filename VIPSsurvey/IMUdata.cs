using System;
using System.Collections.Generic;
using System.Linq;

namespace VIPSsurvey
{
// stores a single raw IMU measurement
class RawIMUMeasure
{
    //single read of output registers
    public double[] accel = new double[3];
    public double[] gyro = new double[3];
    public double temp;

    /// <summary>
    /// Copies exactly three values from each input, so both arrays must hold at least three
    /// elements.
    /// </summary>
    public RawIMUMeasure(double[] accel_in, double[] gyro_in, double temp_in)
    {
        System.Array.Copy(accel_in, accel, 3);
        System.Array.Copy(gyro_in, gyro, 3);
        temp = temp_in;
    }
}

// stores a measurement averaged over a number of measurement samples for time period defined by time.
class AveragedIMUMeasures
{
    public int points;

    public float time; // use window mid time as point time stamp
    
    // rad/s
    public float [] GyroAverage = new float[3];
    public float[] GyroMax = new float[3];
    public float[] GyroMin = new float[3];

    // g
    public float[] AccelAverage = new float[3];
    public float[] AccelMax = new float[3];
    public float[] AccelMin = new float[3];

    public float AccelTotalMax = 0;
    public float AccelTotalMin = 0;

    public float GyroTotalMax = 0;
    public float GyroTotalMin = 0;

    // it is expected that all the raw points are in the time period for this object
    public AveragedIMUMeasures(float timePoint, List<RawIMUMeasure> rawPoints)
    {
        time = timePoint;
        
        AccelTotalMax = 0;
        AccelTotalMin = 0;
        GyroTotalMax = 0;
        GyroTotalMin = 0;
        if (rawPoints.Count > 0)
        {
            // The overall extremes start from the first sample's axis 0, clamped like the per-axis
            // values, and are then compared against every axis's max and min below. With samples
            // present, they are not forced to include zero.
            AccelTotalMax = (float) Math.Min(rawPoints[0].accel[0], 1960);
            AccelTotalMin = (float) Math.Max(rawPoints[0].accel[0], -1960);
            GyroTotalMax = (float) Math.Min(rawPoints[0].gyro[0], 500 * 2 * Math.PI / 360);
            GyroTotalMin = (float) Math.Max(rawPoints[0].gyro[0], -(500 * 2 * Math.PI / 360));
        }

        // for each axis like x, y, z
        for (int j = 0; j < 3; j++)
        {
            GyroAverage[j] = 0;
            AccelAverage[j] = 0;

            if (rawPoints.Count == 0)
            {
                GyroMax[j] = 0;
                GyroMin[j] = 0;
                AccelMax[j] = 0;
                AccelMin[j] = 0;
            }
            else
            {
                AccelMax[j] = (float) rawPoints[0].accel[j];
                AccelMin[j] = (float) rawPoints[0].accel[j];
                GyroMax[j] = (float) rawPoints[0].gyro[j];
                GyroMin[j] = (float) rawPoints[0].gyro[j];
            }

            for (points = 0; points < rawPoints.Count; points++)
            {

                float grot = (float)rawPoints[points].gyro[j];
                float accel = (float) rawPoints[points].accel[j];

                AccelAverage[j] += accel;

                if (accel > AccelMax[j])
                    AccelMax[j] = accel;

                if (accel < AccelMin[j])
                    AccelMin[j] = accel;

                GyroAverage[j] += grot;

                // Max and min
                if (grot > GyroMax[j])
                    GyroMax[j] = grot;

                if (grot < GyroMin[j])
                    GyroMin[j] = grot;
            }

            // Skips the division when there are no samples, so the averages stay at zero.
            if (points > 0)
            {
                AccelAverage[j] /= points;
                GyroAverage[j] /= points;
            }

            // max outputs which are > 16g will give 65520 in 16-bit data ranging  from 0 to 65535.
            if (AccelAverage[j] > 1960)
                AccelAverage[j] = 1960;

            if (AccelAverage[j] < -1960)
                AccelAverage[j] = -1960;

            if (AccelMax[j] > 1960)
                AccelMax[j] = 1960;

            if (AccelMin[j] < -1960)
                AccelMin[j] = -1960;

            // max output of 500deg/s will give 32752 from 16-bit data
            if (GyroAverage[j] > (500 * 2 * Math.PI / 360))
                GyroAverage[j] = (float)(500 * 2 * Math.PI / 360);

            if (GyroAverage[j] < -(500 * 2 * Math.PI / 360))
                GyroAverage[j] = (float)-(500 * 2 * Math.PI / 360);

            if (GyroMax[j] > (500 * 2 * Math.PI / 360))
                GyroMax[j] = (float)(500 * 2 * Math.PI / 360);

            if (GyroMin[j] < -(500 * 2 * Math.PI / 360))
                GyroMin[j] = (float)-(500 * 2 * Math.PI / 360);

            // The totals are updated from the already clamped per-axis values, so they also stay
            // within the limits.
            if (GyroMax[j] > GyroTotalMax)
                GyroTotalMax = GyroMax[j];

            if (AccelMax[j] > AccelTotalMax)
                AccelTotalMax = AccelMax[j];

            if (GyroMin[j] < GyroTotalMin)
                GyroTotalMin = GyroMin[j];

            if (AccelMin[j] < AccelTotalMin)
                AccelTotalMin = AccelMin[j];

        }
    }

}


// stores IMU measurements regularly in a time windows, with start and end points ready to be written to a SPP file.
class IMUData
{

    public float latestTime { get { return m_lastTime; } }

    public List<AveragedIMUMeasures> Data;

    public int Points { get { return Data.Count; } }


    // most recent time measure time
    private float m_lastTime = 0;

    // the time window size at which we should average the IMU data
    public float windowSize = 0.1f;

    // during a measurement session any newly added IMU points are generally passed to here 
    private List<RawIMUMeasure> newPoints;

    private float currentWindowEndTime = 0;

    public IMUData()
    {
        Data = new List<AveragedIMUMeasures>();
        newPoints = new List<RawIMUMeasure>();
        currentWindowEndTime = 0;
    }


    // only remove points if past the last time window for which we store a pair of range points (for range nulling)
    // this although means we could get some range measures past the IMU num times
    public int removeBefore(float time)
    {
        lock (Data)
        {
            int start = 0;
            while (start < Data.Count && Data[start].time < time)
                start++;

            if (start > 0)
            {
                Data.RemoveRange(0, start);
            }
        }
        return Data.Count;
    }


    // periodically (based on time window) store data points in a single averaged point at the correct rate
    public void addPoint(float time, double[] accel, double[] gyro, double temp)
    {
        m_lastTime = time;
        if (time > currentWindowEndTime)
        {
            // just store the points if we are at the start.
            if (newPoints.Count > 0)
            {
                //store new points in a big point
                Data.Add(new AveragedIMUMeasures(currentWindowEndTime - windowSize/2, newPoints));

                // clear temp storage for next window
                newPoints.Clear();
            }

            // open the window this point falls in, the first one too
            currentWindowEndTime = roundToTimeWindowEnd(time);
        }

        // store the point in temp storage for the time window
        newPoints.Add(new RawIMUMeasure(accel,gyro,temp));
    }

    /// <summary>
    /// Returns the next window boundary strictly above time. For example, time 0.23 with a 0.1
    /// window gives 2.3 → 2 → 3 → 0.3. A time exactly on a boundary moves to the following one.
    /// </summary>
    private float roundToTimeWindowEnd(float time)
    {
        uint sizeCount = (uint) (time / windowSize);
        sizeCount++;
        return sizeCount * windowSize;
    }


}

}
