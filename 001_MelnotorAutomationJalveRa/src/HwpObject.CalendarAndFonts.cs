/*
 * Forwards each call, with its arguments unchanged, to the member of the same name on the hwp
 * field and hands back whatever that member returns. Results, out values and any exceptions all
 * come from hwp. The methods share no state besides hwp, need no call order among themselves, and
 * add no checks or conversions of their own.
 */
using Microsoft.CSharp.RuntimeBinder;

namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        public bool ProtectPrivateInfo(string PotectingChar, object PrivatePatternType)
        {
            return hwp.ProtectPrivateInfo(PotectingChar, PrivatePatternType);
        }

        /// <summary>
        /// The out values are whatever hwp assigns. This wrapper reads none of them, so the year,
        /// month, day and lLeap reach the caller as given.
        /// </summary>
        public bool SolarToLunar(int sYear, int sMonth, int sDay, out int lYear, out int lMonth, out int lDay, out bool lLeap)
        {
            return hwp.SolarToLunar(sYear, sMonth, sDay, out lYear, out lMonth, out lDay, out lLeap);
        }

        /// <summary>
        /// Unlike SolarToLunar, the result arrives as one object passed through untouched, so
        /// callers must read its parts themselves.
        /// </summary>
        public object SolarToLunarBySet(int sYear, int sMonth, int sDay)
        {
            return hwp.SolarToLunarBySet(sYear, sMonth, sDay);
        }

        public bool LunarToSolar(int lYear, int lMonth, int lDay, bool lLeap, out int sYear, out int sMonth, out int sDay)
        {
            return hwp.LunarToSolar(lYear, lMonth, lDay, lLeap, out sYear, out sMonth, out sDay);
        }

        public object LunarToSolarBySet(int lYear, int lMonth, int lDay, bool lLeap)
        {
            return hwp.LunarToSolarBySet(lYear, lMonth, lDay, lLeap);
        }

        public string GetFontList(object langid)
        {
            return hwp.GetFontList(langid);
        }

        /// <summary>
        /// The int arguments reach hwp without any range check here.
        /// </summary>
        public bool ReplaceFont(int langid, string desFontName, int desFontType, string newFontName, int newFontType)
        {
            return hwp.ReplaceFont(langid, desFontName, desFontType, newFontName, newFontType);
        }

        public bool ScanFont()
        {
            return hwp.ScanFont();
        }

        public void ReleaseAction(object action)
        {
            hwp.ReleaseAction(action);
        }

        /// <summary>
        /// Nothing is cached locally, so GetUserInfo asks hwp again rather than reading a stored
        /// copy.
        /// </summary>
        public void SetUserInfo(int userInfoId, string Value)
        {
            hwp.SetUserInfo(userInfoId, Value);
        }

        public string GetUserInfo(int userInfoId)
        {
            return hwp.GetUserInfo(userInfoId);
        }

        public bool FileTranslate(string curLang, string transLang)
        {
            return hwp.FileTranslate(curLang, transLang);
        }

        public string GetTranslateLangList(string curLang)
        {
            return hwp.GetTranslateLangList(curLang);
        }

        public bool SetCurMetatagName(string tag)
        {
            return hwp.SetCurMetatagName(tag);
        }
    }
}
