/*
 * Recognises upload tags of business type 0x15, stores their collection interval and time on the
 * base handler, and turns the hex payload into a list of floats. isThisTag must accept a tag
 * before resolve runs, because resolve casts without a check.
 */
using System;
using System.Collections.Generic;

using SensorHub.Servers.Commands.RALDEZACommands;

using SensorHub.Utility;

namespace SensorHub.LampNB
{
    public class PowerTagHandler : TagHandler
    {
        /// <summary>
        /// Only an UploadTag whose BizType is 0x15 matches; any other tag type returns false.
        /// </summary>
        public override bool isThisTag(Tag tag)
        {
            if (tag is UploadTag)
            {
                UploadTag _tag = tag as UploadTag;
                if (_tag.BizType != 0x15)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        public override void resolve(Tag tag, Servers.RaldezaSession session)
        {
            UploadTag _tag = tag as UploadTag;
            base.Interval = _tag.CollectInter;
            base.CollecTime = _tag.CollectTime;
            int len = _tag.Len;
            string value = _tag.DataValue;
            session.Logger.Info("功率数据上传TAG：oid："
                + _tag.Oid + " 采集间隔: "
                + base.Interval + "采集时间："
                + base.CollecTime + "上传数值："
                + value);
            base.DataList = new List<object>();
            // Each value takes 4 bytes, or 8 hex characters, so Len=8 with a 16-character value
            // gives two floats; a shorter string limits the count, and trailing characters are
            // ignored.
            int count = Math.Min(len / 4, value.Length / 8);
            for (int i = 0; i < count; i++)
            {
                float temp = this.strHexToFloat(value.Substring(i * 8, 8));
                this.DataList.Add(temp);
            }
        }

        private float strHexToFloat(string src)
        {
            if (src.Length != 8)
                return 0;
            else
            {
                // The bytes keep the string's order and ToSingle reads them in host byte order, so
                // on a little-endian host "0000803F" yields 1.0; non-hex text throws
                // FormatException.
                byte[] bytes = { byte.Parse(src.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                                   byte.Parse(src.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                                   byte.Parse(src.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                                   byte.Parse(src.Substring(6, 2), System.Globalization.NumberStyles.HexNumber)};
                return BitConverter.ToSingle(bytes, 0);
            }
        }
    }
}
