/*
 * Finds where text of one color appears in a zipped document whose header part maps
 * character-style ids to text colors. Read first builds that id-to-color map, then walks the
 * numbered section parts in numeric order. In each section it tallies the wanted runs and a
 * per-color character count, then records body paragraphs and table-cell paragraphs that hold
 * wanted text. Read returns those places, the run totals and the ten most-used other colors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ValsaNix.Services;

public static class CharColorFind
{
	private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";

	private static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";

	private const int Clip = 80;

	public static ColorScan Read(ZipArchive zip, string color)
	{
		// Colors in the map are uppercased too, so an argument of "#ff0000" matches "#FF0000".
		var want = color.Trim().ToUpperInvariant();
		Dictionary<string, string> colorOf = new Dictionary<string, string>();
		ZipArchiveEntry entry = zip.GetEntry("Contents/header.xml");
		if (entry != null)
		{
			foreach (XElement item in Load(entry).Descendants(Hh + "charPr"))
			{
				// A style with no textColor counts as black; a repeated id keeps the last color
				// seen.
				colorOf[item.Attribute("id")?.Value ?? ""] = (item.Attribute("textColor")?.Value ?? "#000000").ToUpperInvariant();
			}
		}
		bool isWanted(XElement run)
		{
			// A run whose style id is absent from the map gets null and never matches.
			return colorOf.GetValueOrDefault(run.Attribute("charPrIDRef")?.Value ?? "") == want;
		}
		List<ColorPlace> places = new List<ColorPlace>();
		Dictionary<string, int> palette = new Dictionary<string, int>();
		int orphans = 0;
		int placed = 0;
		void collect(XElement p, ColorPlace at)
		{
			string joined = string.Concat(from r in p.Elements(Hp + "run")
				where isWanted(r)
				select Plain(r));
			// The joined text keeps blank wanted runs, but only non-blank ones count as hits or
			// create a place.
			int hits = p.Elements(Hp + "run").Count((XElement r) => isWanted(r) && Plain(r).Trim().Length > 0);
			if (hits != 0)
			{
				placed += hits;
				places.Add(at with
				{
					Text = Trim(joined)
				});
			}
		}
		// Sorting on the parsed number puts section10 after section2.
		var sections = (from e in zip.Entries
			select new
			{
				Entry = e,
				M = Regex.Match(e.FullName, "^Contents/section(\\d+)\\.xml$")
			} into e
			where e.M.Success
			orderby int.Parse(e.M.Groups[1].Value)
			select e).ToList();
		int body = 0;
		int table = 0;
		foreach (var section in sections)
		{
			XElement root = Load(section.Entry).Root;
			// Every non-blank wanted run outside a fieldBegin adds to orphans, and each non-black
			// color gains its run's non-whitespace character count.
			foreach (XElement item in from r in root.Descendants(Hp + "run")
				where !Boxed(r)
				select r)
			{
				string text = Plain(item);
				if (text.Trim().Length == 0)
				{
					continue;
				}
				if (isWanted(item))
				{
					orphans++;
				}
				string key = colorOf.GetValueOrDefault(item.Attribute("charPrIDRef")?.Value ?? "", "#000000");
				if (key != "#000000")
				{
					palette[key] = palette.GetValueOrDefault(key) + text.Count((char ch) => !char.IsWhiteSpace(ch));
				}
			}
			List<XElement> list = root.Elements(Hp + "p").ToList();
			for (int i = 0; i < list.Count; i++)
			{
				// Paragraph numbers continue across sections: if section0 has 3 paragraphs,
				// section1's first is 3.
				collect(list[i], new ColorPlace("body", "", want)
				{
					List = 0,
					Paragraph = body + i
				});
			}
			body += list.Count;
			foreach (XElement tbl in from t in root.Descendants(Hp + "tbl")
				where !Boxed(t)
				select t)
			{
				int cell = 0;
				foreach (XElement tc in tbl.Elements(Hp + "tr").Elements(Hp + "tc"))
				{
					XElement own = tc.Element(Hp + "subList");
					// Only paragraphs whose nearest subList is this cell's own are kept, so a
					// nested table's paragraphs are left to that table's own entries.
					foreach (XElement p in tc.Descendants(Hp + "p").Where((XElement p) => p.Ancestors(Hp + "subList").First() == own))
					{
						collect(p, new ColorPlace("cell", "", want)
						{
							TableIndex = table,
							CellIndex = cell
						});
					}
					cell++;
				}
				table++;
			}
		}
		// The unplaced count is orphans minus placed, held at zero or above.
		return new ColorScan(places, orphans, Math.Max(0, orphans - placed), (from kv in palette.Where<KeyValuePair<string, int>>((KeyValuePair<string, int> kv) => kv.Key != want).OrderByDescending((KeyValuePair<string, int> kv) => kv.Value).Take(10)
			select (kv.Key, kv.Value)).ToList());
	}

	private static string Trim(string text)
	{
		text = text.Trim();
		if (text.Length <= Clip)
		{
			return text;
		}
		// A 100-character text becomes its first 80 characters plus "…".
		return text.Substring(0, Clip) + "…";
	}

	private static XDocument Load(ZipArchiveEntry entry)
	{
		using Stream stream = entry.Open();
		// DTDs are refused, no external resources are resolved, and document size is capped.
		XmlReaderSettings settings = new XmlReaderSettings
		{
			DtdProcessing = DtdProcessing.Prohibit,
			XmlResolver = null,
			MaxCharactersInDocument = 67108864L
		};
		using XmlReader xmlReader = XmlReader.Create(stream, settings);
		return XDocument.Load(xmlReader);
	}

	internal static string Plain(XElement run)
	{
		return string.Concat(run.Elements(Hp + "t").Select((XElement t) => t.Value));
	}

	internal static bool Boxed(XElement e)
	{
		return e.Ancestors(Hp + "fieldBegin").Any();
	}
}
