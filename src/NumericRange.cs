/*
 * Represents an array slice in one of three shapes. The first is All, with Start and End both -1.
 * The second is one dimension, an inclusive Start..End range where both values are equal for a
 * single index. The third is a list of per-dimension SubRanges, with Start and End kept at -1.
 * ToString and TryParse mirror each other on the text form: commas separate dimensions, a colon
 * separates the bounds, and empty text means All. Parse only adds an exception on top of TryParse.
 */
using System;
using System.Globalization;

namespace FenleVo
{
    /// <summary>
    /// IndexRange — 多维数组切片表达式 (OPC UA Part 4 §7.27).
    /// 
    /// 格式: 每一位是一个维度. "0:5" = 维度 0 从 0 到 5 (闭区间),
    ///       单值 "3" = 维度 0 只取 3, ""=全部维度.
    ///       多维 "0:5,2:3" = 行 0-5, 列 2-3.
    ///       负数不支持, Parse 一律抛 FormatException.
    /// 
    /// 典型: Read(nodeId, AttributeId.Value, NumericRange.Span(0, 99))
    /// </summary>
    public readonly record struct NumericRange
    {
        /// <summary>维度的起始 (含). -1 = 全部维度 (无切片)</summary>
        public int Start { get; init; }
        /// <summary>维度的结束 (含). 与 Start 相同时单值切片</summary>
        public int End { get; init; }
        /// <summary>多维时, 各维度子切片 (一维时为 null). 个数 = 维度数</summary>
        public NumericRange[]? SubRanges { get; init; }

        /// <summary>是否是无切片 (全部)</summary>
        public bool IsAll => Start == -1 && End == -1 && (SubRanges == null || SubRanges.Length == 0);

        /// <summary>无切片 (全部)</summary>
        public static NumericRange All => new NumericRange { Start = -1, End = -1 };
        /// <summary>单值切片: 某个维度只取 index 那一项</summary>
        public static NumericRange Single(int index) => new NumericRange { Start = index, End = index };
        /// <summary>闭区间切片 start..end, 注意 OPC UA 是 闭区间 + 任意非负数</summary>
        public static NumericRange Span(int start, int end) => new NumericRange { Start = start, End = end };
        /// <summary>多维切片: 依次指定每一维的子切片</summary>
        public static NumericRange Multi(params NumericRange[] dims) => new NumericRange { Start = -1, End = -1, SubRanges = dims ?? Array.Empty<NumericRange>() };

        /// <summary>序列化到 OPC UA 标准格式 ("0:99", "3", "0:1,3:4", ""=全部)</summary>
        public override string ToString()
        {
            // SubRanges is checked before IsAll because Multi also sets Start and End to -1. For
            // example, Multi(Span(0,5), Single(3)) writes "0:5,3", while Multi() with no
            // dimensions falls through and writes "" like All.
            if (SubRanges != null && SubRanges.Length > 0)
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < SubRanges.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(SubRanges[i].ToString());
                }
                return sb.ToString();
            }
            if (IsAll) return string.Empty;
            // A one-element range collapses to the single-index form, so Span(3,3) and Single(3)
            // both write "3".
            if (Start == End) return Start.ToString(CultureInfo.InvariantCulture);
            return Start.ToString(CultureInfo.InvariantCulture) + ":" + End.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>从 OPC UA 标准格式解析. 不合法格式 → FormatException</summary>
        public static NumericRange Parse(string s)
        {
            if (!TryParse(s, out var r)) throw new FormatException($"Invalid NumericRange string: '{s}'");
            return r;
        }

        /// <summary>不抛异常的 Parse 版本</summary>
        public static bool TryParse(string? s, out NumericRange r)
        {
            // r is set to All first, so null and whitespace-only input succeed with All, and every
            // failure path leaves r as All.
            r = All;
            if (s == null) return true;              // 空字符串 = 全部
            var t = s.Trim();
            if (t.Length == 0) return true;
            // Any comma makes the value multi-dimensional, even with one real dimension. For
            // example, "3," splits into "3" and "", and the empty part fails the whole parse.
            if (t.IndexOf(',') >= 0) {
                var parts = t.Split(',');
                var dims = new NumericRange[parts.Length];
                for (int i = 0; i < parts.Length; i++) {
                    // One bad dimension rejects the whole string. r itself is only replaced after
                    // every dimension has parsed.
                    if (!TryParseDim(parts[i].Trim(), out dims[i])) return false;
                }
                r = new NumericRange { Start = -1, End = -1, SubRanges = dims };
                return true;
            }
            return TryParseDim(t, out r);
        }

        private static bool TryParseDim(string t, out NumericRange r)
        {
            r = All;
            // An empty dimension, such as the middle part of "1,,2", is rejected.
            if (string.IsNullOrEmpty(t)) return false;
            int colon = t.IndexOf(':');
            if (colon < 0) {
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx))
                    return false;
                // NumberStyles.Integer accepts a leading sign, so "-2" parses as a number and has
                // to be rejected here.
                if (idx < 0) return false;            // OPC UA 不支持负数
                r = Single(idx);
                return true;
            }
            // Only the first colon splits the bounds. In "1:2:3" the upper part "2:3" fails to
            // parse as an int.
            if (!int.TryParse(t.AsSpan(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out int a))
                return false;
            if (!int.TryParse(t.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int b))
                return false;
            // Reversed bounds such as "5:3" fail, and a negative lower bound fails. "3:3" is
            // accepted and later written back as "3".
            if (a < 0 || b < a) return false;
            r = Span(a, b);
            return true;
        }
    }
}
