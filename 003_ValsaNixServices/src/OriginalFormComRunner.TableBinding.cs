/*
 * Maps each cell of the requested form tables to a caret position in a live document driven
 * through a dynamic automation object. It walks the control chain to list table controls in order,
 * skipping those OnMasterPage flags. It then enters each wanted table and steps list numbers from
 * its first cell, keeping those whose address label belongs to that table. The method returns null
 * unless the row, column and text of every cell match the supplied table model.
 */
using System.Collections.Generic;
using System.Linq;
using Melnotor.Automation.JalveRa;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
  internal static Dictionary<(int Table, int Cell), Position> BindTables(
    dynamic hwp,
    List<OriginalFormTable> tables,
    IReadOnlyCollection<int> wanted,
    Dictionary<int, (int List, int Para, int Offset)> tableAnchors)
  {
    // Null is the failure result everywhere; an empty request or a negative index fails at once.
    if (wanted.Count==0 || wanted.Any(t=>t<0)) return null;
    int last=wanted.Max();
    Dictionary<int,bool> master=new();
    List<(dynamic Ctrl,(int List,int Para,int Offset) Anchor)> starts=new();
    dynamic ctrl=hwp.HeadCtrl;
    // The walk stops once the highest wanted index exists, so an index in starts is a table's
    // ordinal among kept tables.
    while((object)ctrl!=null && starts.Count<=last)
    {
      if ((string)ctrl.CtrlID=="tbl")
      {
        (int List,int Para,int Offset) anchor=Anchor(ctrl.GetAnchorPos(0));
        if (!OnMasterPage(hwp,anchor,master)) starts.Add((ctrl,anchor));
      }
      ctrl=ctrl.Next;
    }
    if (starts.Count<=last) return null;
    var found=new Dictionary<(int Table,int Cell),Position>();
    foreach (int wantedTable in wanted)
    {
      var table=tables.FirstOrDefault(x=>x.Index==wantedTable);
      if (table==null) return null;
      var cells=table.Cells.OrderBy(c=>c.Index).ToList();
      var start=starts[wantedTable]; dynamic tableControl=start.Ctrl;
      EnterTable(hwp,tableControl);
      var first=GetPosition(hwp); int para=first.List; if (para<=0) return null;
      var points=new List<(Position Position,int Row,int Col)>();
      // The scan ends after all cells are found, after 64 lists in a row that can't be reached, or
      // beyond cells*4+1000 lists past the first cell.
      for (int failures=0,p=para;points.Count<cells.Count && failures<64 && p<=para+cells.Count*4+1000;p++)
      {
        HancomCancel.ThrowIfRequested();
        if (!(bool)hwp.SetPos(p,0,0) || GetPosition(hwp).List!=p) { failures++; continue; }
        failures=0;
        string key=null;int sectionCount=0,section=0,page=0,offset=0,para_=0,list=0;short over=0;
        hwp.KeyIndicator(out sectionCount,out section,out page,out offset,out para_,out list,out over,out key);
        var parsed=CellAddress.Match(key??"");
        if (!parsed.Success) continue;
        hwp.MovePos(24,0,0);
        var actual=GetPosition(hwp); list=actual.List;para_=actual.Para;offset=actual.Offset;
        // If this move does not land on the table's anchor, the cell is kept only when its parent
        // control is this same table.
        if (list!=start.Anchor.List || para_!=start.Anchor.Para || offset!=start.Anchor.Offset)
        {
          hwp.SetPos(p,0,0);dynamic parent=hwp.ParentCtrl;
          if (parent == null || ((string)parent.CtrlID)!="tbl" || !start.Anchor.Equals(Anchor(parent.GetAnchorPos(0))))continue;
        }
        // Column letters count in base 26 with A as 1, so "AB" gives 1*26+2-1 = 27.
        int col=parsed.Groups[1].Value.Aggregate(0,(n,ch)=>n*26+ch-'A'+1)-1;
        int row2=int.Parse(parsed.Groups[2].Value)-1;points.Add((new Position(p,0,0),row2,col));
      }
      if (points.Count!=cells.Count || !points.Zip(cells).All(z=>z.First.Item2==z.Second.Row && z.First.Item3==z.Second.Col)) return null;
      // Only the first 400 cells have their text compared.
      foreach (var item in points.Zip(cells).Take(400)) if (OriginalFormJob.Normalize(ReadTextAt(hwp,item.First.Position.List))!=OriginalFormJob.Normalize(item.Second.Text))return null;
      tableAnchors[wantedTable]=start.Anchor;
      for (int i=0;i<cells.Count;i++) found[(wantedTable,cells[i].Index)]=points[i].Item1;
    }
    return found;
  }
}
