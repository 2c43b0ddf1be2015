/*
 * Handles upload tags with BizType 28. resolve copies the tag's interval and collect time onto the
 * handler and logs the raw hex. It then decodes each 8-character group of DataValue as a float
 * into a fresh DataList.
 */
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using System;
using System.Collections.Generic;

namespace SensorHub.LampNBServer
{
    public class ReactiveEnergyTagHandler : TagHandler
    {
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag))
                return false;
            UploadTag ut = tag as UploadTag;
            // Returns true only for an upload tag whose BizType is 28.
            if (ut.BizType != 28)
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
            session.Logger.Info("无功电能数据上传TAG：oid：" + ut.Oid + " 采集间隔: " + this.Interval
                + "采集时间：" + this.CollecTime + "上传数值：" + dataValue);

            this.DataList = new List<object>();
            int f32DataCount = len / 4;  //4路回路有4个浮点数，每个浮点数长度4
            // Taking the minimum means a DataValue shorter than Len implies is read only as far as
            // it goes. Len 16 with 16 characters gives 2 floats.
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

            // The bytes are taken in string order and interpreted in the host's byte order. On a
            // little-endian host "0000803F" gives 1.0.
            float retFloat = BitConverter.ToSingle(byteArray, 0);
            return retFloat;
        }
    }
}
