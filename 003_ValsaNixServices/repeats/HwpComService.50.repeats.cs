// Left out of the build (see README): blocks of another generation of the code.

// ---- from src/HwpComService.50.cs, lines 48-93: SetOutlineNumbering through HwpObject.ChangeShape/ExecuteArch with a 2-argument OutlineNumberingSectionChange (another generation; now ChangeOutlineNumberingInDocument, HwpComService.DeleteMemo)
            () =>
            {
                var hwp = FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                return OnActiveDocument(hwp, doc.DocumentId, () =>
                {
                    var shape = hwp.hwp.ChangeShape();
                    try
                    {
                        var prev = new List<OutlineNumberingSectionChange>();
                        // Two passes run: the first writes only NumFormatLevel keys and the second
                        // only StrFormatLevel keys, each followed by ExecuteArch. StartNumber is
                        // written in both passes. The snapshot taken before the second pass
                        // already reflects the first pass.
                        for (int t = 0; t < 2; t++)
                        {
                            string pre = t == 0 ? "NumFormat" : "StrFormat";
                            var before = ReadOutlineShape(shape);
                            prev.Add(new OutlineNumberingSectionChange(
                                new string(before.Select(l => pre == "NumFormat" ? l.NumberType[0] : l.Format[0]).ToArray()),
                                before));
                            foreach (var c in changes)
                            {
                                if (pre == "NumFormat" && c.NumberType != null)
                                    shape.propset.PutValue($"{pre}Level{c.Level - 1}",
                                        Array.IndexOf(OutlineNumberTypes, c.NumberType));
                                if (pre == "StrFormat" && c.Format != null)
                                    shape.propset.PutValue($"{pre}Level{c.Level - 1}", c.Format);
                                if (c.Start is { } st)
                                    shape.propset.PutValue($"StartNumber{c.Level - 1}", Convert.ToInt32(st));
                            }
                            shape.ExecuteArch();
                        }
                        // 실제로 적용된 결과(보기 다시 그리기용)
                        var after = ReadOutlineShape(shape);
                        // The result always has three entries: the state before pass one, the
                        // state before pass two, and the final state. Each entry's string is the
                        // first character of every level's NumberType (or Format, for the
                        // StrFormat pass).
                        return (IReadOnlyList<OutlineNumberingSectionChange>)prev.Append(
                            new OutlineNumberingSectionChange(
                                new string(after.Select(l => l.NumberType[0]).ToArray()), after)).ToList();
                    }
                    finally { hwp.hwp.ReleaseScan(); Marshal.ReleaseComObject(shape); }
                });
            });
