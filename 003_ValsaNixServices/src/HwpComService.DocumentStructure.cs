/*
 * Builds a paragraph tree for documents open in running Hangul instances, either by scanning the
 * live document over COM or by parsing an HWPX package's header and section XML. Both paths start
 * from FindHwpForDocument, which matches a document key's process id and DocumentID against the
 * running instances and retries after COM errors. The COM path holds an input lock, saves the
 * caret, walks the scan stream one chunk at a time and restores the caret afterwards. The HWPX
 * path builds id maps once from header.xml, then reads every sectionN.xml in order and numbers
 * tables across sections. FindReopened uses the same lookup to spot a document reopened under a
 * new key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Text;
using System.Text.Json;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>실행 중인 각 한글 인스턴스에 붙은 모든 JalveRa 래퍼.</summary>
    internal static List<JalveRa> RunningApps() => HancomRot.Objects().Select(o => new JalveRa(o)).ToList();

    // ─── 문서 열거 ────────────────────────────────────────────────────────────

    // 모든 COM 호출은 TraceCom 로 흔적을 남긴다(어디서 멈췄는지 진단).
    public IReadOnlyList<HwpDocumentInfo> GetOpenDocuments()
        => TraceCom("GetOpenDocuments", () => GetOpenDocumentsCore());

    /// <summary>
    /// Any source other than Hwpx, including the default, goes to the live COM scan.
    /// </summary>
    public IReadOnlyList<HwpNode> GetDocumentStructure(HwpDocumentInfo doc, StructureDataSource source = StructureDataSource.Com)
    {
        if (source == StructureDataSource.Hwpx)
            return GetStructureViaHwpx(doc);

        return GetStructureViaCom(doc);
    }

    // ─── COM 구조 읽기 ───────────────────────────────────────────────────────

    private IReadOnlyList<HwpNode> GetStructureViaCom(HwpDocumentInfo docInfo)
        => TraceCom($"GetStructureViaCom(doc={docInfo.FileName})", () => GetStructureViaComCore(docInfo));

    /// <summary>
    /// Returns an empty list when no instance holds the document or when the scan throws; otherwise
    /// it returns one section node, which has no paragraphs if InitScan refuses to start.
    /// </summary>
    private IReadOnlyList<HwpNode> GetStructureViaComCore(HwpDocumentInfo docInfo)
    {
        string fullText = string.Empty;
        List<HwpNode> sections = new();
        JalveRa? hwp = FindHwpForDocument(docInfo.Key);
        if (hwp is null) return sections;
        // The lock is keyed by the instance's process id and is released when the method returns,
        // after the finally block has restored the caret.
        using var inputHold = HancomInputLock.Hold(AppProcessId(hwp), "structure");

        // COM InitScan 는 캐럿을 옮긴다. ReleaseScan 만으로는 복귀하지 않으므로
        // 스캔 전 위치를 저장해 finally 에서 되돌린다
        hwp.hwp.GetPos(out var savedList, out var savedPara, out var savedPos);
        try
        {
            HwpNode secNode = new()
            {
                Kind    = HwpNodeKind.Section,
                Index   = 0,
                Style   = "섹션",
                Preview = docInfo.DisplayTitle,
            };

            try
            {
                // A scan that cannot start still yields the section node, so callers see the
                // document with no paragraphs.
                if (!hwp.hwp.InitScan(option: 0, Range: 119, spara: 0, spos: 0, epara: 0, epos: 0))
                {
                    sections.Add(secNode);
                    return sections;
                }

                // Per-paragraph state: text chunks collect in paraText until an object or the end
                // of the scan closes the paragraph, paraHeaderRead makes position and shapes be
                // read once per paragraph, and paraPara -1 means no position has been read yet.
                int paraIdx = 0;
                StringBuilder paraText = new StringBuilder();
                string paraFont = "";
                string paraAlign = "";
                double paraPt = 0;
                int paraList = 0, paraPara = -1;
                bool paraHeaderRead = false;

                while (true)
                {
                    // Each call returns a chunk kind and fills fullText; kinds other than 0 to 3
                    // match no case, so the loop just asks for the next chunk.
                    int type = hwp.hwp.GetText(out fullText);

                    if (type == 1) // scEnd
                    {
                        // When no text chunk arrived since the last flush, the final paragraph
                        // still gets its position and shapes read here before it is flushed.
                        if (!paraHeaderRead)
                        {
                            hwp.hwp.MovePos(moveID: 201 /*moveLineBegin*/);
                            hwp.hwp.GetPos(out paraList, out paraPara, out _);
                            ReadComShapes(hwp, out paraFont, out paraPt, out paraAlign);
                        }
                        FlushParagraph(secNode, paraIdx, paraText.ToString(), string.Empty, paraFont, paraPt, paraAlign, paraList, paraPara);
                        break;
                    }
                    // On scError the pending paragraph is not flushed, but the loop's exit still
                    // releases the scan and adds the section with the paragraphs gathered so far.
                    if (type == 0) break; // scError

                    switch (type)
                    {
                        case 2: // scText
                            // 문단의 첫 텍스트 조각에서 줄 시작으로 옮겨 한 번만 글자·문단 모양을 읽는다
                            if (!paraHeaderRead)
                            {
                                hwp.hwp.MovePos(moveID: 201 /*moveLineBegin*/);
                                hwp.hwp.GetPos(out paraList, out paraPara, out _);
                                ReadComShapes(hwp, out paraFont, out paraPt, out paraAlign);
                                paraHeaderRead = true;
                            }
                            paraText.Append(fullText);
                            break;

                        case 3: // scEtc — 표·도형·그림 등 비텍스트 개체 하나 = 문단 하나.
                                // 모양은 개체 앞 문단에서 읽는다
                            if (!paraHeaderRead)
                            {
                                // Steps back one paragraph so the shape comes from the paragraph
                                // before the object: a reported paragraph 5 reads paragraph 4,
                                // while paragraph 0 stays at 0.
                                hwp.hwp.MovePos(moveID: 201 /*moveLineBegin*/);
                                hwp.hwp.GetPos(out int readList, out int readPara, out _);
                                int headPara = readPara > 0 ? readPara - 1 : 0;
                                hwp.hwp.SetPos(readList, headPara, 0);
                                // Position is read again after SetPos so paraList and paraPara
                                // record where the shapes were actually read.
                                hwp.hwp.GetPos(out paraList, out paraPara, out _);
                                ReadComShapes(hwp, out paraFont, out paraPt, out paraAlign);
                            }
                            // An object closes the current paragraph, and every per-paragraph
                            // value is reset to its starting value so the next paragraph begins
                            // clean.
                            FlushParagraph(secNode, paraIdx, paraText.ToString(), string.Empty, paraFont, paraPt, paraAlign, paraList, paraPara);
                            paraIdx++;
                            paraText.Clear();
                            paraHeaderRead = false;
                            paraFont = "";
                            paraPt = 0;
                            paraAlign = "";
                            paraList = 0;
                            paraPara = -1;
                            // Text delivered together with the object chunk starts the next
                            // paragraph.
                            if (!string.IsNullOrEmpty(fullText)) paraText.Append(fullText);
                            break;
                    }
                }

                hwp.hwp.ReleaseScan();
                sections.Add(secNode);
            }
            catch
            {
                // ReleaseScan is attempted with its own errors ignored; the section node is not
                // added, so the caller gets an empty list.
                try { hwp.hwp.ReleaseScan(); } catch { }
            }
        }
        finally
        {
            // 사용자의 위치로 되돌린다(절대 위치 SetPos)
            try { hwp.hwp.SetPos(savedList, savedPara, savedPos); } catch { }
        }

        return sections;
    }

    /// <summary>현재 캐럿 위치의 글자·문단 모양. 실패해도 예외 없이 기본값.</summary>
    private static void ReadComShapes(JalveRa hwp, out string font, out double pt, out string align)
    {
        font = "";
        pt = 0;
        align = "";
        try
        {
            // Char shape and para shape are read in separate try blocks, so a failing char shape
            // read still lets alignment be read; failures leave "" and 0.
            dynamic csh = hwp.hwp.CharShape;
            font = (string)(csh.Item("FaceNameHangul") ?? "");
            int ht = (int)csh.Item("Height");
            // Height is in hundredths of a point: 1000 gives 10.0 and 1050 gives 10.5.
            pt = Math.Round(ht / 100.0, 1);   // HUNITS → pt
        }
        catch { }
        try
        {
            dynamic psh = hwp.hwp.ParaShape;
            int at = (int)psh.Item("AlignType");
            // Codes outside 0 to 5 are shown as their number, so 7 becomes "7".
            align = at switch
            {
                0 => "양쪽", 1 => "왼쪽", 2 => "오른쪽",
                3 => "가운데", 4 => "배분", 5 => "나눔", _ => at.ToString(),
            };
        }
        catch { }
    }

    // ─── HWPX 구조 읽기 ──────────────────────────────────────────────────────

    private IReadOnlyList<HwpNode> GetStructureViaHwpx(HwpDocumentInfo docInfo)
        => TraceCom($"GetStructureViaHwpx({docInfo.FileName})", () => GetStructureViaHwpxCore(docInfo));

    private static IReadOnlyList<HwpNode> GetStructureViaHwpxCore(HwpDocumentInfo docInfo)
    {
        JalveRa? hwp = FindHwpForDocument(docInfo.Key);
        if (hwp is null) return Array.Empty<HwpNode>();

        try
        {
            // The callback receives the snapshot archive and parses sections only, so no tables
            // are read on this path.
            return ReadHwpxSnapshot(hwp, docInfo.DocumentId, "jalvera", zip =>
                ParseHwpxSections(zip, docInfo));
        }
        catch (Exception ex)
        {
            // Any failure, including one from header parsing, is rethrown as
            // InvalidOperationException carrying the original as inner exception and its message
            // in the text.
            throw new InvalidOperationException($"HWPX 파싱 실패: {ex.Message}", ex);
        }
    }

    /// <summary>HWPX 파일에서 단락 구조(텍스트·글자모양·문단모양)와 표를 읽는다.</summary>
    public static (IReadOnlyList<HwpNode> Sections, IReadOnlyList<HwpTableData> Tables) ReadHwpxFile(string hwpxPath, string title)
    {
        // Reads a file on disk instead of a live snapshot and also returns its tables; the
        // document info is built with zero ids so section nodes have a title to use for their
        // preview.
        using var zip = ZipFile.OpenRead(hwpxPath);
        var docInfo = new HwpDocumentInfo(0, hwpxPath, title, Path.GetDirectoryName(hwpxPath) ?? "", 0);
        return (ParseHwpxSections(zip, docInfo), ParseTables(zip));
    }

    /// <summary>hp:t 하나의 본문(글자 + 줄넘김/탭 같은 인라인 요소)을 문자열로 모은다.</summary>
    internal static string RunText(XElement t)
    {
        var sb = new StringBuilder();
        // Only direct child nodes are visited: text is copied and known inline elements become one
        // character, while any other element adds nothing, so text "a", a tab element and text "b"
        // give "a\tb".
        foreach (var node in t.Nodes())
        {
            sb.Append(node switch
            {
                XText txt => txt.Value,
                XElement c => c.Name.LocalName switch
                {
                    "lineBreak" or "lf" => "\n",
                    "tab" => "\t",
                    "nbSpace" or "fwSpace" => " ",
                    "hyphen" => "-",
                    _ => "",
                },
                _ => "",
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// 문단 안의 개체(표·그림·도형·수식·OLE)를 "[개체: 캡션]" 꼴로 만든다.
    /// </summary>
    private static string ParagraphObjects(XElement p, Dictionary<XElement, int> tableNumbers)
    {
        var objs = new List<string>();
        // Only direct children of each run are checked, so objects nested deeper, such as inside
        // table cells, are not listed for this paragraph.
        foreach (var c in p.Elements(_hp + "run").Elements())
        {
            // A table takes its number from tableNumbers and falls back to a bare "표" when absent;
            // a drawing shape with a drawText child counts as a text box.
            string? kind = c.Name.LocalName switch
            {
                "pic" => "그림",
                "tbl" => tableNumbers.TryGetValue(c, out int pn) ? $"표 {pn}" : "표",
                "equation" => "수식",
                "ole" => "개체",
                "arc" or "rect" or "line" or "ellipse" or "polygon" or "textart" or "curve" or "container"
                    => c.Element(_hp + "drawText") is not null ? "글상자" : "도형",
                _ => null,
            };
            if (kind is null) continue;
            string cap = HwpxCaptionText(c.Element(_hp + "caption"));
            // A text box without a caption uses its drawText content as the caption.
            if (cap.Length == 0 && kind == "글상자")
                cap = HwpxCaptionText(c.Element(_hp + "drawText"));
            // Captions longer than MaxEditLayoutParagraphs characters are cut to that length with
            // "…" appended.
            if (cap.Length > MaxEditLayoutParagraphs) cap = cap[..MaxEditLayoutParagraphs] + "…";
            objs.Add(cap.Length > 0 ? $"[{kind}: {cap}]" : $"[{kind}]");
        }
        // Objects are joined with a space, and a paragraph without objects yields an empty string.
        return string.Join(" ", objs);
    }

    private static IReadOnlyList<HwpNode> ParseHwpxSections(ZipArchive zip, HwpDocumentInfo docInfo)
    {
        var sections = new List<HwpNode>();

        // header.xml 캐시 (폰트, charPr, paraPr, style)
        var hdr = ParseHwpxHeader(zip);

        int secIdx = 0;
        int tablesBefore = 0;   // 앞 섹션들에서 센 표 수 — 문서 전체 번호 계속 매기기용
        // Sections are read as section0.xml, section1.xml and so on, stopping at the first missing
        // index, so a gap hides every later section.
        while (true)
        {
            var entry = zip.GetEntry($"Contents/section{secIdx}.xml");
            if (entry is null) break;

            // The first section is labelled "섹션" and later ones are numbered from 2, so secIdx 1
            // becomes "섹션 2".
            var secNode = new HwpNode
            {
                Kind    = HwpNodeKind.Section,
                Index   = secIdx,
                Style   = secIdx == 0 ? "섹션" : $"섹션 {secIdx + 1}",
                Preview = docInfo.DisplayTitle,
            };

            // tablesBefore is passed by ref so the next section continues the table count.
            ParseHwpxSection(entry, hdr, secNode, ref tablesBefore);
            sections.Add(secNode);
            secIdx++;
        }

        return sections;
    }

    private static HwpxHeader ParseHwpxHeader(ZipArchive zip)
    {
        // header.xml must exist; a missing entry, a missing required attribute or a duplicate id
        // in any map throws, and GetStructureViaHwpxCore wraps that failure.
        using var stream = zip.GetEntry("Contents/header.xml")!.Open();
        var doc = XDocument.Load(stream);

        // Only fonts of the HANGUL fontface are mapped; without it the map is empty and every
        // paragraph font stays blank.
        var hangulFonts = doc.Descendants(_hh + "fontface")
            .FirstOrDefault(e => (string?)e.Attribute("lang") == "HANGUL");
        var fontMap = hangulFonts is null
            ? new Dictionary<int, string>()
            : hangulFonts.Elements(_hh + "font")
                .ToDictionary(
                    f => (int)f.Attribute("id")!,
                    f => (string)f.Attribute("face")!);

        // A charPr without a hangul fontRef falls back to font id 0.
        var charPrMap = doc.Descendants(_hh + "charPr")
            .ToDictionary(
                e => (int)e.Attribute("id")!,
                e => (
                    hangulFontId: (int?)e.Element(_hh + "fontRef")?.Attribute("hangul") ?? 0,
                    height:       (int)e.Attribute("height")!));

        // A paraPr without an align element counts as JUSTIFY.
        var paraMap = doc.Descendants(_hh + "paraPr")
            .ToDictionary(
                e => (int)e.Attribute("id")!,
                e => (string?)e.Element(_hh + "align")?.Attribute("horizontal") ?? "JUSTIFY");

        var styleMap = doc.Descendants(_hh + "style")
            .ToDictionary(
                e => (int)e.Attribute("id")!,
                e => (
                    name:         (string)e.Attribute("name")!,
                    paraPrIDRef:  (int)e.Attribute("paraPrIDRef")!,
                    charPrIDRef:  (int)e.Attribute("charPrIDRef")!));

        return new HwpxHeader(fontMap, charPrMap, paraMap, styleMap);
    }

    private static void ParseHwpxSection(ZipArchiveEntry entry, HwpxHeader hdr, HwpNode secNode, ref int tablesBefore)
    {
        using var stream = entry.Open();
        var doc = XDocument.Load(stream);

        // 표 번호: 앞 섹션들의 표 수에 이어 문서 전체에서 차례로 센다
        var tablePara = new Dictionary<XElement, int>();
        // Tables are numbered in document order before paragraphs are read; the first table of
        // section0 gets 0 and later sections continue from tablesBefore.
        foreach (var tbl in doc.Descendants(_hp + "tbl"))
            tablePara[tbl] = tablesBefore++;

        int paraIdx = 0;
        // Descendants also yields paragraphs nested in table cells and text boxes, so they are
        // listed too and share paraIdx with body paragraphs.
        foreach (var p in doc.Descendants(_hp + "p"))
        {
            int styleId = (int?)p.Attribute("styleIDRef") ?? 0;
            // The paragraph's own paraPrIDRef wins, then its style's, then 0.
            int paraPrId = (int?)p.Attribute("paraPrIDRef")
                ?? (hdr.StyleMap.TryGetValue(styleId, out (string name, int paraPrIDRef, int charPrIDRef) st) ? st.paraPrIDRef : 0);

            string styleName = hdr.StyleMap.TryGetValue(styleId, out (string name, int paraPrIDRef, int charPrIDRef) st2) ? st2.name : $"style#{styleId}";
            string rawAlign  = hdr.ParaPrAlignMap.TryGetValue(paraPrId, out var a) ? a : "JUSTIFY";
            // The raw HWPX value is translated through _alignKo, and values without a translation
            // pass through unchanged.
            string koAlign   = _alignKo.TryGetValue(rawAlign, out var ka) ? ka : rawAlign;

            // 폰트명 / 크기 — charPr 기반 (header hangul은 인덱스)
            string paraFont = "";
            double paraPt = 0;
            // Font and size come from the first run holding an hp:t, else the first run; a
            // paragraph without runs keeps "" and 0.
            var firstRun = p.Elements(_hp + "run").FirstOrDefault(r => r.Elements(_hp + "t").Any())
                        ?? p.Elements(_hp + "run").FirstOrDefault();
            if (firstRun is not null)
            {
                // charPr follows the same order: the run's own reference, then the style's, then
                // 0.
                int charPrId = (int?)firstRun.Attribute("charPrIDRef")
                    ?? (hdr.StyleMap.TryGetValue(styleId, out (string name, int paraPrIDRef, int charPrIDRef) s2) ? s2.charPrIDRef : 0);
                if (hdr.CharPrMap.TryGetValue(charPrId, out (int hangulFontId, int height) cp))
                {
                    // An unknown font id gives "", while the height is still used, so 1200 gives
                    // 12.0.
                    paraFont = hdr.FontMap.TryGetValue(cp.hangulFontId, out var fn) ? fn : "";
                    paraPt = Math.Round(cp.height / 100.0, 1);
                }
            }

            // 본문 텍스트 — run 안의 hp:t 글과 run 바로 아래 줄넘김을 이어 붙인다
            var text = new StringBuilder();
            foreach (var run in p.Elements(_hp + "run"))
            {
                // Only direct hp:t and line-break children count; text inside nested objects is
                // left out here and surfaces through objects instead.
                foreach (var e in run.Elements())
                {
                    if (e.Name == _hp + "t")
                        text.Append(RunText(e));
                    else if (e.Name.LocalName is "lf" or "lineBreak")
                        text.Append('\n');
                }
            }
            // ownText keeps this direct text even when the fallback below fills fullText.
            string ownText = text.ToString();
            string objects = ParagraphObjects(p, tablePara);  // [표 2: ...], [그림: ...]

            // 직접 글이 없는 단락은 하위의 모든 hp:t 글로 채운다
            if (text.Length == 0)
                text.Append(string.Concat(p.Descendants(_hp + "t").Select(t => t.Value)));
            // When direct text was empty, fullText holds the raw Value of every nested hp:t, so
            // inline tabs and breaks are not converted the way RunText converts them.
            string fullText = text.ToString();
            // A 100-character text shows its first 80 characters plus "…"; newlines become ↵ in
            // both cases.
            string preview = fullText.Length > 80
                ? fullText[..80].Replace('\n', '↵') + "…"
                : fullText.Replace('\n', '↵');            // 미리보기는 줄넘김을 ↵ 로

            // Body is true only for paragraphs directly under the section root; HwpList is always
            // 0 and HwpPara is the running index that includes nested paragraphs.
            secNode.Children.Add(new HwpNode
            {
                Kind     = HwpNodeKind.Paragraph,
                Index    = paraIdx,
                Style    = styleName,
                Preview  = preview,
                FullText = fullText,
                Body     = p.Parent == doc.Root,   // 섹션 바로 아래 본문 단락
                OwnText  = ownText,
                Objects  = objects,
                Font     = paraFont,
                Pt       = paraPt,
                Align    = koAlign,
                HwpList  = 0,
                HwpPara  = paraIdx,
            });
            paraIdx++;
        }
    }

    // ─── 문서 찾기 ───────────────────────────────────────────────────────────

    /// <summary>문서 키(프로세스·DocumentId)에 해당하는 한글 인스턴스를 찾는다. COM 오류가 나면 1초 기다려 두 번까지 다시 시도한다.</summary>
    internal static JalveRa? FindHwpForDocument(HwpDocumentKey key)
    {
        // At most three passes: the first plus two retries, each after a one-second sleep. A retry
        // happens only after an exception, so a clean pass without a match returns null at once.
        int retries = 0;
        while (true)
        {
            bool retry = false;
            try
            {
                List<JalveRa> running;
                // Failing to enumerate instances marks the pass as retryable and leaves it an
                // empty list.
                try { running = RunningApps(); }
                catch { running = new List<JalveRa>(); retry = true; }

                foreach (var hwp in running)
                {
                    try
                    {
                        // The process id is checked first so only the instance owning the key is
                        // searched; an error on one instance marks a retry but the loop goes on to
                        // the others.
                        if (AppProcessId(hwp) != key.AppProcessId) continue;
                        var docs = hwp.Documents;
                        for (int i = 0; i < docs.Count; i++)
                        {
                            if (docs[i].DocumentID == key.DocumentId) return hwp;
                        }
                    }
                    catch { retry = true; }
                }
            }
            catch { retry = true; }

            if (!retry || retries >= 2) return null;
            System.Threading.Thread.Sleep(1000);
            retries++;
        }
    }

    /// <summary>같은 경로로 열린 다른 키의 문서가 꼭 하나 있으면 그 문서를 돌려준다.
    /// 원래 문서가 아직 그 경로로 열려 있으면 null.</summary>
    public HwpDocumentInfo? FindReopened(HwpDocumentInfo doc)
    {
        // Without a full path there is nothing to compare, so no reopened document is reported.
        if (string.IsNullOrEmpty(doc.FullName)) return null;

        var existing = FindHwpForDocument(doc.Key);
        // If the key still resolves and its document still has the same path, the original is
        // still open and null is returned.
        if (existing is not null)
        {
            var openDoc = FindDocument(existing, doc.DocumentId);
            if (openDoc is not null)
            {
                if (AuthoredRangeStore.SamePath(openDoc.FullName ?? "", doc.FullName))
                    return null;
            }
        }

        // GetOpenDocuments runs its own full enumeration; only a single match under a different
        // key is returned, while zero, several or a match under the original key give null.
        var matches = GetOpenDocuments()
            .Where(d => AuthoredRangeStore.SamePath(d.FullName, doc.FullName))
            .ToList();
        return matches.Count == 1 && matches[0].Key != doc.Key ? matches[0] : null;
    }
}
