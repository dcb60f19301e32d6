/*
 * Each property reads and, where it has a setter, writes straight through to the wrapped hwp
 * object, so this class holds no state of its own.
 */
namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        /// <summary>
        /// Being dynamic, members used on this value are bound only at run time.
        /// </summary>
        public dynamic EngineProperties
        {
            get
            {
                return hwp.EngineProperties;
            }
            set
            {
                hwp.EngineProperties = value;
            }
        }

        public int CurMetatagState
        {
            get { return hwp.CurMetatagState; }
        }
        
        /// <summary>
        /// The int passes through unchanged, with no range check here.
        /// </summary>
        public int IsTrackChange
        {
            get { return hwp.IsTrackChange; }
            set
            {
                hwp.IsTrackChange = value;
            }
        }

        /// <summary>
        /// 추고 보호된 문서인지 여부
        /// </summary>
        public bool IsTrackChangePassword
        {
            get
            {
                return hwp.IsTrackChangePassword;
            }
        }
    }
}
