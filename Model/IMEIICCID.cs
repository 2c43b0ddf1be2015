/*
 * Pairs a device code with the IMEI and ICCID strings reported for it, plus a record id and a log
 * time. The properties are plain pass-throughs to their fields, so no format check is applied to
 * either identifier.
 */
using System;

namespace SensorHub.Model
{
    /// <summary>
    /// IMEI与ICCID解析
    /// </summary>
    public class IMEIICCID
    {
        //记录ID
        private Int64 m_DBID;
        //设备编码
        private String m_DEVCODE;
        //IMEI
        private String m_IMEI;
        //ICCID
        private String m_ICCID;
        //记录时间
        private DateTime m_LOGTIME;

        public Int64 DBID
        {
            get { return m_DBID; }
            set { m_DBID = value; }
        }

        public String DEVCODE
        {
            get { return m_DEVCODE; }
            set { m_DEVCODE = value; }
        }

        public String IMEI
        {
            get { return m_IMEI; }
            set { m_IMEI = value; }
        }

        public String ICCID
        {
            get { return m_ICCID; }
            set { m_ICCID = value; }
        }

        /// <summary>
        /// Only one timestamp is kept here, with no separate upload time as in the reading models.
        /// </summary>
        public DateTime LOGTIME
        {
            get { return m_LOGTIME; }
            set { m_LOGTIME = value; }
        }
    }
}
