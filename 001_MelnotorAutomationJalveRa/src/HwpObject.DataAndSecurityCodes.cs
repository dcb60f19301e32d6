/*
 * Turns a string into an int code by passing it straight to the same-named method on the hwp field
 * and returning that method's result. None of these methods checks its argument, converts anything
 * or keeps state, and none depends on call order; the only thing they share is hwp, which every
 * call reads.
 */
using System;








namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        /// <summary>
        /// The string reaches hwp unchanged and hwp's int comes back unchanged, so any mapping from
        /// names to codes lives in hwp, not here.
        /// </summary>
        public int MailType(String MailType)
        {
            return hwp.MailType(MailType);
        }
        public int Delimiter(String Delimiter)
        {
            return hwp.Delimiter(Delimiter);
        }
        public int DbfCodeType(String DbfCode)
        {
            return hwp.DbfCodeType(DbfCode);
        }
        public int FindDir(String FindDir)
        {
            return hwp.FindDir(FindDir);
        }
        /// <summary>
        /// This is a plain pass-through like its neighbours; only the parameter's spelling differs.
        /// </summary>
        public int TableSwapType(String tableswap)
        {
            return hwp.TableSwapType(tableswap);
        
        }
        public int SortDelimiter(String SortDelimiter)
        {
            return hwp.SortDelimiter(SortDelimiter);
        }
        public int Revision(String Revision)
        {
            return hwp.Revision(Revision);
        }
        public int Canonical(String Canonical)
        {
            return hwp.Canonical(Canonical);
        }
        public int Signature(String Signature)
        {
            return hwp.Signature(Signature);
        }
        /// <summary>
        /// Encrypt, Hash and Signature only return hwp's int for the given string; no cryptographic
        /// work happens in this code.
        /// </summary>
        public int Encrypt(String Encrypt)
        {
            return hwp.Encrypt(Encrypt);
        }
        public int Hash(String Hash)
        {
            return hwp.Hash(Hash);
        }
        public int ArcType(String ArcType)
        {
            return hwp.ArcType(ArcType);
        }
        public int Numbering(String Numbering)
        {
            return hwp.Numbering(Numbering);

        }
        public int PrintPaper(String PrintPaper)
        {
            return hwp.PrintPaper(PrintPaper);
        }
        public int BrushType(String BrushType)
        {
            // A new forwarder follows the same pattern: one call on hwp, with its result returned
            // as is.
            return hwp.BrushType(BrushType);
        }
    }
}
