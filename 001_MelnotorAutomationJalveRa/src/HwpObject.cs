/*
 * Wraps a late-bound automation object held in a dynamic field and forwards each call, with its
 * arguments unchanged, to the member of the same name on it. No call is checked at compile time. A
 * missing member, a wrong argument count or a result that cannot convert to the declared return
 * type fails only when the call runs, as a RuntimeBinderException from the imported namespace.
 */
using Microsoft.CSharp.RuntimeBinder;

namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        /// <summary>
        /// Public, so callers can also reach members that no method here wraps.
        /// </summary>
        public dynamic hwp;
        private object hwpWindows;

        public HwpObject(object hwpObject)
        {
            // The object is stored without a null check, so every later call on a null reference
            // fails at binding.
            this.hwp = hwpObject;
        }

        public bool Open(string filename)
        {
            // The two remaining arguments are always passed as empty strings.
            return this.hwp.Open(filename, "", "");
        }

        public bool Save(object save_if_dirty)
        {
            return this.hwp.Save(save_if_dirty);
        }

        public bool SaveAs(string Path, object Format, object arg)
        {
            return this.hwp.SaveAs(Path, Format, arg);
        }

        public void Insert(string Path, object Format, object arg)
        {
            this.hwp.Insert(Path, Format, arg);
        }

        public bool SelectText(int spara, int spos, int epara, int epos)
        {
            return this.hwp.SelectText(spara, spos, epara, epos);
        }

        public bool CreateField(string Direction, object memo, object name)
        {
            return this.hwp.CreateField(Direction, memo, name);
        }

        public bool MoveToField(string Field, object Text, object start, object select)
        {
            return this.hwp.MoveToField(Field, Text, start, select);
        }

        public bool FieldExist(string Field)
        {
            return this.hwp.FieldExist(Field);
        }

        public string GetFieldText(string Field)
        {
            return this.hwp.GetFieldText(Field);
        }

        public void PutFieldText(string Field, string Text)
        {
            this.hwp.PutFieldText(Field, Text);
        }

        public void RenameField(string oldname, string newname)
        {
            this.hwp.RenameField(oldname, newname);
        }

        public string GetCurFieldName(object option)
        {
            return this.hwp.GetCurFieldName(option);
        }

        public bool SetCurFieldName(string Field, object option, string Direction, string memo)
        {
            return this.hwp.SetCurFieldName(Field, option, Direction, memo);
        }

        public int ModifyFieldProperties(string Field, int remove, int Add)
        {
            // The dynamic result is converted to int at run time.
            return this.hwp.ModifyFieldProperties(Field, remove, Add);
        }
    }
}
