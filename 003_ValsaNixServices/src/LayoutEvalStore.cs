using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>채점 산출물을 사람이 비교할 수 있는 형태로 남긴다.</summary>
public static class LayoutEvalStore
{
    public const int MaxPages = 40;

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "layout-eval");

    /// <summary>산출물 파일 보존. <see cref="Root"/> 아래에 <c>keep-files</c> 파일이 있을 때만 켜진다.</summary>
    public static bool KeepFiles => File.Exists(Path.Combine(Root, "keep-files"));

    /// <summary>채점이 본 한 페이지의 기록을 저장하고 그 폴더를 돌려준다.</summary>
    /// <remarks>
    /// 출력 폴더는 <c>auto/yyyy-MM-dd/</c> 아래이고, 문서는 경로의 해시로만 남긴다.
    /// 한컴 PDF 사본과 모델 SVG는 <c>keep-files</c> 표시가 있을 때만 쓰고, 기본은 채점 결과만 남긴다.
    /// </remarks>
    public static string Save(string documentFile, PageOutline page, int pageCount, string pdfPath, long layoutMs)
    {
        var scores = LayoutEvaluation.Score(new[] { page }, pdfPath);
        // Only the first 8 hex characters of the SHA-256 of the path are kept, so the document
        // path itself is never stored.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(documentFile))).Substring(0, 8).ToLowerInvariant();
        var now = DateTime.Now;
        // Folder name combines time to the second, hash and page, so saving the same page twice
        // within one second writes into the same folder.
        var dir = Path.Combine(Root, "auto", now.ToString("yyyy-MM-dd"), $"{now:HHmmss}-{hash}-p{page.Page}");
        Directory.CreateDirectory(dir);

        // Read once so scores.json's artifacts flag and the files actually written agree even if
        // the marker file changes meanwhile.
        var keep = KeepFiles;
        File.WriteAllText(Path.Combine(dir, "scores.json"), JsonSerializer.Serialize(new
        {
            time = now.ToString("O"),
            runtime = McpCallLog.Runtime,
            document = hash,
            page = page.Page,
            pageCount,
            layoutMs,
            artifacts = keep,
            score = scores.FirstOrDefault()
        }, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

        if (keep)
        {
            // Overwrite is needed because a folder can be reused within the same second.
            File.Copy(pdfPath, Path.Combine(dir, "hancom.pdf"), overwrite: true);
            File.WriteAllText(Path.Combine(dir, "model.svg"), PageRender.Svg(page, (0, 0, page.Width, page.Height)));
        }
        return dir;
    }
}
