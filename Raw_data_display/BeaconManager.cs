/*
 * Keeps one BeaconData per beacon ID, creating it the first time that ID is seen. Each reading is
 * passed on stamped with the time last given to SetTime, so SetTime must be called before readings
 * for a new time arrive.
 */
using System;
using System.Collections.Generic;

namespace Raw_data_display
{
    class BeaconManager
    {
        List<BeaconData> beacons;

        public float latestTime
        {
            get
            {
                return m_lastTime;
            }
        }
        public void SetTime(float newTime)
        {
            m_lastTime = newTime;
        }
        float m_lastTime = 0.0f;


        public BeaconManager()
        {
            beacons = new List<BeaconData>();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next beacon. A beacon is dropped once no
        /// closed windows remain, even if it still has buffered readings.
        /// </summary>
        public void trimToTime(float time)
        {
            for (int i = beacons.Count - 1; i >= 0; i--)
            {
                // remove points
                int pointsLeft = beacons[i].removeBefore(time);
                // if no points left, remove beacon
                if(pointsLeft == 0)
                {
                    beacons.RemoveAt(i);
                }
            }
        }
        public BeaconData getBeaconID(int id)
        {
            for (int i = 0; i < beacons.Count; i++)
            {
                if (beacons[i].BeaconID == id)
                    return beacons[i];
            }

            BeaconData b = new BeaconData(id);
            beacons.Add(b);
            return b;
        }
        /// <summary>
        /// Gives access by position from 0 to beaconCount - 1; positions shift when trimToTime
        /// removes beacons.
        /// </summary>
        public BeaconData getBeaconNumber(int number)
        {
            if (number >= 0 && number < beacons.Count)
                return beacons[number];
            else
                return null;
        }
        public void addPoint(int id, float range, float quality)
        {
            BeaconData b = getBeaconID(id);
            b.addPoint(m_lastTime, range, quality);
        }

        public int beaconCount
        {
            get
            {
                return beacons.Count;
            }
        }
    }
}
