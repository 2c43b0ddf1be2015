/*
 * Decodes uploaded tilt readings from tags whose business type is 4. isThisTag accepts only
 * UploadTag instances with BizType 4. resolve then copies the interval and collection time and
 * converts the hex payload, six characters per reading, into floats stored in Data.
 */
using System;
using SensorHub.Utility;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers;

namespace SensorHub.Dig
{
    public class SpeedTagHandler : TagHandler
    {
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag))
                return false;
            UploadTag upTag = tag as UploadTag;
            return upTag.BizType == 4;
        }

        public override void resolve(Tag tag, Servers.RaldezaSession session)
        {
            UploadTag upTag = tag as Servers.Commands.RALDEZACommands.UploadTag;
            this.Interval = upTag.CollectInter;
            this.CollecTime = upTag.CollectTime;
            int len = upTag.Len;
            string hexStr = upTag.DataValue;
            //--倾斜角状态   3字节   +Y 轴向倾斜角方向  + -XY倾斜角度 --以下都是倾角传感器-->
            float[] pvs_FL = new float[3750];
            // The reading count is the smallest of Len/3, the buffer size and the number of whole
            // six-character groups, so a short or null payload is never read past its end; e.g.
            // Len 9 with 12 hex characters gives 2 readings.
            int pvs_lengthDIV3 = len / 3;
            int hexCount = hexStr == null ? 0 : hexStr.Length / 6;
            pvs_lengthDIV3 = Math.Min(pvs_lengthDIV3, Math.Min(pvs_FL.Length, hexCount));
            for (int i = 0; i < pvs_lengthDIV3; i++)
            {
                pvs_FL[i] = strHexToFloat(hexStr.Substring(i * 6, 6));
            }
            // Unfilled slots stay 0, so Data always holds 3750 entries.
            this.Data = pvs_FL;
        }

        private float strHexToFloat(string src)
        {
            if (src.Length != 6)
                return 0;
            short s_X = Int16.Parse(src.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            short s_Y = Int16.Parse(src.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            short s_DIR = Int16.Parse(src.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            // When the top bit of the first byte is set, 0xff is subtracted from each byte; e.g.
            // 80 00 00 becomes -127, -255, -255, which gives -8388607 below.
            if ((s_X & 0x80) == 0x80)
            {
                s_X = Convert.ToInt16(s_X - 0xff);
                s_Y = Convert.ToInt16(s_Y - 0xff);
                s_DIR = Convert.ToInt16(s_DIR - 0xff);
            }
            // The three bytes form one value that is multiplied by 5 as an integer, then divided;
            // e.g. 00 01 00 gives 256*5 = 1280, /83.88607 ≈ 15.259, /100000 ≈ 0.000153.
            float m_RE = (s_X * 65536 + s_Y * 256 + s_DIR) * 5 / 83.88607f / 100000f;
            return m_RE;
        }
    }
}
