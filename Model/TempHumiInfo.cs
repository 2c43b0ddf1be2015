/*
 * Records one temperature and humidity reading, together with the reporting device's battery
 * voltage, its code, and upload and log timestamps. All properties are simple field accessors
 * without validation, so the readings stay as strings in whatever form they were assigned.
 */
using System;

namespace SensorHub.Model
{
    /// <summary>
    /// 温湿度信息
    /// </summary>
    public class TempHumiInfo
    {
        //记录ID
        private Int64 m_DBID;
        //设备编码
        private String m_DEVCODE;
        //蓄电池电压
        private String m_CELL;
        //温度
        private String m_TEMPERATURE;
        //湿度
        private String m_HUMIDITY;
        //数据上送时间
        private DateTime m_UPTIME;
        //记录时间
        private DateTime m_LOGTIME;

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
        /// 蓄电池电压
        /// </summary>
        public String CELL
        {
            // Battery voltage is held here as well as in DjCellInfo, so this record carries its
            // own string for it rather than referring to that class.
            get { return m_CELL; }
            set { m_CELL = value; }
        }

        /// <summary>
        /// 温度
        /// </summary>
        public String TEMPERATURE
        {
            get { return m_TEMPERATURE; }
            set { m_TEMPERATURE = value; }
        }
        
        /// <summary>
        /// 湿度
        /// </summary>
        public String HUMIDITY
        {
            get { return m_HUMIDITY; }
            set { m_HUMIDITY = value; }
        }

        /// <summary>
        /// 数据上送时间
        /// </summary>
        public DateTime UPTIME
        {
            // UPTIME and LOGTIME are separate values that this class neither sets nor compares, so
            // their order depends on whoever fills them in.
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
    }
}
