/*
 * Holds one battery-voltage reading for a device as a plain record. Each property reads and writes
 * its backing field directly, with no checks or conversion, so the voltage stays the text it was
 * given.
 */
using System;

namespace SensorHub.Model
{
    /// <summary>
    /// 蓄电池电压
    /// </summary>
    public  class DjCellInfo
    {
        private Int64 dbId;
        private string devId;
        private String cell;
        private DateTime logTime;
        private DateTime upTime;

        public Int64 DBID
        {
            get { return dbId; }
            set { this.dbId = value; }
        }

        /// <summary>
        /// The device is keyed here as DEVID, where the other models in this namespace use DEVCODE.
        /// </summary>
        public string DEVID
        {
            get { return devId; }
            set { this.devId = value; }
        }

        public String CELL
        {
            get { return cell; }
            set { cell = value; }
        }

        public DateTime LOGTIME
        {
            get { return logTime; }
            set { logTime = value; }
        }
        public DateTime UPTIME
        {
            get { return upTime; }
            set { this.upTime = value; }
        }
    }
}
