namespace Melnotor.Automation.JalveRa
{
    public enum HwpLineType
    {
        /// <summary>
        /// Zero means no line type was given, so unset fields default to none.
        /// </summary>
        none = 0, //입력받지 않음.
        solid = 1, //실선
        /// <summary>
        /// dash and longDash share one comment but send 2 and 6, two separate line types.
        /// </summary>
        dash = 2, //긴 파선
        dot = 3, //점선
        dot2 = 4, //-,,,-,,,
        dot3 = 5, //,,,,,,
        longDash = 6, //긴 파선
        circle = 7, //원형 점선
        doubleSlim = 8, //이중실선(가는선 + 가는선)
        slimThick = 9, //이중실선(가는선 + 굵은선)
        thickSlim = 10, //이중실선(굵은선 + 가는선)
        slimThickSlim = 11, //삼중 실선
        wave = 12, //물결
        doubleWave = 13, //이중 물결선
        thick3D = 14, //입체형
        thickRev3d = 15, //역입체형
        dan3d = 16, //단일선 입체형
        rev3d = 17 //역 단일선 입체형
    }
}
