/*
 * Accepts upload tags of business type 23 and converts their hex payload into floats. resolve
 * keeps the collect interval and time, logs the raw data, and fills a new DataList with one float
 * per 4 bytes, so values from earlier calls are dropped.
 */
using SensorHub.Servers.Commands.RALDEZACommands;
using System;
using System.Collections.Generic;

namespace SensorHub.LampNBServer
{
    public class ReactivePowerTagHandler : TagHandler
    {
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag))
                return false;
            UploadTag uplodTag = tag as UploadTag;
            if (uplodTag.BizType != 23)
                return false;
            return true;
        }

        public override void resolve(Tag tag, Servers.RaldezaSession session)
        {
            UploadTag uplodTag = tag as UploadTag;
            this.Interval = uplodTag.CollectInter;
            this.CollecTime = uplodTag.CollectTime;
            int len = uplodTag.Len;
            var dataValue = uplodTag.DataValue;
            session.Logger.Info("无功功率数据上传TAG：oid：" + tag.Oid + " 采集间隔: " + this.Interval + "采集时间：" + this.CollecTime + "上传数值：" + dataValue);
            this.DataList = new List<object>();
            // Len is in bytes, so Len 16 yields four values. Any remainder below 4 is skipped, and
            // DataValue must be at least Len*2 characters long or Substring throws.
            var tagNum = len / 4;
            for (int i = 0; i < tagNum; i++)
            {
                float f = this.strHexToFloat(dataValue.Substring(i * 8, 8));
                this.DataList.Add(f);//当前值
            }
        }

        private float strHexToFloat(string src)
        {
            if (src.Length != 8)
                return 0;
            Byte[] OutBytes = { byte.Parse(src.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                                byte.Parse(src.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                                byte.Parse(src.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                                byte.Parse(src.Substring(6, 2), System.Globalization.NumberStyles.HexNumber)};

            // Reads the four bytes with the host's byte order; on little-endian machines
            // "0000803F" gives 1.0.
            float outFloat = BitConverter.ToSingle(OutBytes, 0);
            return outFloat;
        }
    }
}
