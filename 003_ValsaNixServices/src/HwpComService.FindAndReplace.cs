/*
 * Finds text in a Hwp document one match at a time and supports restoring edit state and reading a
 * paragraph's shapes. TextScanner walks the lists in the plan's order, visiting either every
 * paragraph or only those listed for that list. It caches one paragraph's text with a map from
 * each text character to its caret position, selects each match in turn, and remembers where the
 * last match ended so the next call resumes after it. Restore and NeighbourLook work directly on
 * the document's COM object, catching the failures they expect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    internal sealed partial record ScanPlan;

    // 셀·머리말 문단까지 훑어 이동해 가며읽는다.
    internal sealed class TextScanner
    {
        readonly object hwp;
        readonly ScanPlan plan;
        readonly string find;
        readonly IReadOnlyList<int> lists;
        /// <summary>
        /// _list is an index into lists, not a list id. _para and _pos are the paragraph and the
        /// caret position from which the next match may start.
        /// </summary>
        int _list, _para, _pos;
        (int list, int para, string text, List<int> map)? _read;

        public TextScanner(object hwp, ScanPlan plan, string find)
        {
            this.hwp = hwp;
            this.plan = plan;
            this.find = find;
            lists = plan.Lists;
        }

        public int Skipped { get; private set; }

        public void MoveTo(int list, int para, int pos, bool edited = true)
        {
            // An id that is not in the plan gives -1, so the scan restarts at the first list.
            _list = Math.Max(0, IndexOf(list));
            _para = para;
            _pos = pos;
            // Pass false only when the cached paragraph's text is unchanged; otherwise its
            // character map could point at the wrong positions.
            if (edited)
                _read = null;
        }

        // 문단을 둘로 나누면 그 뒤 문단들의 번호가 달라진다. 달라진 번호를 훑어야 할 목록에 맞춘다.
        public void ParagraphsAdded(int list, int para, int added)
        {
            if (added <= 0 || !plan.Paragraphs.TryGetValue(list, out var paras)) return;
            // Example: the list holds {2,5} and paragraph 2 splits, adding 1 paragraph. 5 becomes
            // 6, and because 2 was listed, 3 is added too, giving {2,3,6}.
            var shifted = paras.Where(p => p > para).ToList();
            foreach (var p in shifted) paras.Remove(p);
            foreach (var p in shifted) paras.Add(p + added);
            if (paras.Contains(para)) paras.Add(para + added);
        }

        int IndexOf(int list)
        {
            for (var i = 0; i < lists.Count; i++) if (lists[i] == list) return i;
            return -1;
        }

        // 다음에 찾을 글자가 있는 자리. 읽은 문단은 글자 위치를 붙잡아 두었다가 같은 문단은 다시 읽지 않는다.
        public bool SelectNext(out int list, out int para, out int start, out int end)
        {
            while (_list < lists.Count)
            {
                list = lists[_list];
                while (true)
                {
                    if (plan.Paragraphs.TryGetValue(list, out var paras))
                    {
                        // Finds the first listed paragraph at or after _para, or -1 if none is
                        // left.
                        var p = paras.GetViewBetween(_para, int.MaxValue).Select(x => (int?)x).FirstOrDefault() ?? -1;
                        if (p < 0) break; // 이 목록은 다 훑었다
                        // On a jump to a later paragraph, the old caret offset no longer applies.
                        if (p != _para) { _para = p; _pos = 0; }
                    }
                    dynamic h = hwp;
                    if (!(bool)h.SetPos(list, _para, 0))
                        break; // 이 목록의 문단이 더 없다. 그다음 목록으로.
                    int l, pp, ppp;
                    h.GetPos(out l, out pp, out ppp);
                    // SetPos can succeed yet land somewhere else, so the scanner checks where the
                    // caret actually ended up.
                    if (l != list || pp != _para) break; // 문단 위치를 잡지 못했다
                    string? t = null;
                    List<int>? map = null;
                    // Reusing the cache lets repeated calls on one paragraph return its later
                    // matches without rereading it.
                    if (_read is { } read && read.list == list && read.para == _para)
                        (t, map) = (read.text, read.map);
                    else
                    {
                        // 여기서 실제 읽는 자리 목록을 함께 만들어, 글 찾기·이을 자리 고르기에 함께 쓴다.
                        string text = ParagraphText(hwp, list, _para, out pp, out ppp).Replace("\r", "").Replace("\n", "");
                        // Paragraphs without a case-insensitive match are not mapped or cached at
                        // all.
                        if (text.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            List<int> positions = CharacterPositions(hwp, list, _para, ppp, text);
                            // The map must hold exactly one position per character. If it doesn't,
                            // the line-break-preserving text is tried, and it is used only when
                            // its length matches.
                            if (positions.Count != text.Length)
                            {
                                var raw = ParagraphTextWithBreaks(hwp, list, _para);
                                if (raw != null && raw.Length == positions.Count) text = raw;
                            }
                            // A paragraph whose text and positions still disagree is counted as
                            // skipped and not searched.
                            if (positions.Count != text.Length)
                                Skipped++;
                            else
                            {
                                (t, map) = (text, positions);
                                _read = (list, _para, t, map);
                            }
                        }
                    }
                    if (t != null && map != null)
                    {
                        int i;
                        for (i = t.IndexOf(find, StringComparison.OrdinalIgnoreCase); i >= 0; i = t.IndexOf(find, i + find.Length, StringComparison.OrdinalIgnoreCase))
                            if (map[i] >= _pos)
                            {
                                para = _para;
                                start = map[i];
                                // The end is exclusive. For example, matching "ab" at index 3 with
                                // map[3]=7 and map[4]=9 gives start 7 and end 10.
                                end = map[i + find.Length - 1] + 1;
                                _pos = end;
                                dynamic h2 = hwp;
                                h2.SetPos(list, para, start);
                                if (!(bool)h2.SelectText(para, start, para, end))
                                    throw new InvalidOperationException($"찾은 글을 고르지 못했습니다(문단 {list}:{para}).");
                                return true;
                            }
                    }
                    // No match at or after _pos here, so the scan moves to the next paragraph from
                    // its start.
                    _para++;
                    _pos = 0;
                }
                _list++;
                _para = 0;
                _pos = 0;
            }
            // All outputs are -1 once every list is exhausted.
            list = para = start = end = -1;
            return false;
        }
    }

    private sealed class Restore : IDisposable
    {
        readonly HwpDocument hwp;
        public Restore(HwpDocument target) => hwp = target;
        public void Dispose()
        {
            // Switches edit mode 1 back to 0 on dispose and swallows any COM error, so disposal
            // never throws.
            try { if (hwp != null && hwp.EditMode == 1) hwp.EditMode = 0; } catch { /* 되돌림 */ }
        }
    }

    private sealed partial class NeighbourLook
    {
        object? _paraAction, _paraSet, _charAction, _charSet;

        public int? StyleWas { get; private set; }

        static string Key(dynamic hwp, bool para, string[] items)
        {
            dynamic s = para ? hwp.ParaShape : hwp.CharShape;
            var parts = new List<string>();
            foreach (var item in items)
                try { parts.Add(Convert.ToString((object)s.Item(item)) ?? "-"); }
                catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { parts.Add("?"); }
            // Builds a comparison key by joining the shape values with "|". A null value becomes
            // "-" and an item that cannot be read becomes "?".
            return string.Join("|", parts);
        }

        static (object action, object set) Get(dynamic hwp, string action)
        {
            dynamic act = hwp.CreateAction(action);
            dynamic set = act.CreateSet();
            // GetDefault fills the set with the current shape values at the caret.
            act.GetDefault(set);
            return (act, set);
        }

        internal static NeighbourLook? Read(object hwp, int list, int paragraph)
        {
            dynamic h = hwp;
            try
            {
                // Only the two positions are used here; the paragraph text itself is discarded.
                ParagraphText(hwp, list, paragraph, out var end, out var start);
                var look = new NeighbourLook();
                try { look._styleId = ReadStyleId(hwp, list, paragraph); }
                catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException) { /* 스타일을 읽지 못하면 확인하지 않는다 */ }
                // The caret is moved to the end position so the shapes read below are the ones in
                // effect there.
                h.SetPos(list, paragraph, end);
                (look._paraAction, look._paraSet) = Get(hwp, "ParagraphShape");
                look._paraKey = Key(hwp, true, ParaItems);
                // Character shape is captured only when start does not exceed end.
                if (start <= end)
                {
                    (look._charAction, look._charSet) = Get(hwp, "CharShape");
                    look._charKey = Key(hwp, false, CharItems);
                }
                return look;
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or ArgumentException)
            {
                // Any COM, binding or argument failure leaves no look at all, rather than a
                // partial one.
                return null;
            }
        }
    }
}
