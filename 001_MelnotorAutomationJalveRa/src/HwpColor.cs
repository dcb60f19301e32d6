namespace Melnotor.Automation.JalveRa
{
    public enum HwpColor
    {
        black = 0x000000,
        white = 0xffffff,
        blue = 0xff0000,
        red = 0x0000ff,
        lightGray = 0xc8c8c8,
        dargGray = 0x5a5a5a,
        green = 0x008000,
        /// <summary>
        /// Orange 0x00a5ff is R 255, G 165, B 0 once the bytes are reversed.
        /// </summary>
        orange = 0x00a5ff,
        juhwang = 0x3a84ff,
        aqua = 0xffff00,
        /// <summary>
        /// Aqua, fuchsia, maroon, navy, olive, purple and teal are given in BGR order, like the
        /// other members.
        /// </summary>
        fuchsia = 0xff00ff,
        gray = 0x808080,
        maroon = 0x000080,
        navy = 0x800000,
        olive = 0x008080,
        purple = 0x800080,
        silver = 0xc0c0c0,
        teal = 0x808000,
        yellow = 0x00ffff
    }
}
