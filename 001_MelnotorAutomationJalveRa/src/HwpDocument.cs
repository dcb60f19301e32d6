/*
 * Wraps one document object held as a late-bound dynamic value and forwards every shown method and
 * property to it unchanged. Member names and argument types are resolved only at run time, so a
 * missing or mismatched member fails only when that member is called. The constructor picks the
 * wrapped object, and all later calls go to that same object.
 */
using System;

namespace Melnotor.Automation.JalveRa
{
    public class HwpDocument
    {
        /// <summary>
        /// Because this is dynamic, each result is converted to the wrapper's declared type at the
        /// call, and a value that cannot be converted throws there.
        /// </summary>
        private dynamic doc;
        private JalveRa hwp;

        /// <summary>
        /// A non-null doc is wrapped as given; only null falls back to the document active at
        /// construction time, so a later change of active document does not move this wrapper.
        /// </summary>
        public HwpDocument(JalveRa hwp, object? doc = null)
        {
            this.hwp = hwp;
            if (doc != null)
                this.doc = doc;
            else
                this.doc = hwp.Documents.Active_XHwpDocument;
        }

        public bool Close(bool isDirty) => doc.Close(isDirty);

        public bool Save(object? save_if_dirty) => doc.Save(save_if_dirty);

        public bool SaveAs(System.String Path, System.Object Format, System.Object arg) => doc.SaveAs(Path, Format, arg);

        public bool Undo(int Count) => doc.Undo(Count);

        public bool Redo(int Count) => doc.Redo(Count);

        public bool Open(System.String filename, System.Object Format, System.Object arg) => doc.Open(filename, Format, arg);

        public object Application => doc.Application;
        public string Path => doc.Path;
        public string FullName => doc.FullName;
        public int EditMode
        {
            get => doc.EditMode;
            set => doc.EditMode = value;
        }
        public int Modified
        {
            get => doc.Modified;
            set => doc.Modified = value;
        }
        public string Format
        {
            get => doc.Format;
        }
        /// <summary>
        /// Write-only: the value is passed to the wrapped document and cannot be read back through
        /// this wrapper.
        /// </summary>
        public string Password
        {
            set => doc.Password = value;
        }

        public bool SendBrowser() => doc.SendBrowser();

        public object XHwpSummaryInfo => doc.XHwpSummaryInfo;
        public void SetActive_XHwpDocument() => doc.SetActive_XHwpDocument();
        public object XHwpDocumentInfo => doc.XHwpDocumentInfo;
        public object XHwpPrint => doc.XHwpPrint;
        public object XHwpRange => doc.XHwpRange;
        public object XHwpFind => doc.XHwpFind;
        public object XHwpSelection => doc.XHwpSelection;
        public object XHwpFormPushButtons => doc.XHwpFormPushButtons;
        public object XHwpFormCheckButtons => doc.XHwpFormCheckButtons;
        public object XHwpFormRadioButtons => doc.XHwpFormRadioButtons;
        public object XHwpFormComboBoxs => doc.XHwpFormComboBoxs;
        public object XHwpFormEdits => doc.XHwpFormEdits;
        public object XHwpCharacterShape => doc.XHwpCharacterShape;
        public object XHwpParagraphShape => doc.XHwpParagraphShape;
        public void Clear(Object option) => doc.Clear(option);
        public object XHwpSendMail => doc.XHwpSendMail;
        public int DocumentID => doc.DocumentID;
        public object Document => doc.Document;
        public object frame => doc.frame;
    }
}
