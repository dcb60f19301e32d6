using System.Text.Json;
using ValsaNix.Services;
using Xunit;
using static MelnotorHWP.Tests.Layout.LayoutFiles;

namespace MelnotorHWP.Tests.Layout;

public class ExploreTests
{
    [Fact]
    public void Dump()
    {
        Environment.SetEnvironmentVariable("JALVERA_FONT_TABLE", "1");
        var dir = Directory.CreateTempSubdirectory("lay-").FullName;
        var path = WriteHwpx(Path.Combine(dir, "a.hwpx"), null,
            P("Title line", Line(0, 0, 1600), charPr: 1, objects: Section()) +
            P("First body paragraph that runs over two lines", Line(0, 2560) + Line(25, 4160)) +
            P("", Line(0, 5760, 4000), objects: Table(2, 2, (0, 0, 1, 2, "Wide head"), (1, 0, 1, 1, "Left"), (1, 1, 1, 1, "Right"))) +
            P("Picture anchor", Line(0, 10360), objects: Picture(14173, 7087, 2000, 1000)) +
            P("Second page text", Line(0, 0), attributes: " pageBreak=\"1\""),
            P("Columns", Line(0, 0, 1000, 20000), objects: Section(2)) +
            P("Right column", Line(0, 0, 1000, 20000, 21386)));
        var model = HwpxLayoutModel.Read(path);
        var opts = new JsonSerializerOptions { WriteIndented = true, IncludeFields = true, ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles };
        File.WriteAllText("/tmp/lay/model.json", JsonSerializer.Serialize(new { model.Pages, model.Paragraphs, model.Tables, model.BodyPictures }, opts));
        var audit = DocumentLayoutAudit.Estimate(model, null, null);
        File.WriteAllText("/tmp/lay/audit.json", JsonSerializer.Serialize(audit, opts));
        var outline = PageOutlineBuilder.Build(model, audit);
        File.WriteAllText("/tmp/lay/outline.json", JsonSerializer.Serialize(outline, opts));
    }
}
