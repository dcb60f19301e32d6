/*
 * Wraps the hwp field: every method here passes its arguments unchanged to the hwp member of the
 * same name and returns that member's result, adding no checks, state or conversions of its own.
 * Behaviour for null, zero or out-of-range arguments is therefore whatever hwp does.
 */
using Microsoft.CSharp.RuntimeBinder;

namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        public string GetPageText(int pgno, object option)
            => this.hwp.GetPageText(pgno, option);

        public bool SetBarCodeImage(
          string lpImagePath,
          int pgno,
          int index,
          int X,
          int Y,
          int Width,
          int Height)
            => this.hwp.SetBarCodeImage(lpImagePath, pgno, index, X, Y, Width, Height);

        public int GetMessageBoxMode() => this.hwp.GetMessageBoxMode();

        public int SetMessageBoxMode(int Mode) => this.hwp.SetMessageBoxMode(Mode);

        public string GetBinDataPath(int binid) => this.hwp.GetBinDataPath(binid);

        public bool SetDRMAuthority(int authority) => this.hwp.SetDRMAuthority(authority);

        /// <summary>
        /// The result comes back typed as object, whatever hwp actually creates for the given set
        /// id.
        /// </summary>
        public object CreateSet(string setidstr) => this.hwp.CreateSet(setidstr);

        public string GetHeadingString() => this.hwp.GetHeadingString();

        public void SetTitleName(string Title) => this.hwp.SetTitleName(Title);

        /// <summary>
        /// All six out values are assigned by the hwp call itself, and the bool is hwp's result
        /// returned as is.
        /// </summary>
        public bool GetSelectedPos(
          out int slist,
          out int spara,
          out int spos,
          out int elist,
          out int epara,
          out int epos)
            => this.hwp.GetSelectedPos(out slist, out spara, out spos, out elist, out epara, out epos);

        public bool GetSelectedPosBySet(object sset, object eset)
            => this.hwp.GetSelectedPosBySet(sset, eset);

        /// <summary>
        /// The password goes to hwp exactly as given, with no local validation.
        /// </summary>
        public bool SetPrivateInfoPassword(string Password)
            => this.hwp.SetPrivateInfoPassword(Password);

        public bool RegisterPrivateInfoPattern(int PrivateType, string PrivatePattern)
            => this.hwp.RegisterPrivateInfoPattern(PrivateType, PrivatePattern);

        public int FindPrivateInfo(int PrivateType, object PrivateString)
            => this.hwp.FindPrivateInfo(PrivateType, PrivateString);
    }
}
