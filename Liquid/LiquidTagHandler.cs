/*
 * Decodes an upload tag of business type 0x03 into level readings. resolve copies the tag's
 * interval and collection time, then splits the hex DataValue into 8-character groups and reads
 * each as a 4-byte float. Values outside [0, 10) become null placeholders. Liquid.cs reads
 * DataList together with Interval and CollecTime to timestamp each point.
 */
using System;
using System.Collections.Generic;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers;

namespace SensorHub.Liquid
{
    public class LiquidTagHandler:TagHandler
    {
        ////bizType=0x03,液位采集
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag))
            {
                return false;
            }
            else
            {
                UploadTag temptag = tag as UploadTag;
                return (temptag.BizType == 0x03);
            }
        }

        public override void resolve(Tag tag, RaldezaSession session)
        {
            // resolve does not call isThisTag. Liquid.cs reaches it only from its BizType 0x03
            // branch.
            UploadTag temptag = tag as UploadTag;
            this.Interval = temptag.CollectInter;
            this.CollecTime = temptag.CollectTime;
            int len = temptag.Len;
            string dataValue = temptag.DataValue;

            session.Logger.Info("液位数据上传TAG：oid："+tag.Oid + " 采集间隔: " + this.Interval + "采集时间：" + this.CollecTime + "上传数值：" + dataValue);
            this.DataList = new List<object>();
            // The count is limited by both the declared length and the characters available. For
            // example, Len 12 with a 16-character DataValue gives min(3, 2) = 2 readings, and a
            // null DataValue gives none.
            int count = Math.Min(len / 4, dataValue == null ? 0 : dataValue.Length / 8);
            for (int i = 0; i < count; i++)
            {
                float value = strHexToFloat(dataValue.Substring(i * 8, 8));
                // Readings outside the range [0, 10) are dropped, and NaN also fails this test.
                // A dropped point keeps its place as null, so later readings keep their timestamps.
                if (value >= 0 && value < 10)
                {
                    this.DataList.Add(value);
                }
                else
                {
                    this.DataList.Add(null);
                }
                
            }
        }
        /// <summary>
        /// The hex pairs become bytes in string order, and BitConverter then reads them in machine
        /// byte order. On little-endian, "0000803F" gives 1.0f. A string of any other length
        /// returns 0, which resolve keeps as a valid reading.
        /// </summary>
        private float strHexToFloat(string src)
        {
            if (src.Length != 8)
                return 0;
            byte[] src1 = new byte[4];
            src1[0] = byte.Parse(src.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            src1[1] = byte.Parse(src.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            src1[2] = byte.Parse(src.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            src1[3] = byte.Parse(src.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);

            float value=BitConverter.ToSingle(src1, 0);
            return value;
        }
    }
    
}
