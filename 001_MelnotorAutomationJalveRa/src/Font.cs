/*
 * Font choices with implicit values; None is 0, before the four named faces.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum Font
    {
        None,
        굴림체,
        HY헤드라인M,
        맑은고딕,
        신명조
    }
}
