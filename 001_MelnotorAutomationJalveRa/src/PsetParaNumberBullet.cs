/*
 * Same two names and values as PsetBulletDlg: HeadingType 0, Bullet 1.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetParaNumberBullet
    {
        HeadingType,
        Bullet
    }
}
