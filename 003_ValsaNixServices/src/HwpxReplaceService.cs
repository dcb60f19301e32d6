/*
 * Immutable records holding footnote and picture or shape layout values. Positional parameters
 * carry the required values, and init-only properties supply defaults. Callers set only what
 * differs, through object initializers or with-expressions.
 */
using System;
using System.Collections.Generic;

namespace ValsaNix.Services
{
    public sealed record HwpxFootnote(string Mark, int Position, int Lines, int Height)
    {
        public HwpxCaption? Body { get; init; }
        /// <summary>
        /// Defaults to true, so a footnote built without an initializer keeps its number shown.
        /// </summary>
        public bool NumberShown { get; init; } = true;
    }

    public sealed record HwpxPicture(int Paragraph, int TextBefore, int Width, int Height,
        bool Inline, string HorzAlign, int HorzOffset, int VertOffset)
    {
        public HwpxCaption? Caption { get; init; }
        /// <summary>
        /// 그림 안에 들어 있던 글상자/도형 글(p 문단들).
        /// </summary>
        public HwpxCaption? InnerText { get; init; }
        public string TextVertAlign { get; init; } = "TOP";
        public int TextLeft { get; init; }
        public int TextTop { get; init; }
        public int TextBottom { get; init; }
        public int ControlPosition { get; init; }
        /// <summary>도형 종류 — 기본값은 "그림".</summary>
        public string Kind { get; init; } = "그림";
        /// <summary>
        /// The four unnamed doubles default to (0, 0, 1, 1), so code reading them relies on element
        /// order.
        /// </summary>
        public (double, double, double, double) Crop { get; init; } = (0d, 0d, 1d, 1d);
        public bool Clipped { get; init; }
        public int Angle { get; init; }
        /// <summary>
        /// Records compare by value, but the Images list is compared by reference, so equal
        /// contents in separate lists make two pictures unequal.
        /// </summary>
        public bool Metafile { get; init; }

        /// <summary>묶음 안에 들어 있던 그림들.</summary>
        public IReadOnlyList<HwpxGroupImage> Images { get; init; } = Array.Empty<HwpxGroupImage>();

        // --- 바깥 여백과 배치 속성 ---
        public int MarginLeft { get; init; }
        public int MarginRight { get; init; }
        public int MarginBottom { get; init; }
        public int MarginTop { get; init; }
        /// <summary>
        /// Placement strings default to "COLUMN", "PARA", "TOP" and "TOP_AND_BOTTOM" whenever an
        /// initializer omits them.
        /// </summary>
        public string HorzRelTo { get; init; } = "COLUMN";
        public string VertRelTo { get; init; } = "PARA";
        public string VertAlign { get; init; } = "TOP";
        public bool FlowWithText { get; init; } = true;
        public string Wrap { get; init; } = "TOP_AND_BOTTOM";
        public int BaseLine { get; init; }
    }
}
