/*
 * Holds one liquid-level reading for JSON output: the inherited uptime string plus a float level,
 * both set by the constructor.
 */
using SensorHub.Servers.JsonFormat;

namespace SensorHub.Liquid
{
    public class LiquidDatasJson:DatasJson
    {
        private float _level;
        public float level
        {
            get { return _level; }
            set { _level = value; }
        }
        public LiquidDatasJson(string uptime, float level)
        {
            base.uptime = uptime;
            this.level = level;
        }
    }
}
