namespace Melnotor.Automation.JalveRa
{
    public enum HwpAlign
    {
        /// <summary>
        /// Explicit values are sent as numbers; reordering is harmless, but changing a value
        /// changes the alignment.
        /// </summary>
        normal = 0,
        left = 1,
        right = 2,
        center = 3,
        distribute = 4, //배분 정렬
        divide = 5    //나눔 정렬
    }
}
