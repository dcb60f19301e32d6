/*
 * Reads an HWPX form, which is a zip of section XML files, into a snapshot of body paragraphs,
 * tables and one fill target per table cell. Read works on a copy in a fresh temporary folder. It
 * parses the structure with ReadStructure, then passes the copy and its tables to
 * OriginalFormComRunner.Inspect, and finally deletes the folder. After each stage the SHA-256 of
 * the original is checked again, so a file edited mid-read is rejected. Read must run on an STA
 * thread.
 */
using System.IO;
using System.Xml.Linq;
namespace ValsaNix.Services;
public sealed record OriginalFormSnapshot(int SchemaVersion,string SnapshotId,string OriginalPath,string OriginalSha256,List<string> BodyParagraphs,List<OriginalFormTable> Tables,List<OriginalFormTarget> Targets,bool ComVerified);
public sealed class OriginalFormReader
{
    static readonly System.Xml.Linq.XNamespace Hp="http://www.hancom.co.kr/hwpml/2011/paragraph";
    /// <summary>
    /// If any of these elements sits in a cell's own subList, the cell's target kind is
    /// "container".
    /// </summary>
    static readonly HashSet<System.Xml.Linq.XName> FrameObjects=new[]{"tbl","pic","container","ole","equation","rect","ellipse","arc","polygon","curve","line","connectLine","textart","video","chart"}.Select(n=>Hp+n).ToHashSet();
    public OriginalFormSnapshot Read(string path,Action<string>? progress=null)
    {
        // This check runs before the scratch folder is created, so a wrong thread leaves nothing
        // on disk.
        if(Thread.CurrentThread.GetApartmentState()!=ApartmentState.STA)throw new InvalidOperationException("COM requires STA");
        var scratch=Path.Combine(Path.GetTempPath(),"BckHWP",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(scratch);
        // ReadStructure hashes the copy, so comparing that hash with the original's confirms both
        // are identical. OriginalPath is replaced because the snapshot would otherwise record the
        // temporary copy's path.
        try{var copy=Path.Combine(scratch,"original.hwpx");File.Copy(path,copy,false);progress?.Invoke("reading-structure");var snap=ReadStructure(copy,true)with{OriginalPath=Path.GetFullPath(path)};if(Hash(path)!=snap.OriginalSha256)throw new InvalidDataException("Original changed while copying");
            progress?.Invoke("binding");OriginalFormComRunner.Inspect(copy,snap.Tables);
            // ComVerified is set to true only here, after the COM pass and a final hash match.
            if(Hash(path)!=snap.OriginalSha256)throw new InvalidDataException("Original changed during analysis");
            return snap with{ComVerified=true};
        }
        finally{Directory.Delete(scratch,true);}
    }
    public OriginalFormSnapshot ReadStructure(string path,bool verify=true)
    {
        path=Path.GetFullPath(path);if(!string.Equals(Path.GetExtension(path),".hwpx",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("HWPX required");
        // With verify false no hash is computed, and the check at the end of the method is
        // skipped.
        var hash=verify?Hash(path):"";var tables=new List<OriginalFormTable>();var targets=new List<OriginalFormTarget>();var body=new List<string>();var snapId=Guid.NewGuid().ToString("N");using var z=System.IO.Compression.ZipFile.OpenRead(path);
        // Sections are sorted by their parsed number, so section10 comes after section2 rather
        // than before it as in string order.
        var sections=z.Entries.Select(e=>(e,m:System.Text.RegularExpressions.Regex.Match(e.FullName,@"^Contents/section(\d+)\.xml$"))).Where(e=>e.m.Success).OrderBy(e=>int.Parse(e.m.Groups[1].Value)).ToList();
        if(sections.Count==0)throw new InvalidDataException("Missing HWPX sections");if(sections.Select(e=>e.e.FullName).Distinct().Count()!=sections.Count)throw new InvalidDataException("Duplicate HWPX sections");
        foreach(var (entry,_) in sections){using var input=entry.Open();using var reader=System.Xml.XmlReader.Create(input,new(){DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=1_073_741_824});var doc=System.Xml.Linq.XDocument.Load(reader);
        // Paragraphs inside table cells are left out here, because they are collected as cell text
        // below.
        body.AddRange(doc.Descendants(Hp+"p").Where(p=>!p.Ancestors(Hp+"tc").Any()).Select(ParagraphText));
        // A note can contain its own subList, so attach cells by element identity rather than the first ancestor ID.
        var cellIds=new Dictionary<System.Xml.Linq.XElement,string>();
        // The table index counts across all sections, so a table in section1 follows on from the
        // last index used in section0.
        foreach(var te in doc.Descendants(Hp+"tbl")){int tix=tables.Count;int rows=Number(te,"rowCnt"),cols=Number(te,"colCnt");var cells=new List<OriginalFormCell>();
            // Example: with rowCnt 3, a cell at rowAddr 2 with rowSpan 2 reaches row 4, which is
            // past 3, so it throws.
            foreach(var cell in te.Elements(Hp+"tr").Elements(Hp+"tc")){var a=cell.Element(Hp+"cellAddr")??throw new InvalidDataException("Missing cell address");var s=cell.Element(Hp+"cellSpan")??throw new InvalidDataException("Missing cell span");var r=Number(a,"rowAddr");var c=Number(a,"colAddr");var rs=Number(s,"rowSpan");var cs=Number(s,"colSpan");if(r<0||c<0||rs<1||cs<1||r+rs>rows||c+cs>cols)throw new InvalidDataException("Invalid cell geometry");
                // Counting every nested subList double-counts merged/nested tables. Keep the fillable cell unit at subList depth zero
                // while still preserving frame-object detection.
                var ownList=cell.Element(Hp+"subList");var lines=cell.Descendants(Hp+"p").Where(p=>p.Ancestors(Hp+"subList").First()==ownList).Select(ParagraphText).ToList();var hasFrameObject=cell.Descendants().Any(e=>FrameObjects.Contains(e.Name)&&e.Ancestors(Hp+"subList").First()==ownList);var text=string.Join("\n",lines);var id=$"{snapId}:t{tix}:c{cells.Count}";var parent=te.Ancestors(Hp+"tc").FirstOrDefault();var parentId=parent==null?null:cellIds.GetValueOrDefault(parent);cellIds.Add(cell,id);
                // Kinds are chosen in this order: a frame object wins, then blank normalized text
                // gives "empty", then a □ gives "choices", and otherwise "text". The enclosing
                // table is visited before any nested one, so the parent cell's ID is already
                // stored.
                targets.Add(new(id,tix,cells.Count,r,c,rs,cs,text,lines,hasFrameObject?"container":OriginalFormJob.Normalize(text).Length==0?"empty":text.Contains('□')?"choices":"text",parentId));cells.Add(new(cells.Count,r,c,rs,cs,text,lines));}
            if(cells.Count==0)throw new InvalidDataException("Empty table is unsupported");tables.Add(new(tix,rows,cols,cells));}}
        if(verify&&Hash(path)!=hash)throw new InvalidDataException("Original changed during analysis");
        return new(1,snapId,path,hash,body,tables,targets,false);
    }
    /// <summary>
    /// Only nodes whose nearest paragraph is p itself count, so nested paragraphs add nothing. Text
    /// is taken only from inside t, lineBreak becomes a newline and tab becomes a tab.
    /// </summary>
    static string ParagraphText(System.Xml.Linq.XElement p)=>string.Concat(p.DescendantNodes().Where(n=>n.Ancestors(Hp+"p").FirstOrDefault()==p).Select(n=>n is System.Xml.Linq.XText t&&t.Ancestors(Hp+"t").Any()?t.Value:n is System.Xml.Linq.XElement l&&l.Name==Hp+"lineBreak"?"\n":n is System.Xml.Linq.XElement ta&&ta.Name==Hp+"tab"?"\t":""));
    static int Number(System.Xml.Linq.XElement e,string name)=>int.TryParse((string?)e.Attribute(name),out var v)?v:throw new InvalidDataException("Missing/invalid "+name);
    /// <summary>
    /// Sharing ReadWrite and Delete lets hashing open a file that another process still holds open
    /// for writing.
    /// </summary>
    internal static FileStream OpenShared(string path)=>new(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
    internal static string Hash(string path){using var s=OpenShared(path);return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s));}
}
public sealed record OriginalFormRecoveryDocument(int SchemaVersion,DateTimeOffset SavedAt,OriginalFormSnapshot Snapshot,OriginalFormDraft[] Drafts,string[] IncludedChangeIds,string[] ConfirmedChangeIds,OriginalFormExecution[] Executions);
