/*
 * Line widths valued -1 to 16: t010mm is 0 and so the default, tMinimum010 sits below it at -1,
 * and tMax500 sits above t500mm at 16.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum HwpLineWidth
    {
        tMinimum010 = -1,
        t010mm = 0,
        t012mm = 1,
        t015mm = 2,
        t020mm = 3,
        t025mm = 4,
        t030mm = 5,
        t040mm = 6,
        t050mm = 7,
        t060mm = 8,
        t070mm = 9,
        t100mm = 10,
        t150mm = 11,
        t200mm = 12,
        t300mm = 13,
        t400mm = 14,
        t500mm = 15,
        tMax500 = 16
    }
}
