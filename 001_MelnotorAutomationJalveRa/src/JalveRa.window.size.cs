/*
 * Sets the active program window's position and size. The private helper gives the window the
 * primary screen's full height and a share of its width, placed against the right edge.
 */
using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        internal void SetHwpWindowPosition(int top, int left)
        {
            HwpWindow mainWindow = ActiveWindow;
            mainWindow.Top = top;
            mainWindow.Left = left;
        }

        internal void SetHwpWindowSize(int height, int width)
        {
            HwpWindow mainWindow = ActiveWindow;
            mainWindow.Height = height;
            mainWindow.Width = width;
        }

        /// <summary>
        /// For a 1920 by 1080 screen and 0.4, the window is 768 wide and 1080 high, at top 0 and
        /// left 1152; without a primary screen the first screen is used.
        /// </summary>
        private void SetHwpWindowPosition_RightConerOfPrimaryScreen(double widthRatio)
        {
            Screen primary_scr = Screen.PrimaryScreen ?? Screen.AllScreens[0];
            double heightOfScreen = primary_scr.Bounds.Height;
            double widthOfScreen = primary_scr.Bounds.Width;

            HwpWindow hwpWindow = ActiveWindow;
            hwpWindow.Height = (int)heightOfScreen;
            hwpWindow.Width = (int)(widthOfScreen * widthRatio);
            hwpWindow.Top = 0;
            hwpWindow.Left = (int)(widthOfScreen * (1.0 - widthRatio));

        }
    }
}
