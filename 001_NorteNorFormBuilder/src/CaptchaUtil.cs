/*
 * Produces a small arithmetic captcha. GetCaptchaCode returns a three-character expression such as
 * "8-3" together with its numeric answer. CreateCaptchaImage renders any given string into a 60×40
 * GIF and returns its bytes. The caller passes the text from the first method to the second and
 * keeps the answer for comparison. The image has gray curves for noise, a random font for each
 * character, one random color for the whole string and a random tilt for each digit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Web;

namespace NorteNor.FormBuilder
{
    public class CaptchaUtil
    {
        public static Tuple<string, int> GetCaptchaCode()
        {
            int iAnswer = 0;
            char[] operators = { '+', '-', '*' };
            string captchaText = string.Empty;
            char digit;
            Random r = new Random();
            // Random.Next() is never negative, so % 10 keeps each operand in 0..9; this is what
            // keeps each operand to one character.
            int intFirstNum = r.Next() % 10;
            int intSecondNum = r.Next() % 10;

            // The upper bound is exclusive, so the index is 0, 1 or 2.
            char charOperator = operators[r.Next(0, operators.Length)];

            switch (charOperator)
            {
                case '+':
                    iAnswer = intFirstNum + intSecondNum;
                    break;
                case '-':
                    // Operands are swapped so the answer is never negative: drawing 3 and 8 yields
                    // the text "8-3" with answer 5.
                    if (intFirstNum < intSecondNum)
                    {
                        int temp;
                        temp = intFirstNum;
                        intFirstNum = intSecondNum;
                        intSecondNum = temp;
                    }
                    iAnswer = intFirstNum - intSecondNum;
                    break;
                case '*':
                    iAnswer = intFirstNum * intSecondNum;
                    break;
            }

            // Adding the code of '0' turns a value in 0..9 into its digit character.
            digit = (char)(intFirstNum + 0x30);
            captchaText += digit.ToString();

            captchaText += charOperator.ToString();

            digit = (char)(intSecondNum + 0x30);
            captchaText += digit.ToString();

            return new Tuple<string, int>(captchaText, iAnswer);
        }

        public static byte[] CreateCaptchaImage(string randomCode)
        {
            var image = new Bitmap(60, 40); //Image对象
            Graphics gs = Graphics.FromImage(image);//画图面，GDI+绘图
            gs.Clear(Color.AliceBlue);//清除背景色：设置为AliceBlue
            Random randomNum = new Random();
            // Each of the two Bezier curves runs from the left edge to the right edge through two
            // random control points.
            for (int i = 0; i < 2; i++)
            {
                Point p1 = new Point(0, randomNum.Next(image.Height));
                Point p2 = new Point(randomNum.Next(image.Width), randomNum.Next(image.Height));
                Point p3 = new Point(randomNum.Next(image.Width), randomNum.Next(image.Height));
                Point p4 = new Point(image.Width, randomNum.Next(image.Height));
                Point[] points = { p1, p2, p3, p4, };
                using (Pen penA = new Pen(Color.Gray, 1))
                {
                    gs.DrawBeziers(penA, points);
                }
            }

            using (StringFormat sf = new StringFormat(StringFormatFlags.NoClip))
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                Color[] c = { Color.Black, Color.Red, Color.DarkBlue, Color.Green, Color.Orange, Color.Brown, Color.DarkCyan, Color.Purple, Color.BlueViolet };
                string[] font = { "Verdana", "Microsoft Sans Serif", "Comic Sans MS", "Arial", "宋体" };
                // Next(8) yields 0..7, so one of the first eight colors is used for every
                // character.
                int cindex = randomNum.Next(8);
                foreach (var ch in randomCode.ToCharArray())
                {
                    var findex = randomNum.Next(5);
                    using (Font f = new Font(font[findex], 16, FontStyle.Bold))
                    {
                        using (Brush b = new SolidBrush(c[cindex]))
                        {
                            // The transforms accumulate across characters. Each character moves
                            // the origin by (15,20), is drawn, then moves back by (-2,-20), for a
                            // net step of 13 pixels right. The three centers land near x=16, 29
                            // and 42, all at y=21.
                            Point dot = new Point(15, 20);
                            float angle = randomNum.Next(-45, 45);//转动的度数
                            switch (ch)
                            {
                                case '+':
                                case '-':
                                case '*':
                                    gs.TranslateTransform(dot.X, dot.Y);//移动光标到指定位置
                                    gs.DrawString(ch.ToString(), f, b, 1, 1, sf);
                                    gs.TranslateTransform(-2, -dot.Y);//移动光标到指定位置
                                    break;
                                default:
                                    gs.TranslateTransform(dot.X, dot.Y);//移动光标到指定位置
                                    gs.RotateTransform(angle);
                                    gs.DrawString(ch.ToString(), f, b, 1, 1, sf);
                                    gs.RotateTransform(-angle);
                                    gs.TranslateTransform(-2, -dot.Y);//移动光标到指定位置
                                    break;
                            }
                        }
                    }
                }
                // The bitmap is written as GIF into memory before the Graphics and Bitmap are
                // disposed, and the byte copy is taken afterward.
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                    gs.Dispose();
                    image.Dispose();
                    return ms.ToArray();
                }
            }
        }

    }
}
