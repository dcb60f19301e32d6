// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/HwpComService.110.cs, lines 10-20: the head of ApplyOutlineNumbering(changes), a wrapper of another generation (AcquireDedicatedHwpAndRun, RemoteModule, StartHwp, OpenPdf, RequiredUnambiguousPath exist nowhere); its body is the ApplyOutlineNumberingChanges that ChangeOutlineNumberingInDocument (HwpComService.DeleteMemo) calls, and runs on that document
    public IReadOnlyList<OutlineNumberingSectionChange> ApplyOutlineNumbering(IReadOnlyList<OutlineNumberingChange> changes)
        var shapes = AcquireDedicatedHwpAndRun(() =>
            dynamic remoteCode = RemoteModule;
            dynamic hwp = remoteCode.Hwp.hwp.hwp;
            StartHwp();
            OpenPdf(dryRun: false, RequiredUnambiguousPath());
