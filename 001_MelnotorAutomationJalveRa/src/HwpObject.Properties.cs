/*
 * Exposes members of the wrapped hwp object as properties of this partial class. Each getter reads
 * straight through to hwp, and the shape setters write straight back to it, so nothing is cached
 * except in the window check below.
 */
using System;

namespace Melnotor.Automation.JalveRa;

public partial class HwpObject
{
    public dynamic CellShape { get => hwp.CellShape; set => hwp.CellShape = value; }
    public dynamic CharShape { get => hwp.CharShape; set => hwp.CharShape = value; }
    public dynamic HeadCtrl => hwp.HeadCtrl;
    public dynamic LastCtrl => hwp.LastCtrl;
    public dynamic CurSelectedCtrl => hwp.CurSelectedCtrl;
    public dynamic ParaShape { get => hwp.ParaShape; set => hwp.ParaShape = value; }
    public dynamic ParentCtrl => hwp.ParentCtrl;
    public dynamic ViewProperties => hwp.ViewProperties;
    public string Path => hwp.Path;
    public bool IsPrivateInfoProtected => hwp.IsPrivateInfoProtected;
    public dynamic Application => hwp.Application;
    public dynamic XHwpMessageBox => hwp.XHwpMessageBox;
    public dynamic HwpDocuments => hwp.XHwpDocuments;
    /// <summary>
    /// The stored hwpWindows is returned only when it is non-null and Equals the current
    /// hwp.XHwpWindows. Otherwise the live value is returned without being stored.
    /// </summary>
    public dynamic HwpWindows => hwpWindows != null && hwpWindows.Equals(hwp.XHwpWindows) ? hwpWindows : hwp.XHwpWindows;

    public dynamic HParameterSet => hwp.HParameterSet;
    public dynamic HAction => hwp.HAction;
    public dynamic XHwpODBC => hwp.XHwpODBC;
    public string Version => hwp.Version;
}
