/*
 * A message body made of a body type, a cell number, any data object and a log time. The
 * two-argument constructor leaves cell at 0 and datas null.
 */
namespace SensorHub.Servers
{
    public class Body
    {
        // 根据数据类别使用不同的datas
        public string bType { get; set; } // config

        public int cell { get; set; }

        /// <summary>
        /// Declared as object, so any list or object can be placed here and serialized as it is.
        /// </summary>
        public object datas { get; set; } // 通过 list 的方式转化为 json

        public string logTime { get; set; }

        public Body( string bType,string logTime)
        {
            
            this.bType = bType;
            this.logTime = logTime;
        }
        public Body(string bType, int cell, object datas, string logTime)
        {
            this.bType = bType;
            this.cell = cell;
            this.datas = datas;
            this.logTime = logTime;
        }
    }
}
