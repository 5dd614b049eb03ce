using UnityEngine;

namespace AC130;

// Small 5x7 bitmap font (plus a rectangle outline) that draws straight into a Color32 pixel
// array of w x h, rows top-down (row y starts at index y * w). Everything is clipped to the
// bitmap. Lower-case letters are drawn as capitals.
internal static class PixelFont
{
    private const int GlyphW = 5;
    private const int GlyphH = 7;

    // Chars[i] uses the 7 row codes at Rows[i * 7]: top to bottom, each a base-32 digit (0-9, A-V)
    // whose 5 bits are the columns, leftmost column in the highest bit.
    private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 .,:;!?'\"`-_()[]{}/\\|><+=%#&*@$^~";
    private const string Rows =
        "EHHVHHHUHHUHHUEHGGGHEUHHHHHUVGGUGGVVGGUGGGEHGNHHFHHHVHHH" +  // ABCDEFGH
        "E44444E72222ICHIKOKIHGGGGGGVHRLLHHHHHPLJHHEHHHHHEUHHUGGG" +  // IJKLMNOP
        "EHHHLIDUHHUKIHFGGE11UV444444HHHHHHEHHHHHA4HHHLLLAHHA4AHH" +  // QRSTUVWX
        "HHA4444V1248GVEHJLPHE4C4444EEH1248VV2421HE26AIV22VGU11HE" +  // YZ012345
        "68GUHHEV124888EHHEHHEEHHF12C000000000000CC0000C480CC0CC0" +  // 6789 .,:
        "0CC0C484444404EH124044480000AAA00008400000000E000000000V" +  // ;!?'"`-_
        "24888428422248E88888EE22222E3448443O44244O01248G00G84210" +  // ()[]{}/\
        "44444448421248248G842044V44000V0V00OP248J3AAVAVAACIK8LID" +  // |><+=%#&
        "0LEVEL0EHNLNGF4FKE5U44AH0000008L200";  // *@$^~

    // Any character missing from the table draws as this small box
    private const string Unknown = "0EAAAE0";

    // 1-pixel outline of the rw x rh rectangle whose top-left corner is (x, y)
    internal static void Rect(Color32[] px, int w, int h, int x, int y, int rw, int rh, Color32 c)
    {
        if (rw <= 0 || rh <= 0)
            return;
        Fill(px, w, h, x, y, rw, 1, c);
        Fill(px, w, h, x, y + rh - 1, rw, 1, c);
        Fill(px, w, h, x, y, 1, rh, c);
        Fill(px, w, h, x + rw - 1, y, 1, rh, c);
    }

    // Text centred across the bitmap, top of the glyphs at row y
    internal static void DrawCentered(Color32[] px, int w, int h, string text, int y, int scale, Color32 c)
    {
        var width = string.IsNullOrEmpty(text) ? 0 : text.Length * (GlyphW + 1) * scale - scale;
        Draw(px, w, h, text, (w - width) / 2, y, scale, c, false);
    }

    // Text with its top-left at (x, y); each glyph pixel is a scale x scale block.
    // bold: every lit glyph pixel is one screen pixel wider to the right (thicker strokes, same advance).
    internal static void Draw(Color32[] px, int w, int h, string text, int x, int y, int scale, Color32 c, bool bold)
    {
        if (string.IsNullOrEmpty(text) || scale < 1)
            return;
        var extra = bold ? 1 : 0;
        foreach (var ch in text)
        {
            var i = Chars.IndexOf(char.ToUpperInvariant(ch));
            var rows = i < 0 ? Unknown : Rows.Substring(i * GlyphH, GlyphH);
            for (var r = 0; r < GlyphH; r++)
            {
                var bits = rows[r] <= '9' ? rows[r] - '0' : rows[r] - 'A' + 10;
                for (var col = 0; col < GlyphW; col++)
                    if ((bits >> (GlyphW - 1 - col) & 1) != 0)
                        Fill(px, w, h, x + col * scale, y + r * scale, scale + extra, scale, c);
            }
            x += (GlyphW + 1) * scale;
        }
    }

    // Solid rw x rh block at (x, y), clipped to the bitmap
    private static void Fill(Color32[] px, int w, int h, int x, int y, int rw, int rh, Color32 c)
    {
        var x0 = System.Math.Max(0, x);
        var x1 = System.Math.Min(w, x + rw);
        var y0 = System.Math.Max(0, y);
        var y1 = System.Math.Min(h, y + rh);
        for (var yy = y0; yy < y1; yy++)
            for (var xx = x0; xx < x1; xx++)
                px[yy * w + xx] = c;
    }
}
