/*
 * Two names, HeadingType as 0 and Bullet as 1, as in PsetParaNumberBullet.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetBulletDlg
    {
        HeadingType,
        Bullet
    }
}
