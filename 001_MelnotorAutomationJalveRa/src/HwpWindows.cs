/*
 * Wraps the HwpWindows collection taken from the given JalveRa object's inner hwp member. Calls
 * are passed straight through to that collection, and single windows come back wrapped in
 * HwpWindow objects.
 */
using System;
using Melnotor.Automation.JalveRa;

namespace Melnotor.Automation.JalveRa;
public class HwpWindows
{
    private readonly dynamic windows;
    private readonly dynamic _windows;
    private JalveRa hwp;

    public HwpWindows(JalveRa hwp)
    {
        windows = hwp.hwp.HwpWindows;
        this.hwp = hwp;
    }

    internal bool Equals(dynamic other)
    {
        // The dynamic == is resolved at runtime from the operand types, not from a fixed overload.
        if (windows == other) { 
            return true;
        }
        return false;
    }

    public HwpWindow get_Active_XHwpWindow()
    {
        dynamic activeWindow;
        // The method form is tried first. Any exception falls back to the Active_XHwpWindow
        // property, and a failure there reaches the caller.
        try
        {
            activeWindow = windows.get_Active_XHwpWindow();
        }
        catch (Exception)
        {
            activeWindow = windows.Active_XHwpWindow;
        }
        return new HwpWindow(activeWindow);
    }
    public void set_Active_XHwpWindow(int pdispVal)
    {
        windows.set_Active_XHwpWindow(pdispVal);
    }
    public dynamic Add()
    {
       return windows.Add();
    }
    
    public bool Close(bool isDirty)
    {
        return windows.Close(isDirty);
    }

    public dynamic Application
    {
        get { return windows.Application; }
    }

    public HwpWindow get_Item(int index)
    {
        // Each call builds a new HwpWindow around whatever Item returns for the index.
        return new HwpWindow(windows.Item[index]);
    }

    public int Count
    {
        get { return windows.Count; }
    }
}
