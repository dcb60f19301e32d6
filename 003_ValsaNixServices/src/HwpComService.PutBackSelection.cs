  /*
   * Restores a saved user selection in the document, using the recorded cell block when there is
   * one, or otherwise cancelling the current action and restoring the caret and range.
   */
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Windows.Threading;
  
  namespace ValsaNix.Services;
  
  public partial class HwpComService : IHwpComService, IHwpDocumentWindows
  {
      private static bool PutBackSelection(dynamic h, UserSelection s, CellBinding binding)
      {
          // A recorded cell block takes precedence and skips Cancel; its restore gets a new list
          // that this method never reads.
          if (s.BlockCells != null)
              return RestoreCellBlock(h, s.Caret, s.BlockCells, binding, new List<string>());
          // COM or dynamic-binding failures from Cancel are ignored, so the range restore below
          // still runs.
          try { h.HAction.Run("Cancel"); } catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
          return RestoreSelection(h, s.Caret, s.Start, s.End, s.Ctrl, s.CtrlAnchor, s.Mode);
      }
  }
