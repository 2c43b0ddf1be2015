/*
 * Handles upload tags with BizType 14. resolve stores the tag's collect interval and time on the
 * handler and logs the tag. It then splits DataValue into 8-hex-digit groups and converts each to
 * a float in DataList, bounded by both the declared length and the available text.
 */
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using System;
using System.Collections.Generic;

namespace SensorHub.LampNBServer
{
    /// <summary>
    ///  电流报文解析tag处理
    /// </summary>
    public class ElectricityTagHandler : TagHandler
    {
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag))
                return false;
            UploadTag ut = tag as UploadTag;
            // Any tag that is not an upload tag, or has another BizType, is declined.
            if (ut.BizType != 14)
                return false;

            return true;
        }

        public override void resolve(Tag tag, RaldezaSession session)
        {
            //读取tag并解析
            UploadTag ut = tag as UploadTag;
            this.Interval = ut.CollectInter;
            this.CollecTime = ut.CollectTime;
            int len = ut.Len;
            string dataValue = ut.DataValue;
            session.Logger.Info("电流数据上传TAG：oid：" + ut.Oid + " 采集间隔: " + this.Interval
                + "采集时间：" + this.CollecTime + "上传数值：" + dataValue);

            this.DataList = new List<object>();
            int f32DataCount = len / 4;  //4路回路有4个浮点数，每个浮点数长度4
            // Len/4 sets the float count, capped at DataValue.Length/8. Len 16 with 40 hex
            // characters still yields only 4 floats, and a null value yields none.
            f32DataCount = Math.Min(f32DataCount, dataValue == null ? 0 : dataValue.Length / 8);
            for (int i = 0; i < f32DataCount; i++)
            {
                float f32Data = strHexToFloat(dataValue.Substring(i * 8, 8));
                this.DataList.Add(f32Data);
            }
        }

        private float strHexToFloat(string src)
        {
            if (src.Length != 8)
            {
                return 0;
            }
            byte[] byteArray = { Byte.Parse(src.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                    Byte.Parse(src.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                    Byte.Parse(src.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                    Byte.Parse(src.Substring(6, 2), System.Globalization.NumberStyles.HexNumber)};

            // ToSingle reads the four parsed bytes in host byte order. On a little-endian host
            // "0000803F" yields 1.0.
            float retFloat = BitConverter.ToSingle(byteArray, 0);
            return retFloat;
        }
    }
}
