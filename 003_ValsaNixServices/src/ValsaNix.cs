using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Melnotor.Automation.JalveRa;
using Microsoft.Win32;
namespace ValsaNix.Services;
public sealed record HwpxLayoutContext(string Path,string Sha256,int SectionIndex,int? TableIndex,int? CellIndex,int ParagraphIndex,string Text,ParagraphLayoutStyle Style,string[] Warnings);
public static class HwpxLayoutContextReader{
 /// <summary>
 /// Hashes the whole file, then rewinds so the zip reader starts at byte zero; without the reset
 /// ZipArchive would see an exhausted stream and fail to find the central directory.
 /// </summary>
 public static HwpxLayoutContext Read(string path,int sectionIndex,int paragraphIndex,int? tableIndex=null,int? cellIndex=null){if(sectionIndex<0||paragraphIndex<0||tableIndex<0||cellIndex<0||tableIndex.HasValue!=cellIndex.HasValue)throw new ArgumentException("Nonnegative indices required; tableIndex and cellIndex must be supplied together");path=Path.GetFullPath(path);using FileStream stream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);string hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));stream.Position=0;using ZipArchive zip=new(stream,ZipArchiveMode.Read);XDocument header=Load(zip,"Contents/header.xml"),section=Load(zip,$"Contents/section{sectionIndex}.xml");List<string> warnings=["Context comes from a saved HWPX file, not unsaved Hancom edits. WPF is an independent renderer; stored linesegarray is not used."];double width;XElement paragraph;if(tableIndex is int ti){XElement table=section.Descendants(Hp+"tbl").ElementAtOrDefault(ti)??throw new ArgumentException("Unknown section-local tableIndex");XElement cell=table.Elements(Hp+"tr").Elements(Hp+"tc").ElementAtOrDefault(cellIndex!.Value)??throw new ArgumentException("Unknown cellIndex");paragraph=cell.Element(Hp+"subList")?.Elements(Hp+"p").ElementAtOrDefault(paragraphIndex)??throw new ArgumentException("Unknown paragraphIndex");XElement margin=((string?)cell.Attribute("hasMargin")=="1"?cell.Element(Hp+"cellMargin"):table.Element(Hp+"inMargin"))??throw new InvalidDataException("Missing effective cell margins; supply explicit widthPx instead");width=Number(cell.Element(Hp+"cellSz"),"width")-Number(margin,"left")-Number(margin,"right");string? direction=(string?)cell.Element(Hp+"subList")?.Attribute("textDirection");if(direction!=null&&direction!="HORIZONTAL")throw new InvalidDataException("Vertical cell text requires a different renderer");}else{paragraph=section.Root?.Elements(Hp+"p").ElementAtOrDefault(paragraphIndex)??throw new ArgumentException("Unknown body paragraphIndex");XElement pagePr=section.Descendants(Hp+"pagePr").FirstOrDefault()??throw new InvalidDataException("Missing page properties");XElement margin=pagePr.Element(Hp+"margin")??throw new InvalidDataException("Missing page margins");width=Number(pagePr,"width")-Number(margin,"left")-Number(margin,"right")-Number(margin,"gutter",0);if(section.Descendants(Hp+"colPr").Any(c=>Number(c,"colCount",1)>1))throw new InvalidDataException("Multi-column body needs an explicit column widthPx");}if(paragraph.Descendants(Hp+"tbl").Any()||paragraph.Descendants(Hp+"pic").Any())throw new InvalidDataException("Paragraph contains an object; select a plain-text paragraph");List<XElement> runs=paragraph.Elements(Hp+"run").ToList();if(runs.Any(r=>r.Elements().Any(e=>e.Name!=Hp+"t"&&e.Name!=Hp+"secPr")))throw new InvalidDataException("Paragraph contains a field/object/control; select a plain-text paragraph");XElement run=runs.FirstOrDefault(r=>r.Descendants(Hp+"t").Any(t=>t.Value.Length>0))??runs.FirstOrDefault()??throw new InvalidDataException("No paragraph character properties");string charId=(string?)run.Attribute("charPrIDRef")??throw new InvalidDataException("Missing character style");XElement charPr=header.Descendants(Hh+"charPr").Single(c=>(string?)c.Attribute("id")==charId);if(runs.Any(r=>r.Descendants(Hp+"t").Any(t=>t.Value.Length>0)&&(string?)r.Attribute("charPrIDRef")!=charId))warnings.Add("Mixed character styles: preview uses the first text run style for the whole paragraph.");string fontId=(string?)charPr.Element(Hh+"fontRef")?.Attribute("hangul")??throw new InvalidDataException("Missing font reference");string family=(string?)header.Descendants(Hh+"fontface").Single(f=>(string?)f.Attribute("lang")=="HANGUL").Elements(Hh+"font").Single(f=>(string?)f.Attribute("id")==fontId).Attribute("face")??throw new InvalidDataException("Missing font family");XElement paraPr=header.Descendants(Hh+"paraPr").Single(p=>(string?)p.Attribute("id")==(string?)paragraph.Attribute("paraPrIDRef"));XElement? paraMargin=paraPr.Element(Hh+"margin")??paraPr.Descendants(Hp+"default").Elements(Hh+"margin").FirstOrDefault();if(paraMargin==null)warnings.Add("Paragraph margins unavailable; width excludes cell/page margins only.");else {width-=Number(paraMargin.Element(Hc+"left"),"value",0)+Number(paraMargin.Element(Hc+"right"),"value",0);if(Number(paraMargin.Element(Hc+"intent"),"value",0)!=0)warnings.Add("First-line/hanging indent is not reproduced in this standalone preview.");}if(charPr.Elements().Where(e=>e.Name==Hh+"spacing"||e.Name==Hh+"ratio"||e.Name==Hh+"relSz").Any(e=>e.Attributes().Any(a=>double.TryParse(a.Value,out double v)&&v!=(e.Name==Hh+"spacing"?0:100))))warnings.Add("Source character spacing/width/relative size is not reproduced; line counts are WPF preview estimates.");XElement? spacing=paraPr.Element(Hh+"lineSpacing")??paraPr.Descendants(Hp+"default").Elements(Hh+"lineSpacing").FirstOrDefault();double lineMultiple=(string?)spacing?.Attribute("type")=="PERCENT"?Number(spacing,"value")/100:1.4;if(lineMultiple<1||lineMultiple>3)warnings.Add("Source line spacing is outside preview limits and was clamped for the image.");string text=string.Concat(paragraph.Descendants().Where(e=>e.Name==Hp+"t"||e.Name==Hp+"lineBreak"||e.Name==Hp+"tab").Select(e=>e.Name==Hp+"lineBreak"?"\n":e.Name==Hp+"tab"?"\t":e.Value));return new(path,hash,sectionIndex,tableIndex,cellIndex,paragraphIndex,text,new(width/75,family,Number(charPr,"height")/100,charPr.Element(Hh+"bold")!=null,Math.Clamp(lineMultiple,1,3)),warnings.ToArray()); }
 /// <summary>
 /// Parses with the invariant culture and rejects NaN and infinity. With no fallback, a missing or
 /// bad value throws; with one, the fallback is returned.
 /// </summary>
 private static double Number(XElement? element,string attribute,double? fallback=null)=>double.TryParse((string?)element?.Attribute(attribute),NumberStyles.Float,CultureInfo.InvariantCulture,out double v)&&double.IsFinite(v)?v:fallback??throw new InvalidDataException("Missing/invalid "+attribute);
 /// <summary>
 /// Limits both the stored entry length and the parsed characters to 20,000,000, and DTDs are
 /// prohibited, so oversized or entity-expanding XML is refused before it is built into memory.
 /// </summary>
 private static XDocument Load(ZipArchive zip,string entryName){ZipArchiveEntry entry=zip.GetEntry(entryName)??throw new InvalidDataException("Missing "+entryName);if(entry.Length>20_000_000)throw new InvalidDataException("HWPX XML entry too large");using Stream stream=entry.Open();using XmlReader reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=20_000_000});return XDocument.Load(reader);}
 private static readonly XNamespace Hp="http://www.hancom.co.kr/hwpml/2011/paragraph",Hh="http://www.hancom.co.kr/hwpml/2011/head",Hc="http://www.hancom.co.kr/hwpml/2011/core";}
public sealed record HwpxLineSeg(int TextPos,int VertPos,int VertSize,int Spacing,int HorzPos,int HorzSize){public int Baseline{get;init;} public int Flags{get;init;}}
