/*
 * Carries one status reading for a light fitting with two channels: a current and voltage pair for
 * each, a lamp number, the device code and two timestamps. Every property is a direct getter and
 * setter over its backing field, so nothing is parsed or validated, and readings are kept as text
 * exactly as assigned. It mirrors StreetLightInfo, with a second current and voltage pair added.
 */
using System;

namespace SensorHub.Model
{
    /// <summary>
    /// 双灯信息
    /// </summary>
    public class DoubleLampInfo
    {
        //记录ID
        private Int64 m_DBID;
        //设备编码
        private String m_DEVCODE;
        //电流
        private String m_ELECTRICITY;
        //电压
        private String m_VOLTAGE;
        //电流2
        private String m_ELECTRICITY2;
        //电压2
        private String m_VOLTAGE2;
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
        /// 电流2
        /// </summary>
        public String ELECTRICITY2
        {
            // The second channel's current is independent of ELECTRICITY, and if it is left unset
            // it keeps the string default of null.
            get { return m_ELECTRICITY2; }
            set { m_ELECTRICITY2 = value; }
        }

        /// <summary>
        /// 电压2
        /// </summary>
        public String VOLTAGE2
        {
            get { return m_VOLTAGE2; }
            set { m_VOLTAGE2 = value; }
        }

        /// <summary>
        /// 数据上送时间
        /// </summary>
        public DateTime UPTIME
        {
            // Until they are assigned, UPTIME and LOGTIME hold default(DateTime), which is
            // DateTime.MinValue, so an unset time shows as that value rather than as null.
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
            get { return m_LAMPNUM; }
            set { m_LAMPNUM = value; }
        }
    }
}
