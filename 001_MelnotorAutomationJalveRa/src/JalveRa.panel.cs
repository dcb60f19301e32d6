/*
 * Date helpers and an RGB wrapper. TodayString formats the current date as a four-digit year, a
 * two-digit month and a two-digit day separated by dots. GetDayOfWeek maps each DayOfWeek to its
 * one-syllable Korean name. RGBColor casts each component to byte, and in the default unchecked
 * context that wraps values above 255, so 256 becomes 0.
 */
using System;

using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        public string TodayString()
        {
            return DateTime.Now.ToString("yyyy.MM.dd");
        }

        public string TodayWeekDay()
        {
            return GetDayOfWeek(DateTime.Now);

        }

        internal static string GetDayOfWeek(DateTime dt)
        {
            string dayOfWeek = "";
            switch (dt.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    dayOfWeek = "일";
                    break;
                case DayOfWeek.Monday:
                    dayOfWeek = "월";
                    break;
                case DayOfWeek.Tuesday:
                    dayOfWeek = "화";
                    break;
                case DayOfWeek.Wednesday:
                    dayOfWeek = "수";
                    break;
                case DayOfWeek.Thursday:
                    dayOfWeek = "목";
                    break;
                case DayOfWeek.Friday:
                    dayOfWeek = "금";
                    break;
                case DayOfWeek.Saturday:
                    dayOfWeek = "토";
                    break;
            }
            return dayOfWeek;
        }

        // total widget ==

        public int RGBColor(int red, int green, int blue)
        {
            return hwp.RGBColor((byte)red, (byte)green, (byte)blue);
        }
    }
}
