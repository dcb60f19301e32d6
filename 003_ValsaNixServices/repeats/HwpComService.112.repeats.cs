// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/HwpComService.112.cs, lines 10-85: CommitPicturePlacedScoped: nothing calls it; pictures go in through InsertImage (HwpComService.SaveAndClose) and insert_image refuses captions in this version (McpPipeServer.Handlers). It needs JalveRa.CreateScoped(threadName).Run and a PlacePicture taking uint? sizes, which exist nowhere
    /// <summary>
    /// 그림 넣기와 캡션 붙이기, 캡션이 놓인 쪽 확인을 한 번의 한글 접속 안에서 수행합니다.
    /// 그림을 넣은 뒤 그 앵커 위치에서 그림을 골라 캡션을 붙이고, 캡션 문단의 목록 번호와 본문을 돌려줍니다.
    /// 캡션이 그림과 다른 쪽에 놓이면 배치 안내에 경고를 덧붙입니다.
    /// </summary>
    private static (int? Pos, string? Caption, string? Error, PicturePlacement Placement) CommitPicturePlacedScoped(
        string absPath, bool embedded, uint? widthMm, uint? heightMm, string fit, string caption, PictureTarget? target, string? threadName = null)
    {
        var hwp = JalveRa.CreateScoped(threadName);
        return hwp.Run(() =>
        {
            object hwpObj = hwp.hwp.hwp;
            var (pictureCtrl, placement) = PlacePicture(hwpObj, absPath, embedded, widthMm, heightMm, fit, target, true);
            try
            {
                // 넣은 그림의 앵커 위치로 가서 그림을 고른 뒤 캡션을 붙입니다.
                var (anchorList, anchorPara, anchorPos) = OriginalFormComRunner.Anchor((object)((dynamic)pictureCtrl).GetAnchorPos(0));
                ((dynamic)hwpObj).SetPos(anchorList, anchorPara, anchorPos);
                ((dynamic)hwpObj).FindCtrl();
                if (!(bool)((dynamic)hwpObj).HAction.Run("ShapeObjAttachCaption"))
                    return (null, null, "한글이 캡션을 넣지 않았습니다(ShapeObjAttachCaption).", placement);

                // 캡션 안으로 들어갔다면 캐럿의 목록 번호가 앵커의 목록 번호와 달라집니다.
                int captionList = 0, captionPara = 0, captionPos = 0;
                ((dynamic)hwpObj).GetPos(out captionList, out captionPara, out captionPos);
                // The caption is a separate list, so an unchanged list number means the caret
                // never left the body; stopping here keeps the caption text from being typed into
                // the anchor paragraph.
                if (captionList == anchorList)
                    return (null, null, "캡션으로 들어가지 못했습니다.", placement);

                ((dynamic)hwpObj).HAction.Run("MoveParaEnd");

                // An empty caption inserts nothing, leaving only what the attach action created.
                if (caption.Length > 0) OriginalFormComRunner.InsertText(hwpObj, caption);

                // Paragraph 0 of the caption list holds the caption, so its text is read after
                // insertion and includes any number the word processor placed before the typed
                // text.
                string captionParaText = ParagraphText(hwpObj, captionList, 0, out _, out _);
                ((dynamic)hwpObj).SetPos(captionList, 0, 0);

                // 캡션이 실제로 놓인 쪽을 확인합니다.
                int? placedPage = HancomPage.Sheet(hwpObj);
                // 캡션이 다른 쪽에 놓이면 (그림이 쪽 끝에 걸림) 경고로 알립니다 —
                // 기존 Warning을 없애지 않고 이어 붙입니다.
                if (placedPage is int prodPage && placement.Page is int reqPage && prodPage != reqPage)
                {
                    // The new warning is appended after any existing one, separated by a space, so
                    // a warning from picture placement is kept.
                    placement = placement with
                    {
                        Warning = ((placement.Warning == null ? "" : placement.Warning + " ")
                            + $"그림은 {reqPage}쪽, 캡션은 {prodPage}쪽에 놓였습니다 — 그림이 쪽 끝에 걸렸습니다. "
                            + $"fit:\"page\"나 더 작은 height_mm, 또는 앞에 insert_page_break를 쓰세요."),
                    };
                }

                // A failure to close caption editing is ignored because the caption is already
                // written; the SetPos that follows moves the caret back to the anchor either way.
                try { ((dynamic)hwpObj).HAction.Run("CloseEx"); } catch { /* 캡션 편집을 닫지 못해도 계속합니다 */ }
                // 앵커 문단 끝으로 캐럿을 돌려놓습니다.
                ((dynamic)hwpObj).SetPos(anchorList, anchorPara, anchorPos);
                ((dynamic)hwpObj).HAction.Run("MoveParaEnd");

                return ((int?)captionList, captionParaText, (string?)null, WithJournal(hwpObj, pictureCtrl, placement, target != null));
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                // Only automation and late-binding failures become an error message; the placement
                // is still returned because the picture was already inserted.
                return (null, null, ex.Message, placement);
            }
        });
    }
