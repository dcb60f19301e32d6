using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services;

public static partial class HiddenPdfConversion
{
    /// <summary>작업자 모드 인수: <c>--hidden-pdf 원본 형식 출력.pdf 방식 제한초 [쪽 전체쪽수]</c>.</summary>
    public const string WorkerArgument = "--hidden-pdf";

    private const string Printer = "Microsoft Print to PDF";

    /// <summary>
    /// 원본을 TalsaLor.exe 작업자의 숨은 한글에서 PDF로 만든다. <paramref name="method"/>는 "ms-print"(Microsoft
    /// Print to PDF로 인쇄) 또는 "saveas"(한글의 PDF 저장). <paramref name="targetPage"/>가 있으면 그 쪽만
    /// 인쇄한다(<paramref name="pageTotal"/>은 그 쪽과 함께 작업자 인수로 간다).
    /// 인쇄한 쪽의 한글 편집 용지(mm)를 돌려준다. 읽지 못하면 null.
    /// </summary>
    public static PaperSize? Run(string source, string format, string outPdf, string method, int timeoutSeconds,
        int? targetPage = null, int? pageTotal = null)
    {
        var args = new List<string>
        {
            WorkerArgument, Path.GetFullPath(source), format, Path.GetFullPath(outPdf), method,
            timeoutSeconds.ToString(CultureInfo.InvariantCulture),
        };
        if (targetPage is { } page)
        {
            args.Add(page.ToString(CultureInfo.InvariantCulture));
            args.Add((pageTotal ?? 0).ToString(CultureInfo.InvariantCulture));
        }

        var answer = TrayWorker.Answer(args, TimeSpan.FromSeconds(timeoutSeconds) + TrayWorker.Grace);
        if ((string?)answer["error"] is { } error)
            throw (string?)answer["kind"] == nameof(TimeoutException)
                ? new TimeoutException(error)
                : new IOException("숨은 한글에서 PDF를 만들지 못했습니다: " + error);
        if (!File.Exists(outPdf))
            throw new IOException("PDF가 만들어지지 않았습니다: " + outPdf);
        return answer["paper"] is JsonObject paper
            ? new PaperSize((double)paper["width"]!, (double)paper["height"]!)
            : null;
    }

    /// <summary>
    /// TalsaLor.exe의 작업자 모드: <see cref="WorkerArgument"/>의 인수이면 숨은 데스크톱에서 PDF를 만들고
    /// 답(용지 또는 오류)을 표준 출력에 쓴 뒤 true. 다른 인수면 false.
    /// </summary>
    public static bool RunWorker(string[] args)
    {
        if (args.Length is not (6 or 8) || args[0] != WorkerArgument
            || !int.TryParse(args[5], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
            return false;
        int? target = null;
        if (args.Length == 8)
        {
            if (!int.TryParse(args[6], NumberStyles.None, CultureInfo.InvariantCulture, out var page)
                || !int.TryParse(args[7], NumberStyles.None, CultureInfo.InvariantCulture, out _))
                return false;
            target = page;
        }

        PaperSize? paper = null;
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var failure = TrayWorker.OnHiddenDesktop(
            hwp => paper = Print(hwp, args[1], args[2], args[3], args[4], target, deadline),
            TimeSpan.FromSeconds(seconds), "PDF 변환");
        TrayWorker.Reply(failure is null
            ? new JsonObject
            {
                ["paper"] = paper is { } p ? new JsonObject { ["width"] = p.Width, ["height"] = p.Height } : null,
            }
            : new JsonObject { ["error"] = failure.Message, ["kind"] = failure.GetType().Name });
        return true;
    }

    /// <summary>숨은 한글에서 원본을 열어 PDF로 인쇄하거나 저장하고, 인쇄한 쪽의 용지를 돌려준다.</summary>
    private static PaperSize? Print(object hwpObject, string source, string format, string pdf, string method,
        int? target, DateTime deadline)
    {
        dynamic hwp = hwpObject;
        if (!OriginalFormComRunner.OpenAnswering(hwpObject, source, format))
            throw new IOException("한글이 원본 사본을 열지 못했습니다: " + source);
        var paper = Paper(hwpObject, target ?? 1);
        using (OriginalFormComRunner.AnswerMessageBoxes(hwpObject))
        {
            if (method == "saveas")
            {
                if (!(bool)hwp.SaveAs(pdf, "PDF", ""))
                    throw new IOException("한글의 PDF 저장에 실패했습니다: " + pdf);
                return paper;
            }

            dynamic action = hwp.CreateAction("Print");
            dynamic set = action.CreateSet();
            action.GetDefault(set);
            set.SetItem("PrinterName", Printer);
            // Printing to a file gives the printer its output path, so it never asks for one.
            set.SetItem("PrintToFile", 1);
            set.SetItem("FileName", pdf);
            set.SetItem("NumCopy", 1);
            if (target is { } page)
            {
                set.SetItem("Range", 4); // 쪽 목록
                set.SetItem("RangeCustom", page.ToString(CultureInfo.InvariantCulture));
            }
            if (!(bool)action.Execute(set))
                throw new IOException(Printer + "로 인쇄하지 못했습니다.");
        }

        WaitForPdf(pdf, deadline);
        return paper;
    }

    /// <summary>캐럿을 그 쪽으로 옮겨 그 구역의 편집 용지(mm)를 읽는다. 그 쪽에 닿지 못하거나 읽지 못하면 null.</summary>
    private static PaperSize? Paper(object hwpObject, int page)
    {
        dynamic hwp = hwpObject;
        try
        {
            hwp.MovePos(2, 0, 0); // 문서 처음
            for (var at = 1; at < page; at++)
                hwp.HAction.Run("MovePageDown");
            if (HancomPage.Sheet(hwpObject) is { } sheet && sheet != page)
                return null;
            dynamic action = hwp.CreateAction("PageSetup");
            dynamic set = action.CreateSet();
            action.GetDefault(set);
            dynamic def = set.Item("PageDef");
            // In landscape the paper's height runs across the page.
            bool landscape = Convert.ToInt32(def.Item("Landscape")) == 1;
            double width = Convert.ToDouble(def.Item(landscape ? "PaperHeight" : "PaperWidth"));
            double height = Convert.ToDouble(def.Item(landscape ? "PaperWidth" : "PaperHeight"));
            // 1/7200 inch to mm: 59528 gives 210.0.
            return width > 0 && height > 0
                ? new PaperSize(Math.Round(width * 25.4 / 7200, 3), Math.Round(height * 25.4 / 7200, 3))
                : null;
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidCastException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// 인쇄 스풀러는 인쇄 명령이 돌아온 뒤에 파일을 쓴다. 파일을 혼자 열 수 있고 크기가 두 번 연달아 같으면
    /// 다 쓴 것으로 본다.
    /// </summary>
    private static void WaitForPdf(string pdf, DateTime deadline)
    {
        long last = -1;
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(250);
            try
            {
                using var file = new FileStream(pdf, FileMode.Open, FileAccess.Read, FileShare.None);
                if (file.Length > 0 && file.Length == last)
                    return;
                last = file.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 아직 없거나 쓰는 중이다.
            }
        }

        throw new TimeoutException(Printer + "가 시간 안에 PDF를 쓰지 않았습니다: " + pdf);
    }
}
