/*
 * Wraps the host's view-properties object for display options and zoom settings. Display toggles
 * are read from the OptionFlag item, which is split into a bool list. They are changed only by
 * running the matching toggle action when the current state differs from the requested one. Zoom
 * and page settings pass straight through to the wrapped object, except ZoomType, which runs a
 * ViewZoom action.
 */
using System;
using System.Collections.Generic;

namespace Melnotor.Automation.JalveRa {
	public class HwpViewProperties {
		JalveRa hwp;
		dynamic viewProperties;
		public HwpViewProperties(JalveRa hwp) {
			this.hwp = hwp;
			viewProperties = hwp.hwp.ViewProperties;
		}

		public void CreateItemArray(string wszItemName, int pVal) {
			viewProperties.CreateItemArray(wszItemName, pVal);
		}
		public dynamic HSet {
			get {
				return viewProperties.HSet;
			}
			set {
				viewProperties.HSet = value;
			}
		}
		public int OptionFlag {
			get {
				return Convert.ToInt32(viewProperties.Item("OptionFlag"));
			}
		}
		/// <summary>
		/// Re-read from OptionFlag on every access and never cached, so each setter sees the state
		/// before it acts.
		/// </summary>
		public List<bool> OptionFlagList {
			get => JalveRa.ConvertIntToFlagList(OptionFlag);
		}
		public bool ViewPaper {
			// Flag 0 is inverted, so the toggle runs when the flag equals the requested value.
			get => !OptionFlagList[0];
			set {
				if (OptionFlagList[0] == value) {
					hwp.Run(Act.ViewOptionPaper, 1);
				}
				
			}
		}
		public bool ViewCtrlMark {
			get => OptionFlagList[1];
			set {
				var beforeValue = OptionFlagList[1];
				if (beforeValue != value) {
					// Turning control marks on first turns paragraph marks on. The ViewParaMark
					// setter calls back only when turning marks off, so this cannot loop.
					if(!beforeValue) {
						ViewParaMark = true;
					}
					hwp.Run(Act.ViewOptionCtrlMark, 1);	//조판 부호 보기 토글을 수행
				}
			}
		}
		internal void SwitchViewCtrlMark() {							//조판 부호 보기 수행 > 조판 부호 안뜨는 현상 방지
			hwp.Run(Act.ViewOptionCtrlMark, 1);
		}

		public bool ViewParaMark {
			get => OptionFlagList[2];
			set {
				var beforeValue = OptionFlagList[2];
				if (beforeValue != value) {
					// Turning paragraph marks off first turns control marks off.
					if(beforeValue) { 
						ViewCtrlMark = false;
					}
					hwp.Run(Act.ViewOptionParaMark, 1);
				}
			}
		}
		public bool ViewGuideLine {
			get => OptionFlagList[3];
			set {
				if (OptionFlagList[3] != value) {
					hwp.Run(Act.ViewOptionGuideLine, 1);
				}
			}
		}
		public bool ViewGrid {
			get => OptionFlagList[4];
		}
		public bool ViewPicture {
			// Inverted like ViewPaper.
			get => !OptionFlagList[5];
			set {
				if (OptionFlagList[5] == value) {
					hwp.Run(Act.ViewOptionPicture, 1);
				}
			}
		}

		public ushort ZoomType {
			get => viewProperties.ZoomType;
			set {
				// The value is applied by creating the ViewZoom parameter set, filling ZoomType,
				// then executing it, in that order.
				hwp.CreateActionAndParameterSet(Act.ViewZoom, true);
				hwp.SetItem(nameof(ZoomType), value);
				hwp.Act_Execute_set();
			}
		}

		public ushort ZoomRatio {
			get => viewProperties.ZoomRatio;
			set {
				viewProperties.ZoomRatio = value;
			}
		}

		public ushort ZoomCntX {
			get => viewProperties.ZoomCntX;
			set {
				viewProperties.ZoomCntX = value;
			}
		}
		public ushort ZoomCntY {
			get => viewProperties.ZoomCntY;
			set {
				viewProperties.ZoomCntY = value;
			}
		}

		public ushort ZoomMirror {
			get => viewProperties.ZoomMirror;
			set {
				viewProperties.ZoomMirror = value;
			}
		}

		public ushort PageDir {
			get => viewProperties.PageDir;
			set {
				viewProperties.PageDir = value;
			}
		}

		public ushort MouseWheelDir {
			get => viewProperties.MouseWheelDir;
			set {
				viewProperties.MouseWheelDir = value;
			}
		}

		public ushort ZoomCustomDlg {
			get => viewProperties.ZoomCustomDlg;
			set {
				viewProperties.ZoomCustomDlg = value;
			}
		}


		public ushort DragDrop {
			get => viewProperties.DragDrop;
			set {
				viewProperties.DragDrop = value;	//0:없음.1:이동.2;복사
			}
		}

	}
}
