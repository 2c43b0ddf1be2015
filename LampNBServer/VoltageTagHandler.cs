/*
 * Recognises upload tags of business type 15 as voltage readings and decodes their hex payload
 * into floats. resolve copies the collection interval and time from the tag, logs them, then fills
 * DataList with one value per 4 units of tag length.
 */
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using SuperSocket.SocketBase.Logging;
using System;
using System.Collections.Generic;

namespace SensorHub.LampNBServer
{
    public class VoltageTagHandler : TagHandler
    {
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag))
            {
                return false;
            }

            UploadTag t = tag as UploadTag;
            if (t.BizType != 15)
            {
                return false;
            }

            return true;
        }


        public override void resolve(Tag tag, RaldezaSession session)
        {
            UploadTag t = tag as UploadTag;
            Interval = t.CollectInter;
            CollecTime = t.CollectTime;

            int len = tag.Len;
            string value = tag.DataValue;

            ILog log = session.Logger;

            log.Info("电压数据上传TAG：oid：" + tag.Oid
                       + " 采集间隔: " + Interval + "采集时间：" + CollecTime + "上传数值：" + value);



            DataList = new List<Object>();
            // Each value takes 4 of Len and 8 hex characters of DataValue; e.g. Len 12 gives 3
            // floats from characters 0-7, 8-15 and 16-23, and a remainder below 4 is ignored.
            int num = len / 4;
            for (int i = 0; i < num; i++)
            {
                float data = strHexToFloat(value.Substring(i * 8, 8));
                DataList.Add(data);
            }

        }

        private float strHexToFloat(string src)
        {
            if (src.Length != 8)
            {
                return 0;
            }
            // Bytes keep text order and BitConverter reads them in host byte order, so on
            // little-endian machines the first hex pair is the float's lowest byte.
            byte[] m_Byte = new byte[4] { byte.Parse(src.Substring(0, 2), System.Globalization.NumberStyles.HexNumber), byte.Parse(src.Substring(2, 2), System.Globalization.NumberStyles.HexNumber), byte.Parse(src.Substring(4, 2), System.Globalization.NumberStyles.HexNumber), byte.Parse(src.Substring(6, 2), System.Globalization.NumberStyles.HexNumber) };
            Single result = BitConverter.ToSingle(m_Byte, 0);
            return result;
        }
    }
}
