/*
 * Runs a background named-pipe server that reads newline-delimited JSON requests from an agent and
 * writes one JSON reply line per request. ListenLoop accepts one client at a time and hands it to
 * HandleClient, which repeats ReadLine, ProcessRequest and WriteLine until the client disconnects.
 * ProcessRequest checks each request's token against the session returned by the getSession
 * callback and then dispatches on the command field. The handlers call IHwpComService through
 * RunOnSta, which uses a new STA thread per call, and reshape the results into snake_case objects
 * wrapped by Ok or Error. Start launches the loop; Stop cancels the token, and the cancellation
 * disposes a waiting pipe so the loop can exit.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// 에이전트와의 통신용 Named Pipe 서버
/// 에이전트의 요청을 받아 현재 세션의 HWP 문서에 대해 처리
/// </summary>
public sealed class AgentPipeServer : IDisposable
{
    /// <summary>
    /// Clients connect by this exact name, so it must match whatever the agent opens.
    /// </summary>
    private const string PipeName = "JalveRa";

    private readonly IHwpComService _hwpService;
    /// <summary>
    /// Called on every request, so the token and document follow the current session; a null in
    /// either part makes ProcessRequest answer "no active session".
    /// </summary>
    private readonly Func<(string? token, HwpDocumentInfo? doc)> _getSession;
    /// <summary>
    /// Non-null only between Start and Stop: Start uses _listenThread as its already-running guard,
    /// and Stop uses _cts.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Thread? _listenThread;

    /// <summary>
    /// Invoked from the listener thread, so subscribers receive their calls on that thread, not the
    /// caller's.
    /// </summary>
    public Action<string>? OnLog { get; set; }

    public AgentPipeServer(IHwpComService hwpService, Func<(string? token, HwpDocumentInfo? doc)> getSession)
    {
        _hwpService = hwpService;
        _getSession = getSession;
    }

    public void Start()
    {
        // A second Start while the listener is running does nothing.
        if (_listenThread != null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Background thread, so it does not keep the process alive; the token is captured by
        // value, so Stop setting _cts to null does not affect the running loop.
        _listenThread = new Thread(() => ListenLoop(token)) { IsBackground = true, Name = "AgentPipeServer" };
        _listenThread.Start();
        OnLog?.Invoke("에이전트 파이프 서버 시작");
    }

    public void Stop()
    {
        if (_cts == null) return;
        // Cancelling fires the registration in ListenLoop, which disposes the pipe and breaks
        // WaitForConnection out with an exception; the thread is not joined, so it may still be
        // winding down when Stop returns.
        _cts.Cancel();
        _cts.Dispose();
        _cts = null;
        // Clearing the reference lets a later Start create a new listener.
        _listenThread = null;
        OnLog?.Invoke("에이전트 파이프 서버 중지");
    }

    public void Dispose() => Stop();

    private void ListenLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Each pass creates a fresh server instance; MaxAllowedServerInstances lets it
                // coexist with other instances of the same name.
                pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.None);

                // WaitForConnection blocks and takes no token, so disposing the pipe on cancel is
                // the only way to interrupt the wait; the registration is removed when this pass's
                // try scope ends.
                using var _ = ct.Register(() =>
                {
                    try { pipe.Dispose(); } catch { }
                });

                pipe.WaitForConnection();
                // A connection that arrives just as Stop runs is dropped rather than served.
                if (ct.IsCancellationRequested) break;

                OnLog?.Invoke("에이전트 연결됨");
                // Blocks until this client disconnects, so the next client is accepted only after
                // this one is finished.
                HandleClient(pipe);
            }
            catch (ObjectDisposedException) { if (ct.IsCancellationRequested) break; }
            catch (IOException) { if (ct.IsCancellationRequested) break; }
            catch (Exception ex)
            {
                // Disposal and IO errors end the loop only after cancellation; otherwise the loop,
                // as here, continues with a new pipe.
                OnLog?.Invoke("파이프 오류: " + ex.Message);
            }
            finally
            {
                // Disposing each pass's pipe frees its instance before the next one is created.
                try { pipe?.Dispose(); } catch { }
            }
        }
    }

    private void HandleClient(NamedPipeServerStream pipe)
    {
        // UTF-8 without a BOM, so replies do not begin with BOM bytes.
        var encoding = new UTF8Encoding(false);
        // leaveOpen keeps the pipe alive after the reader and writer are disposed, because
        // ListenLoop owns and disposes it; -1 selects the default buffer size.
        using var reader = new StreamReader(pipe, encoding, detectEncodingFromByteOrderMarks: true, -1, leaveOpen: true);
        // AutoFlush sends each reply at once; without it, a client waiting for its line could
        // block.
        using var writer = new StreamWriter(pipe, encoding, -1, leaveOpen: true) { AutoFlush = true };

        while (pipe.IsConnected)
        {
            string? line;
            try { line = reader.ReadLine(); }
            catch { break; }
            // A null line means the client closed its end.
            if (line == null) break;

            // The token value is masked before logging, and both request and response logs are cut
            // to 80 characters.
            var logged = MaskToken(line);
            OnLog?.Invoke("요청: " + (logged.Length > 80 ? logged[..80] + "…" : logged));

            // ProcessRequest catches its own exceptions, so a bad request gets an error reply and
            // the connection stays open.
            string response = ProcessRequest(line);

            OnLog?.Invoke("응답: " + (response.Length > 80 ? response[..80] + "…" : response));

            try { writer.WriteLine(response); }
            catch { break; }
        }

        OnLog?.Invoke("에이전트 연결 종료");
    }

    /// <summary>
    /// Rewrites each token pair, e.g. {"token": "abc","command":"x"} is logged as
    /// {"token":"***","command":"x"}.
    /// </summary>
    private static string MaskToken(string line)
        => Regex.Replace(line, "\"token\"\\s*:\\s*\"[^\"]*\"", "\"token\":\"***\"");

    /// <summary>
    /// Checks in order: parseable JSON, a non-empty token and command, an active session, then an
    /// ordinal token match; the first check that fails becomes the Error reply.
    /// </summary>
    private string ProcessRequest(string json)
    {
        try
        {
            var request = JsonNode.Parse(json);
            // JsonNode.Parse returns null for the literal input null.
            if (request == null) return Error("invalid json");

            var token = (string?)request["token"];
            var command = (string?)request["command"];
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(command))
                return Error("missing token or command");

            // The session is read on each request, so a new token takes effect on the next line
            // without a reconnect.
            var (expectedToken, doc) = _getSession();
            if (expectedToken == null || doc == null)
                return Error("no active session");
            if (!string.Equals(token, expectedToken, StringComparison.Ordinal))
                return Error("invalid token");

            // The command names here must stay in step with the capabilities list that get_status
            // advertises.
            return command switch
            {
                "get_status"    => HandleGetStatus(doc),
                "get_structure" => HandleGetStructure(doc),
                "get_text"      => HandleGetText(doc),
                "get_styles"    => HandleGetStyles(doc),
                "get_tables"    => HandleGetTables(doc),
                "find_replace"  => HandleFindReplace(doc, request),
                _               => Error("unknown command: " + command)
            };
        }
        catch (Exception ex)
        {
            // Any exception, including JSON parse errors and those rethrown by RunOnSta, becomes
            // an error reply carrying its message.
            return Error(ex.Message);
        }
    }

    private string HandleGetStatus(HwpDocumentInfo doc)
    {
        // Uses only doc properties and makes no service call, so it does not go through RunOnSta.
        return Ok(new
        {
            doc_id       = doc.DocumentId,
            hwp_pid      = doc.AppProcessId,
            file_name    = doc.FileName,
            full_name    = doc.FullName,
            directory    = doc.Directory,
            capabilities = new[] { "get_status", "get_structure", "get_text",
                                   "get_styles", "get_tables", "find_replace" }
        });
    }

    private string HandleGetStructure(HwpDocumentInfo doc)
    {
        // Sections hold paragraphs as Children; each paragraph is flattened to its index, style,
        // text and formatting.
        var sections = RunOnSta(() => GetStructureSafe(doc));

        var result = sections.Select(sec => new
        {
            index      = sec.Index,
            paragraphs = sec.Children.Select(p => new
            {
                index  = p.Index,
                style  = p.Style,
                text   = p.FullText,
                font   = p.Font,
                pt     = p.Pt,
                align  = p.Align
            }).ToList()
        }).ToList();

        return Ok(result);
    }

    private string HandleGetText(HwpDocumentInfo doc)
    {
        var sections = RunOnSta(() => GetStructureSafe(doc));
        // Paragraphs from all sections are joined with \n in order; a null text becomes an empty
        // string, so each paragraph keeps its slot.
        var lines = sections.SelectMany(s => s.Children).Select(p => p.FullText ?? "").ToList();
        return Ok(new { text = string.Join("\n", lines), paragraph_count = lines.Count });
    }

    private string HandleGetStyles(HwpDocumentInfo doc)
    {
        var styles = RunOnSta(() => _hwpService.GetStyleSheet(doc));

        // para_shape and char_shape are null when the style has none; line_spacing appends % for
        // type 비율 and pt otherwise, e.g. 160 with 비율 gives "160%".
        var result = styles.Select(s => new
        {
            id        = s.Id,
            name      = s.Name,
            style_type = s.TypeName,
            para_shape = s.ParaShape is { } ps ? new
            {
                align         = ps.AlignH,
                margin_left   = ps.MarginLeft,
                margin_right  = ps.MarginRight,
                indent_first  = ps.IndentFirst,
                line_spacing  = $"{ps.LineSpacingValue}{(ps.LineSpacingType == "비율" ? "%" : "pt")}"
            } : null,
            char_shape = s.CharShape is { } cs ? new
            {
                font_hangul = cs.FontHangul,
                font_latin  = cs.FontLatin,
                size_pt     = cs.Pt,
                bold        = cs.Bold,
                italic      = cs.Italic,
                color       = cs.TextColor
            } : null
        }).ToList();

        return Ok(result);
    }

    private string HandleGetTables(HwpDocumentInfo doc)
    {
        var tables = RunOnSta(() => _hwpService.GetTables(doc));

        // Cells are listed flat with their row, column and spans, not as a nested grid.
        var result = tables.Select(t => new
        {
            index = t.Index,
            rows  = t.Rows,
            cols  = t.Cols,
            cells = t.Cells.Select(c => new
            {
                row     = c.Row,
                col     = c.Col,
                row_span = c.RowSpan,
                col_span = c.ColSpan,
                text    = c.Text
            }).ToList()
        }).ToList();

        return Ok(result);
    }

    private string HandleFindReplace(HwpDocumentInfo doc, JsonNode request)
    {
        var find = (string?)request["params"]?["find"];
        var replace = (string?)request["params"]?["replace"];
        // A missing or empty find is rejected; a missing replace means matches are replaced with
        // an empty string.
        if (string.IsNullOrEmpty(find))
            return Error("params.find is required");

        // The reply reports only whether the count was positive, not the count itself.
        var count = RunOnSta(() => _hwpService.FindReplaceAll(doc, find, replace ?? ""));
        return Ok(new { find, replace = replace ?? "", replaced = count > 0 });
    }

    /// <summary>
    /// Tries the Hwpx source first and falls back to Com on any exception; if the fallback also
    /// throws, that exception reaches ProcessRequest.
    /// </summary>
    private IReadOnlyList<HwpNode> GetStructureSafe(HwpDocumentInfo doc)
    {
        try
        {
            return _hwpService.GetDocumentStructure(doc, StructureDataSource.Hwpx);
        }
        catch
        {
            return _hwpService.GetDocumentStructure(doc, StructureDataSource.Com);
        }
    }

    /// <summary>
    /// Runs func on a new STA thread and blocks until it ends, then returns its result or rethrows
    /// its exception on the calling thread.
    /// </summary>
    private static T RunOnSta<T>(Func<T> func)
    {
        T result = default!;
        Exception? caught = null;
        var t = new Thread(() =>
        {
            try { result = func(); }
            catch (Exception ex) { caught = ex; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
        t.Join();
        if (caught != null) throw caught;
        return result;
    }

    /// <summary>
    /// SnakeCaseLower maps any PascalCase names to snake_case; the relaxed encoder leaves Korean
    /// text unescaped in replies.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented        = false,
        Encoder              = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The success envelope is {"ok":true,"result":...}; Error produces {"ok":false,"error":...}.
    /// </summary>
    private static string Ok(object result)
        => JsonSerializer.Serialize(new { ok = true, result }, _jsonOpts);

    private static string Error(string message)
        => JsonSerializer.Serialize(new { ok = false, error = message }, _jsonOpts);
}
