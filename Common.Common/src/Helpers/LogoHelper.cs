using Common.Common.Extensions;
using Common.Common.Generics;
using Common.Common.Items.Logo;
using System;
using System.Drawing;
using System.Linq;
using System.Text;

namespace Common.Common.Helpers
{
    public class LogoHelper : Singleton<LogoHelper>
    {
        /// <summary>
        /// 원본 파일을 디코딩하는 작업
        /// </summary>
        /// <param name="imgFile"></param>
        /// <returns></returns>
        public LogoItem LoadLogo(string imgFile)
        {
            // Sets how many low bits are read from each colour channel.
            int rBlankSize = 1;//right blank size 오른쪽 1비트는 뒤에 숨겨진 내용을 드러내기 때문에 0으로 세팅한다. Defalut : 1
            var LogoInfo = new LogoItem();

            var bytes = FileExtensions.ToFileToByteArray(imgFile);
            // A null image means the bytes could not be read as an image, and the caller then gets
            // null instead of an empty LogoItem.
            var result = FileExtensions.ToByteArrayToImage(bytes);

            if (result == null)
                return null;

            var bi = new Bitmap(result);

            var binaryStringBuilder = new StringBuilder();

            var pixelCount = 0;
            // Pixels are read column by column, x outer and y inner; the payload must be written
            // in the same order.
            for (var x = 0; x < bi.Width; x++)
            {
                for (var y = 0; y < bi.Height; y++)
                {
                    Color c = bi.GetPixel(x, y);

                    pixelCount += 1; //총 픽셀 카운트를 파악한다.

                    string binary = c.ToGetBin(rBlankSize);//그 픽셀의 오른쪽에 숨겨진 통이를 구함

                    binaryStringBuilder.Append(binary); //ASCII 바이너리가 될 때까지 계속 더함.
                }
            }

            bi.Dispose();
            result.Dispose();

            var binaryString = binaryStringBuilder.ToString();
            binaryStringBuilder.Clear();

            // Bits are taken 8 at a time; a zero byte ends the text, and any bits left over after
            // the last full byte are ignored.
            while (binaryString.Length >= 8)
            {
                var block = binaryString.Left(8);
                binaryString = binaryString.Substring(8);

                if (block == "00000000")
                    break;
                else
                {
                    string str = block.ToGetStringFromBinaryString();
                    binaryStringBuilder.Append(str);
                }
            }

            string txt = binaryStringBuilder.ToString();

            // Text without the "TELRILIX:" prefix yields an empty LogoItem instead of null.
            if (txt.IsNotNullOrEmpty() && txt.StartsWith("TELRILIX:"))
            {
                var json = txt.CropStart("TELRILIX:").Trim();
                LogoInfo = Singleton<JsonHelper>.Instance.DeserizalizeObject<LogoItem>(json);
            }

            return LogoInfo;
        }
    }
}
