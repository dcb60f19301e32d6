/*
 * Gradation kinds numbered from 1, so no member has the default value 0.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum HwpGradation 
    {
        Linear = 1,
        원형 = 2,
        원뿔형 = 3,
        사각형 = 4
    }
}
