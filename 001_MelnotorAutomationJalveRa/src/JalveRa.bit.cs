/*
 * Converts between an int and a list of six booleans, one per bit, with index 0 as the lowest bit;
 * for values 0 to 63 the two methods undo each other.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        /// <summary>
        /// Tests the bits from 32 down to 1 and subtracts each bit it sets; 13 sets index 3
        /// (leaving 5), index 2 (leaving 1) and index 0.
        /// </summary>
        public static List<bool> ConvertIntToFlagList(int i)
        {
            List<bool> flags = new List<bool>();
            for (int b=0;b<6;b++)
            {
                flags.Add(false);
            }

            if (i >= 0b100000) //32
            {
                flags[5] = true;
                i -= 0b100000;
            }
            if (i >= 0b010000) //16
            {
                flags[4] = true;
                i -= 0b010000;
            }
            if (i >= 0b001000) //8
            {
                flags[3] = true;
                i -= 0b001000;
            }
            if (i >= 0b000100) //4
            {
                flags[2] = true;
                i -= 0b000100;
            }
            if (i >= 0b000010)//2
            {
                flags[1] = true;
                i -= 0b000010;
            }
            if (i >= 0b000001)//1
            {
                flags[0] = true;
            }
            return flags;
        }

        /// <summary>
        /// Needs at least six entries; adds 2 to the power of the index for each true entry, so
        /// indexes 0, 2 and 3 give 1 + 4 + 8 = 13.
        /// </summary>
        public static int ConvertFlagListToInt(List<bool> flags)
        {
            int i = 0;
            int b = 1;
            for (int j = 0; j < 6; j++)
            {
                i += Convert.ToInt32(flags[j]) * b;
                b = b * 2;
            }
            return i;
        }
    }
}
