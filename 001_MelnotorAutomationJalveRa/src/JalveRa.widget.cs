/*
 * Converts between millimetres, inches, points and the program's unit, which is 7200 per inch and
 * 100 per point, and tests single bits of an option flag.
 */
using System;

using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        public static int MiliToHwpUnit(double mili)
        {
            // Rounds to the nearest unit, so 25.4 mm becomes 7200.
            return Convert.ToInt32(mili * 7200.0 / 25.4);
        }

        private static int MiliToHwpUnit_embededFunction(double mili)
        {
            return MiliToHwpUnit(mili);
        }

        public static double HwpUnitToMili(int hwpUnit)
        {
            return Convert.ToDouble(hwpUnit) / 7200.0 * 25.4;
        }

        private static double HwpUnitToInch(int hwpUnit)
        {
            return Convert.ToDouble(hwpUnit) / 7200.0;
        }

        private static double HwpUnitToPoint(int hwpUnit)
        {
            return Convert.ToDouble(hwpUnit) / 100.0;
        }

        private static int PointToHwpUnit(double point)
        {
            return Convert.ToInt32(point * 100.0);
        }

        /// <summary>
        /// Halves the flag depth times and checks whether the last halving dropped a 1 bit, so
        /// depth d tests bit d - 1. For 6 and depth 2 the flag goes 6, 3, 1, and 3 is odd, so the
        /// result is true. With depth 0 it returns true for any non-zero flag.
        /// </summary>
        public bool GetOptionFlagBool(int optionFlag, int depth)
        {
            double byte_depth = 0;
            for (int i = 0; i < depth; i++)
            {
                byte_depth = optionFlag / 2.0; //LSB의 bit를 확인하기 위해서 2로 나눈결과(소수 포함) 확인
                optionFlag = optionFlag / 2; //LSB bit 제거
            }
            if (Convert.ToInt32(byte_depth * 2.0) != (optionFlag * 2)) //나눈 결과와 원래의 값을 2로 나누어서 확인할 때, 동일하지 않으면 LSB bit는 1임.
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
