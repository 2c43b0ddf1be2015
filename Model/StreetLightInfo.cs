/*
 * Holds one street-light reading: a device code, a lamp number, a single current and voltage pair,
 * and upload and log timestamps, keyed by a 64-bit record id. Each property directly reads or
 * writes its field, so values are stored as given, including null strings, with no unit or range
 * handling.
 */
using System;

namespace SensorHub.Model
{
    /// <summary>
    /// 路灯信息
    /// </summary>
    public class StreetLightInfo
    {
        //记录ID
        private Int64 m_DBID;
        //设备编码
        private String m_DEVCODE;
        //电流
        private String m_ELECTRICITY;
        //电压
        private String m_VOLTAGE;
        //数据上送时间
        private DateTime m_UPTIME;
        //记录时间
        private DateTime m_LOGTIME;
        //灯编号
        private String m_LAMPNUM;

        /// <summary>
        /// 记录ID
        /// </summary>
        public Int64 DBID
        {
            get { return m_DBID; }
            set { m_DBID = value; }
        }

        /// <summary>
        /// 设备编码
        /// </summary>
        public String DEVCODE
        {
            get { return m_DEVCODE; }
            set { m_DEVCODE = value; }
        }

        /// <summary>
        /// 电流
        /// </summary>
        public String ELECTRICITY
        {
            // Current and voltage are strings, so callers must parse them before doing arithmetic,
            // and a null or empty value passes through unchanged.
            get { return m_ELECTRICITY; }
            set { m_ELECTRICITY = value; }
        }

        /// <summary>
        /// 电压
        /// </summary>
        public String VOLTAGE
        {
            get { return m_VOLTAGE; }
            set { m_VOLTAGE = value; }
        }

        /// <summary>
        /// 数据上送时间
        /// </summary>
        public DateTime UPTIME
        {
            get { return m_UPTIME; }
            set { m_UPTIME = value; }
        }

        /// <summary>
        /// 记录时间
        /// </summary>
        public DateTime LOGTIME
        {
            get { return m_LOGTIME; }
            set { m_LOGTIME = value; }
        }

        /// <summary>
        /// 灯编号
        /// </summary>
        public String LAMPNUM
        {
            // The lamp number is text, so any leading zeros or letters in it are kept as assigned.
            get { return m_LAMPNUM; }
            set { m_LAMPNUM = value; }
        }
    }
}
