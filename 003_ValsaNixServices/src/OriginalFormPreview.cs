/*
 * Opens a private copy of a form document in a visible COM editor, with the caret placed on one
 * target's table cell. Show checks the copy's SHA-256 against the snapshot before binding tables,
 * and Dispose quits the editor and deletes the temp folder; Show calls it first and again on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace ValsaNix.Services;

public sealed record OriginalFormTarget(string Id,int TableIndex,int CellIndex,int Row,int Col,int RowSpan,int ColSpan,string Text,List<string>Paragraphs,string Kind,string ParentTargetId);
public sealed class OriginalFormPreview:IDisposable
{
 dynamic? _hwp;string? _directory;
 /// <summary>
 /// Single throws when targetId matches no target or more than one, before any folder is created.
 /// </summary>
 public void Show(OriginalFormSnapshot snapshot,string targetId)
 {if(Thread.CurrentThread.GetApartmentState()!=ApartmentState.STA)throw new InvalidOperationException("COM requires STA");var target=snapshot.Targets.Single(t=>t.Id==targetId);Dispose();
  _directory=Path.Combine(Path.GetTempPath(),"BckHWP",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(_directory);
  // The hex digest is compared ignoring case, so a lowercase stored hash still matches.
  try{string path=Path.Combine(_directory,"preview.hwpx");File.Copy(snapshot.OriginalPath,path,false);using(var fs=File.OpenRead(path)){if(!Convert.ToHexString(SHA256.HashData(fs)).Equals(snapshot.OriginalSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Original fingerprint mismatch");}
   _hwp=OriginalFormComRunner.OpenOwnedCopy(path,false);var cell=OriginalFormComRunner.Bind(_hwp,snapshot.Tables,null,true,null,null)[(target.TableIndex,target.CellIndex)];
   _hwp.SetPos(cell.List,cell.Para,cell.Offset);_hwp.XHwpWindows.Item(0).Visible=true;}
  catch{Dispose();throw;}
 }
 /// <summary>
 /// Each cleanup step catches its own exception, so a failing Quit still releases the COM object
 /// and deletes the folder; nulled fields make repeat calls do nothing.
 /// </summary>
 public void Dispose(){if(_hwp!=null){try{_hwp.Clear(1);_hwp.Quit();}catch{}try{Marshal.FinalReleaseComObject(_hwp);}catch{}_hwp=null;}if(_directory!=null){try{Directory.Delete(_directory,true);}catch{}_directory=null;}}
}
