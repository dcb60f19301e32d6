using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Melnotor.Automation.JalveRa;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.CSharp.RuntimeBinder;
using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace ValsaNix.Services
{
    /// <summary>
    /// 한글(HWP)에서 "지금 캐럿이 걸린 쪽" 을 읽어낸다.
    ///
    /// 활성 문서의 XHwpDocumentInfo.CurrentPage (0‑기반) 를 읽어 1‑기반 쪽 번호로 돌려준다.
    /// 넘겨받은 객체가 한글 객체를 감싼 래퍼면 그 안의 hwp 속성을 거쳐 다시 읽는다.
    /// KeyIndicator 는 캐럿이 걸린 인쇄 쪽 번호를 돌려준다.
    /// </summary>
    internal static class HancomPage
    {
        /// <summary>캐럿이 걸린 쪽 — 못 읽는 빌드면 null.</summary>
        public static int? Sheet(dynamic hwp)
        {
            // Time is recorded under "CurrentPage" for every lookup, including ones that throw or
            // return null, because Stop runs in the finally block.
            long t0 = ComTally.Start();
            try
            {
                return SheetUncounted(hwp);
            }
            finally { ComTally.Stop("CurrentPage", t0); }
        }

        private static int? SheetUncounted(dynamic hwp)
        {
            try
            {
                // CurrentPage is 0-based, so a value of 4 gives page 5.
                return (int)hwp.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage + 1;   // 0‑based → 1‑based
            }
            catch (RuntimeBinderException)
            {
                // A binder failure on the direct path is taken to mean a wrapper object, so the
                // same chain is tried once more through its inner hwp member.
                try
                {
                    // 래퍼 객체 — 안쪽 hwp 로 다시 시도
                    return (int)hwp.hwp.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage + 1;
                }
                catch (Exception ex) when (ex is RuntimeBinderException || ex is COMException || ex is InvalidCastException)
                {
                    // A wrapper that also fails yields null, so callers cannot tell which path
                    // failed.
                    return null;
                }
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidCastException)
            {
                // A COM or cast failure on the direct path returns null without trying the
                // wrapper.
                return null;
            }
        }

        /// <summary>캐럿이 걸린 인쇄 쪽 번호 (KeyIndicator) — 못 읽으면 null.</summary>
        public static int? Display(dynamic hwp)
        {
            try
            {
                int secCnt, secNo, page, col, line, pos;
                short over;
                string ctrlName;
                // Only page is returned; the other out values are discarded.
                hwp.KeyIndicator(out secCnt, out secNo, out page, out col, out line, out pos,
                                 out over, out ctrlName);
                return page;
            }
            catch (Exception ex) when (ex is RuntimeBinderException || ex is COMException) { return null; }
        }
    }
}
