// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/HwpComService.74.cs, lines 39-56: SetColumnWidths(doc, tableIndex, cols, mode, widthMm): a body of another generation (calls ListsFor, TablePositionReader, RunTableAction, RunCellBlockAction, HonorTheTypedWidth and returns a tuple for a ColumnWidthsResult); the working SetColumnWidths is the one of HwpComService.ColumnWidths.cs
    public ColumnWidthsResult SetColumnWidths(HwpDocumentInfo doc, int tableIndex, IReadOnlyCollection<int> cols, string mode, double? widthMm) =>
        TraceCom($"SetColumnWidths(doc={doc.DocumentId}, t{tableIndex}, {mode})", () => WithDocument(doc.DocumentId, (object h) =>
        {
            var lists = ListsFor(cols);
            CellBlockAction(h, lists, "Select", "TableCellALL");
            CellBlockAction(h, lists, "Right", "TableCellBlockExtend");

            var (acted, anchors) = mode is "distributeCol" or "distributeRow"
                ? (RunTableAction(h, mode), TablePositionReader.Read(h, doc.DocumentId, tableIndex))
                : widthMm is not { } w
                    ? RunCellBlockAction(h, "TableWidthDecrease")
                    : HonorTheTypedWidth(h, lists, w, "AllocWidthEast", "AllocWidthWest");
            if (!acted)
            {
                Log($"셀 블록 액션이 안 먹었습니다(doc={doc.DocumentId}, t{tableIndex}, {mode})");
            }
            return (acted, anchors);
        }));
