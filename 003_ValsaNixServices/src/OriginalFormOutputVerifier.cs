/*
 * Confirms that a saved form document equals its original except for the changes listed in the
 * job, and throws InvalidDataException at the first difference. It first re-hashes the original,
 * then compares the structures that OriginalFormReader reads from both files. Next it opens both
 * files as zip packages and reads each charPr text color from Contents/header.xml and every table
 * from the section parts. It then compares cell sizes and per-character text and color in each
 * table. Last, it checks that each change not in "edit" mode shows up in the saved file in the
 * review color.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ValsaNix.Services;

public static class OriginalFormOutputVerifier
{
    /// <summary>
    /// Namespaces of the paragraph and head parts; every element lookup below is qualified with one
    /// of them.
    /// </summary>
    static readonly XNamespace Hp="http://www.hancom.co.kr/hwpml/2011/paragraph", Hh="http://www.hancom.co.kr/hwpml/2011/head";
    /// <summary>
    /// Turns CRLF and lone CR into LF, so "a\r\nb\rc" and "a\nb\nc" compare as equal.
    /// </summary>
    static string CanonicalText(string text)=>text.Replace("\r\n","\n").Replace("\r","\n");

    public static void Verify(OriginalFormJob job, string savedPath)
    {
        // Convert.ToHexString returns uppercase hex, so the stored hash is compared without regard
        // to case.
        using(var source=File.OpenRead(job.OriginalPath)) if(!Convert.ToHexString(SHA256.HashData(source)).Equals(job.OriginalSha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Original fingerprint changed during execution");
        var reader=new OriginalFormReader(); var original=reader.ReadStructure(job.OriginalPath,true); var saved=reader.ReadStructure(savedPath,true);
        if(!original.BodyParagraphs.SequenceEqual(saved.BodyParagraphs)||saved.Tables.Count!=original.Tables.Count) throw new InvalidDataException("Saved body/table structure mismatch");
        // ToDictionary throws if two changes target the same table and cell.
        var changes=job.Changes.ToDictionary(c=>(c.TableIndex,c.CellIndex));
        for(int n=0;n<original.Tables.Count;n++)
        {
            var ot=original.Tables[n]; var st=saved.Tables[n];
            if(ot.Rows!=st.Rows||ot.Cols!=st.Cols||ot.Cells.Count!=st.Cells.Count) throw new InvalidDataException($"Saved table geometry mismatch: {n}");
            for(int i=0;i<ot.Cells.Count;i++)
            {
                var oc=ot.Cells[i]; var sc=st.Cells[i];
                if(oc.Row!=sc.Row||oc.Col!=sc.Col||oc.RowSpan!=sc.RowSpan||oc.ColSpan!=sc.ColSpan) throw new InvalidDataException($"Saved cell geometry mismatch: {n}/{i}");
                // A changed cell must hold the change's text, and any other cell must keep its
                // original text.
                string expected=changes.TryGetValue((n,i),out var c)?c.Text:oc.Text;
                if(CanonicalText(sc.Text)!=CanonicalText(expected)) throw new InvalidDataException($"Saved cell content mismatch: {n}/{i}");
            }
        }
        using var saved2=ZipFile.OpenRead(savedPath);
        var savedColors=Load(saved2.GetEntry("Contents/header.xml")??throw new InvalidDataException("Missing saved header")).Descendants(Hh+"charPr").ToDictionary(e=>(string?)e.Attribute("id")??"",e=>(string?)e.Attribute("textColor"));
        // Sections are sorted by their number, so section10 comes after section2. Descendants also
        // collects tables nested inside cells.
        var savedTables=saved2.Entries.Where(e=>Regex.IsMatch(e.FullName,@"^Contents/section\d+\.xml$")).OrderBy(e=>int.Parse(Regex.Match(e.FullName,@"section(\d+)").Groups[1].Value)).SelectMany(e=>Load(e).Descendants(Hp+"tbl")).ToList();
        using var source2=ZipFile.OpenRead(job.OriginalPath);
        var sourceColors=Load(source2.GetEntry("Contents/header.xml")??throw new InvalidDataException("Missing source header")).Descendants(Hh+"charPr").ToDictionary(e=>(string?)e.Attribute("id")??"",e=>(string?)e.Attribute("textColor"));
        var sourceTables=source2.Entries.Where(e=>Regex.IsMatch(e.FullName,@"^Contents/section\d+\.xml$")).OrderBy(e=>int.Parse(Regex.Match(e.FullName,@"section(\d+)").Groups[1].Value)).SelectMany(e=>Load(e).Descendants(Hp+"tbl")).ToList();
        for(int n=0;n<savedTables.Count;n++)
        {
            // Elements takes only direct rows and cells, so cells of nested tables are left out.
            var sourceCells=sourceTables[n].Elements(Hp+"tr").Elements(Hp+"tc").ToList();
            var savedCells=savedTables[n].Elements(Hp+"tr").Elements(Hp+"tc").ToList();
            for(int i=0;i<sourceCells.Count;i++)
            {
                if(Geometry(sourceCells[i],"cellSz")!=Geometry(savedCells[i],"cellSz")) throw new InvalidDataException($"Saved cell size mismatch: {n}/{i}");
                // Cells in "insert-empty" mode skip this comparison, and the color loop below
                // checks them.
                if(!changes.TryGetValue((n,i),out var edit)||edit.Mode!="insert-empty") 
                {
                    // "edit" mode: the expected sequence is the source with its spans swapped for
                    // review-colored replacement text. Other changes: the selected source glyphs
                    // must turn review-colored, and the glyph at the offset itself becomes '■'.
                    // Cells with no change must be identical.
                    if(edit?.Mode=="edit") { var expected=EditedGlyphs(Glyphs(sourceCells[i],sourceColors).ToList(),edit.Spans,job.ReviewColor.ToUpperInvariant()); var actualText=Glyphs(savedCells[i],savedColors).Select(g=>(g.ch,g.color)); if(!expected.SequenceEqual(actualText)) throw new InvalidDataException($"Saved original text/color mismatch: {n}/{i}"); }
                    else { var sourceText=Glyphs(sourceCells[i],sourceColors).Select(g=>{var selected=edit!=null&&g.p==edit.Paragraph&&g.o>=edit.Offset&&g.o<edit.Offset+edit.SelectionLength;return (selected&&g.o==edit.Offset?'■':g.ch,selected?job.ReviewColor.ToUpperInvariant():g.color);});var actualText=Glyphs(savedCells[i],savedColors).Select(g=>(g.ch,g.color));if(!sourceText.SequenceEqual(actualText))throw new InvalidDataException($"Saved original text/color mismatch: {n}/{i}");}
                }
            }
        }
        // For each change not in "edit" mode, each non-whitespace character in its selection, or
        // in the whole cell for "insert-empty", must use the review color.
        foreach(var edit in job.Changes.Where(c=>c.Mode!="edit"))
        {
            var cell=savedTables[edit.TableIndex].Elements(Hp+"tr").Elements(Hp+"tc").ElementAt(edit.CellIndex);
            // Keeps only paragraphs whose nearest cell is this one, which excludes paragraphs of
            // nested tables.
            var paragraphs=cell.Descendants(Hp+"p").Where(p=>p.Ancestors(Hp+"tc").First()==cell).ToList(); int inserted=0;
            for(int pi=0;pi<paragraphs.Count;pi++)
            {
                int offset=0;
                // Offsets are counted the same way as in Glyphs, so the selection offsets mean the
                // same thing here.
                foreach(var node in paragraphs[pi].DescendantNodes().Where(n=>n.Ancestors(Hp+"p").FirstOrDefault()==paragraphs[pi]))
                {
                    if(node is XText text&&text.Ancestors(Hp+"t").Any())
                    {
                        string id=(string?)text.Ancestors(Hp+"run").FirstOrDefault()?.Attribute("charPrIDRef")??"";
                        string value=text.Value;
                        for(int k=0;k<value.Length;k++){var c=value[k]; if((edit.Mode=="insert-empty"||pi==edit.Paragraph&&offset>=edit.Offset&&offset<edit.Offset+edit.SelectionLength)&&!char.IsWhiteSpace(c)){if(!savedColors.TryGetValue(id,out var color)||!string.Equals(color,job.ReviewColor,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Saved edit color mismatch: "+edit.Id);inserted++;}offset++;}
                    }
                    else if(node is XElement el&&(el.Name==Hp+"lineBreak"||el.Name==Hp+"tab"))offset++;
                }
            }
            // A range with no non-whitespace character in it counts as missing.
            if(inserted==0) throw new InvalidDataException("Saved edit color range missing: "+edit.Id);
        }
    }

    /// <summary>
    /// Yields each non-whitespace character with its uppercased color, paragraph index and offset.
    /// The offset also counts whitespace, and each lineBreak or tab adds one. So "a b", a tab, then
    /// "c" yields a@0, b@2 and c@4.
    /// </summary>
    static IEnumerable<(char ch,string color,int p,int o)> Glyphs(XElement cell,Dictionary<string,string?> colors)
    {
        int index=0;
        foreach(var paragraph in cell.Descendants(Hp+"p").Where(p=>p.Ancestors(Hp+"tc").First()==cell))
        {
            int offset=0;
            foreach(var node in paragraph.DescendantNodes().Where(n=>n.Ancestors(Hp+"p").FirstOrDefault()==paragraph))
            {
                if(node is XText text&&text.Ancestors(Hp+"t").Any())
                {
                    string id=(string?)text.Ancestors(Hp+"run").FirstOrDefault()?.Attribute("charPrIDRef")??"";
                    // A run whose charPr id is unknown, or that has no textColor, cannot be
                    // compared, so it throws.
                    if(!colors.TryGetValue(id,out var color)||color==null) throw new InvalidDataException("Unresolved character color");
                    foreach(var c in text.Value){ if(!char.IsWhiteSpace(c)) yield return (c,color.ToUpperInvariant(),index,offset); offset++; }
                }
                else if(node is XElement el&&(el.Name==Hp+"lineBreak"||el.Name==Hp+"tab"))offset++;
            }
            index++;
        }
    }
    /// <summary>
    /// Builds the expected glyphs after edits. Spans sorted by position are emitted before the
    /// first source glyph at or past their start. Source glyphs inside any span are dropped, and
    /// spans left over are appended at the end. For example, "abcd" at offsets 0-3 with a span at
    /// offset 1, length 2, replacement "XY" gives a, X, Y, d.
    /// </summary>
    static IEnumerable<(char,string)> EditedGlyphs(List<(char ch,string color,int p,int o)> source,List<OriginalFormSpan> spans,string reviewColor)
    {
        var queue=new Queue<OriginalFormSpan>(spans.OrderBy(s=>s.Paragraph).ThenBy(s=>s.Offset));
        foreach(var g in source)
        {
            while(queue.Count>0&&(queue.Peek().Paragraph<g.p||(queue.Peek().Paragraph==g.p&&queue.Peek().Offset<=g.o))) foreach(var c in queue.Dequeue().Replacement.Where(c=>!char.IsWhiteSpace(c)))yield return (c,reviewColor);
            if(!spans.Any(s=>s.Paragraph==g.p&&g.o>=s.Offset&&g.o<s.Offset+s.Length)) yield return (g.ch,g.color);
        }
        while(queue.Count>0) foreach(var c in queue.Dequeue().Replacement.Where(c=>!char.IsWhiteSpace(c)))yield return (c,reviewColor);
    }
    /// <summary>
    /// Sorts the attributes by name, so two elements whose attributes differ only in order give the
    /// same string.
    /// </summary>
    static string Geometry(XElement element,string child)=>string.Join(";",element.Elements(Hp+child).SelectMany(e=>e.Attributes()).OrderBy(a=>a.Name.ToString()).Select(a=>a.Name+"="+a.Value));
    /// <summary>
    /// Turns off DTD processing and external resolution, and caps the document at 32M characters.
    /// </summary>
    static XDocument Load(ZipArchiveEntry entry){using var stream=entry.Open();using var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=32*1024*1024});return XDocument.Load(reader);}
}
