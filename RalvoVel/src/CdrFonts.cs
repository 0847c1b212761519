/*
 * Builds the list of installed font faces the application offers, one entry per family, weight and
 * slant. Enumerate asks GDI for each family's styles on a single memory DC and selects each face
 * into that DC so PostScript can read the PostScript name from the font's name table. Style maps
 * weight and slant to the CorelDRAW Style index. After all families are read, PostScript names that
 * occur in more than one family are rewritten so every returned Name is unique. CharSets uses the
 * same enumeration to report only the character sets of one family.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RalvoVel
{
    /// <summary>
    /// One face of a font family, with the PostScript name and style index CorelDRAW works with.
    /// </summary>
    public sealed class CdrFace
    {
        /// <summary>
        /// When the font has no readable PostScript name this falls back to Family + "-" + Style,
        /// and it may later be rewritten to stay unique.
        /// </summary>
        public string Name;    // PostScript name
        public string Family;  // GDI family
        public string Style;   // "Bold Italic", etc.
        public int Weight;
        public bool Italic;
        public int CdrStyle = -1; // CorelDRAW Style index, -1 when the family has one style
    }

    /// <summary>
    /// The face list CorelDRAW draws from, read out of GDI with EnumFontFamiliesExW. PostScript
    /// names come from each face's own name table; names shared by different families are made unique.
    /// </summary>
    /// <remarks>
    /// Touches nothing but GDI, so it can be called off the UI thread.
    /// </remarks>
    public static class CdrFonts
    {
        /// <summary>
        /// GDI calls this once for each match; returning nonzero continues the enumeration.
        /// </summary>
        private delegate int EnumProc(ref ENUMLOGFONTEX font, IntPtr metric, uint type, IntPtr data);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int EnumFontFamiliesExW(
            IntPtr hdc, ref LOGFONT font, EnumProc proc, IntPtr data, uint flags);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFontIndirectW(ref LOGFONT font);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);

        [DllImport("gdi32.dll")]
        private static extern uint GetFontData(IntPtr hdc, uint table, uint offset, byte[] buffer, uint length);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LOGFONT
        {
            public int lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
            public byte lfItalic, lfUnderline, lfStrikeOut, lfCharSet,
                        lfOutPrecision, lfClipPrecision, lfQuality, lfPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string lfFaceName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ENUMLOGFONTEX
        {
            public LOGFONT elfLogFont;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string elfFullName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string elfStyle;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string elfScript;
        }

        /// <summary>
        /// Reads a big-endian unsigned 16-bit value, the byte order of font tables; the caller must
        /// check that n + 1 is in range.
        /// </summary>
        private static int U16(byte[] b, int n) { return (b[n] << 8) | b[n + 1]; }

        // 'name' table, PostScript name; platform 3 preferred over the others.
        private static string PostScript(IntPtr hdc)
        {
            uint tag = 0x656D616E; // "name"
            // A null buffer with zero length asks only for the table's size; uint.MaxValue is
            // GDI_ERROR, for example when the font has no name table.
            uint n = GetFontData(hdc, tag, 0, null, 0);
            // Under 6 bytes the header (format, record count, string offset) cannot be read, and
            // sizes over 4 MB are refused before allocating.
            if (n == uint.MaxValue || n > 4 << 20 || n < 6) return null;
            byte[] b = new byte[n];
            if (GetFontData(hdc, tag, 0, b, n) == uint.MaxValue) return null;
            int count = U16(b, 2), strings = U16(b, 4);
            string mac = null;
            for (int i = 0; i < count; i++)
            {
                // Name records are 12 bytes each, starting right after the 6-byte header:
                // platform, encoding, language, name ID, length, offset.
                int r = 6 + 12 * i;
                if (r + 12 > b.Length) break;
                if (U16(b, r + 6) != 6) continue; // PostScript Name
                int len = U16(b, r + 8), off = strings + U16(b, r + 10);
                // The offset is relative to the string area whose start is held in strings;
                // records pointing past the buffer are skipped rather than read.
                if (off + len > b.Length) continue;
                int plat = U16(b, r);
                // Platforms 0 and 3 store UTF-16BE; every other platform is read as single-byte
                // ASCII.
                string s = plat == 0 || plat == 3 ? Encoding.BigEndianUnicode.GetString(b, off, len)
                                                  : Encoding.ASCII.GetString(b, off, len);
                s = s.TrimEnd('\0');
                // The first platform-3 record wins at once; otherwise the last other-platform
                // record seen is returned, or null if none.
                if (plat == 3) return s;
                mac = s;
            }
            return mac;
        }

        // CorelDRAW Style index from weight and italic; -1 for weights between 251 and 350.
        private static int Style(int weight, bool italic)
        {
            // Example: weight 400 gives 0, 600 gives 10, 700 gives 1, 900 gives 14; 300 falls
            // between 251 and 350 and gives -1 whatever the slant.
            int cdr = weight <= 150 ? 4 : weight <= 250 ? 6 : weight <= 350 ? -1 : weight <= 450 ? 0
                    : weight <= 550 ? 8 : weight <= 650 ? 10 : weight <= 750 ? 1 : weight <= 850 ? 12 : 14;
            if (cdr < 0) return -1;
            if (!italic) return cdr;
            // Italic takes the next index, except that 0 and 1 map to 2 and 3; so 700 italic gives
            // 3 and 600 italic gives 11.
            switch (cdr)
            {
                case 0: return 2;
                case 1: return 3;
                default: return cdr + 1;
            }
        }

        /// <summary>Which scripts a family covers, as lfCharSet values.</summary>
        public static HashSet<int> CharSets(string family)
        {
            var sets = new HashSet<int>();
            // lfFaceName holds 32 characters including the terminator, so longer names cannot be
            // queried and yield an empty set.
            if (string.IsNullOrEmpty(family) || family.Length >= 32) return sets; // lfFaceName is 32
            IntPtr hdc = CreateCompatibleDC(IntPtr.Zero);
            try
            {
                EnumProc proc = delegate(ref ENUMLOGFONTEX f, IntPtr m, uint t, IntPtr d)
                {
                    if (string.Equals(f.elfLogFont.lfFaceName, family, StringComparison.OrdinalIgnoreCase))
                        sets.Add(f.elfLogFont.lfCharSet);
                    return 1;
                };
                // lfCharSet 1 is DEFAULT_CHARSET, which makes GDI report the family once for every
                // character set it supports.
                LOGFONT lf = new LOGFONT { lfCharSet = 1, lfFaceName = family };
                EnumFontFamiliesExW(hdc, ref lf, proc, IntPtr.Zero, 0);
                // Keeps the delegate from being collected while native code still holds its
                // callback pointer.
                GC.KeepAlive(proc);
            }
            finally { DeleteDC(hdc); }
            return sets;
        }

        /// <summary>
        /// Every face the families reduce to. No @vertical mirrors and no raster fonts.
        /// </summary>
        public static List<CdrFace> Enumerate(IEnumerable<string> families)
        {
            var faces = new List<CdrFace>();
            var postScript = new List<string>();
            IntPtr hdc = CreateCompatibleDC(IntPtr.Zero);
            try
            {
                // Empty names, names of 32 characters or more and '@' vertical variants are
                // skipped, and duplicates are queried only once.
                foreach (string family in families.Where(f => !string.IsNullOrEmpty(f) && f[0] != '@' && f.Length < 32).Distinct())
                {
                    var found = new List<KeyValuePair<string, LOGFONT>>(); // one entry per weight and slant
                    // DEFAULT_CHARSET repeats each face once per character set, so only the first
                    // report of each weight/slant pair is kept.
                    HashSet<string> seen = new HashSet<string>();
                    EnumProc proc = delegate(ref ENUMLOGFONTEX f, IntPtr m, uint t, IntPtr d)
                    {
                        LOGFONT lf = f.elfLogFont;
                        // A clear low bit in the font type means the face is not a raster font;
                        // the face-name check drops matches from other families.
                        if ((t & 1) == 0 /* RASTER_FONTTYPE */ && lf.lfFaceName == family
                            && seen.Add(lf.lfWeight + "/" + (lf.lfItalic != 0)))
                            found.Add(new KeyValuePair<string, LOGFONT>(f.elfStyle, lf));
                        return 1;
                    };
                    LOGFONT query = new LOGFONT { lfCharSet = 1, lfFaceName = family };
                    EnumFontFamiliesExW(hdc, ref query, proc, IntPtr.Zero, 0);
                    GC.KeepAlive(proc);

                    foreach (var hit in found)
                    {
                        LOGFONT lf = hit.Value;
                        // A negative height requests a character height; size does not matter here
                        // because only the font file's table data is read.
                        lf.lfHeight = -64;
                        lf.lfWidth = 0;
                        IntPtr hf = CreateFontIndirectW(ref lf);
                        string ps = null;
                        if (hf != IntPtr.Zero)
                        {
                            IntPtr old = SelectObject(hdc, hf);
                            // The previous object is selected back before the font is deleted, so
                            // the DC never holds a deleted font when it is freed.
                            try { ps = PostScript(hdc); }
                            finally { SelectObject(hdc, old); DeleteObject(hf); }
                        }
                        string style = string.IsNullOrEmpty(hit.Key) ? "Regular" : hit.Key;
                        // postScript stays index-aligned with faces and keeps null where no name
                        // was read, so the clash pass can tell real PostScript names from
                        // fallbacks.
                        postScript.Add(ps);
                        // CdrStyle is computed only when the family has more than one face; a
                        // single-face family always gets -1.
                        faces.Add(new CdrFace
                        {
                            Name = string.IsNullOrEmpty(ps) ? family + "-" + style : ps,
                            Family = family,
                            Style = style,
                            Weight = lf.lfWeight,
                            Italic = lf.lfItalic != 0,
                            CdrStyle = found.Count > 1 ? Style(lf.lfWeight, lf.lfItalic != 0) : -1
                        });
                    }
                }
            }
            finally { DeleteDC(hdc); }

            // PostScript names shared by two different families.
            HashSet<string> clash = new HashSet<string>(
                faces.Select((f, i) => new { f, ps = postScript[i] })
                    .Where(x => x.ps != null).GroupBy(x => x.ps)
                    .Where(g => g.Select(x => x.f.Family).Distinct().Count() > 1)
                    .Select(g => g.Key), StringComparer.Ordinal);
            // Clashing faces are renamed after their style, with a counter if still taken;
            // faces whose name is already taken are dropped.
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            List<CdrFace> chosen = new List<CdrFace>();
            for (int k = 0; k < faces.Count; k++)
            {
                CdrFace f = faces[k];
                // Only faces whose real PostScript name is shared by different families are
                // renamed; fallback names never count as clashes.
                if (postScript[k] != null && clash.Contains(postScript[k]))
                {
                    // Example: a clashing "Foo-Bold" face with style "Bold Italic" becomes
                    // "Foo-BoldItalic"; if that is taken it becomes "Foo-BoldItalic-2", then "-3",
                    // and so on.
                    string basis = postScript[k].Split('-')[0] + "-" + f.Style.Replace(" ", "");
                    f.Name = basis;
                    for (int n = 2; taken.Contains(f.Name); n++) f.Name = basis + "-" + n;
                }
                // Faces are checked in enumeration order, so the first face to claim a name keeps
                // it and later faces with the same name are not returned.
                if (taken.Add(f.Name)) chosen.Add(f);
            }
            return chosen;
        }
    }
}
