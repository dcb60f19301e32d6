// Left out of the build: a block of src/OutlineGrader.5.cs whose members exist nowhere in the tree (see the note below).

// ---- from src/OutlineGrader.5.cs, lines 120-127: the FILL re-tags read FillNow, FillRuleTag, autoRev, autoClear and autoMulti, declared nowhere and not inferable from any caller; no path of this tree makes rev- verdicts
        if (all.Any(FillNow)) all = all.Select(v => FillNow(v) ? v with { Other = FillRuleTag + v.Other } : v).ToList();
        // The test uses autoRev but the rewrite keys on autoClear by page and position; only
        // "rev-" verdicts there are turned into ok-t, and their earlier Other text is replaced,
        // not prefixed.
        if (all.Any(autoRev.Contains))
            all = all.Select(v => autoClear.Contains((v.Page, v.Left, v.Top)) && v.Verdict.StartsWith("rev-")
                ? v with { Verdict = "ok-t", Other = "rule=FILL-AUTOREV" } : v).ToList();
        if (all.Any(autoMulti)) all = all.Select(v => autoMulti(v) ? v with { Other = "rule=FILL-MULTI " + v.Other } : v).ToList();
