// Not compiled: blocks of McpPipeServer.LiveDocument.cs from another generation of LiveDocumentManager.
// ---- from src/McpPipeServer.17.cs, lines 380-406: read switch of ExecLiveDocument calls LiveDocumentManager.Ranges/Inspect/PreviewRewrite and a value-returning Navigate that the manager does not have; LiveTool (McpPipeServer.OriginalForm.cs) does the same job with the manager's AuthoredRanges/InspectLayout/Preview/Navigate
        var value = RunOnSta(() =>
        {
            return name switch
            {
                "authored_ranges" => (object)_liveDocuments.Ranges(
                    id, Arg(args, "importJobPath", false),
                    Arg(args, "importManifestPath", false),
                    Arg(args, "exportPath", false)),
                "document_status" => _liveDocuments.Status(id),
                "inspect_document_layout" => _liveDocuments.Inspect(
                    id, args?["authoredOnly"]?.GetValue<bool>() == true,
                    args?["includeImages"]?.GetValue<bool>() != false),
                "preview_document_rewrite" => _liveDocuments.PreviewRewrite(
                    id, Arg(args, "rangeId"),
                    OptionalInt(args, "paragraphIndex"),
                    OptionalInt(args, "occurrence"),
                    Arg(args, "replacement")),
                "document_navigate" => _liveDocuments.Navigate(
                    id, OptionalInt(args, "tableIndex")
                        ?? throw new ArgumentException("Missing tableIndex"),
                    OptionalInt(args, "cellIndex")
                        ?? throw new ArgumentException("Missing cellIndex"),
                    OptionalInt(args, "paragraphIndex"),
                    OptionalInt(args, "offset") ?? 0),
                _ => throw new InvalidOperationException($"Unknown tool '{name}'")
            };
        }, 60_000);
