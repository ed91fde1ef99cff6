namespace PelvaLio.Engine;

/// <summary>
/// Bitmaps for printable ASCII (32-126) in a chunky 8x8 home-computer style, drawn for this
/// demo. Vertical strokes are two pixels wide so text survives scaling and post effects; the
/// rightmost column and bottom row stay empty (except descenders and '_') to space the glyphs.
/// </summary>
public static class C64Font
{
    private const int FirstCode = 32;

    // One glyph per entry, indexed from FirstCode. Each hex pair is one row, top row in the
    // most significant byte, so the digits read top to bottom like the rows on screen.
    private static readonly ulong[] Glyphs =
    {
        0x0000000000000000, // space
        0x3030303030003000, // !
        0x6C6C6C0000000000, // "
        0x6C6CFE6CFE6C6C00, // #
        0x107ED07C16FC1000, // $
        0xC2C60C183066C600, // %
        0x70D87076DCCC7600, // &
        0x1818300000000000, // '
        0x1830606060301800, // (
        0x6030181818306000, // )
        0x006C38FE386C0000, // *
        0x003030FC30300000, // +
        0x0000000000303060, // ,
        0x000000FC00000000, // -
        0x0000000000303000, // .
        0x02060C183060C000, // /
        0x7CC6CED6E6C67C00, // 0
        0x3070F0303030FC00, // 1
        0x7CC6061C70C0FE00, // 2
        0x7CC6063C06C67C00, // 3
        0x0C1C3C6CFE0C0C00, // 4
        0xFEC0FC0606C67C00, // 5
        0x3C60C0FCC6C67C00, // 6
        0xFE060C1830303000, // 7
        0x7CC6C67CC6C67C00, // 8
        0x7CC6C67E060C7800, // 9
        0x0000303000303000, // :
        0x0000303000303060, // ;
        0x0C18306030180C00, // <
        0x0000FC00FC000000, // =
        0x6030180C18306000, // >
        0x7CC60C1818001800, // ?
        0x7CC6DED6DEC07C00, // @
        0x386CC6C6FEC6C600, // A
        0xFCC6C6FCC6C6FC00, // B
        0x7CC6C0C0C0C67C00, // C
        0xF8CCC6C6C6CCF800, // D
        0xFEC0C0FCC0C0FE00, // E
        0xFEC0C0FCC0C0C000, // F
        0x7CC6C0DEC6C67E00, // G
        0xC6C6C6FEC6C6C600, // H
        0x7830303030307800, // I
        0x1E060606C6C67C00, // J
        0xC6CCD8F0D8CCC600, // K
        0xC0C0C0C0C0C0FE00, // L
        0xC6EEFED6C6C6C600, // M
        0xC6E6F6DECEC6C600, // N
        0x7CC6C6C6C6C67C00, // O
        0xFCC6C6FCC0C0C000, // P
        0x7CC6C6C6D6CC7600, // Q
        0xFCC6C6FCD8CCC600, // R
        0x7CC6C07C06C67C00, // S
        0xFC30303030303000, // T
        0xC6C6C6C6C6C67C00, // U
        0xC6C6C6C66C381000, // V
        0xC6C6C6D6FEEEC600, // W
        0xC6C66C386CC6C600, // X
        0xCCCCCC7830303000, // Y
        0xFE0C183060C0FE00, // Z
        0x7860606060607800, // [
        0x80C06030180C0600, // \
        0x7818181818187800, // ]
        0x3078CC0000000000, // ^
        0x00000000000000FE, // _
        0x6030180000000000, // `
        0x00007C067EC67E00, // a
        0xC0C0FCC6C6C6FC00, // b
        0x00007CC0C0C07C00, // c
        0x06067EC6C6C67E00, // d
        0x00007CC6FEC07C00, // e
        0x3C6060F860606000, // f
        0x00007EC6C67E067C, // g
        0xC0C0FCC6C6C6C600, // h
        0x3000703030307800, // i
        0x0C001C0C0C0CCC78, // j
        0xC0C0CCD8F0D8CC00, // k
        0x7030303030301C00, // l
        0x0000ECFED6D6D600, // m
        0x0000FCC6C6C6C600, // n
        0x00007CC6C6C67C00, // o
        0x0000FCC6C6FCC0C0, // p
        0x00007EC6C67E0606, // q
        0x0000DCE6C0C0C000, // r
        0x00007EC07C06FC00, // s
        0x0030FC3030301C00, // t
        0x0000C6C6C6C67E00, // u
        0x0000C6C6C66C3800, // v
        0x0000C6C6D6FE6C00, // w
        0x0000C66C386CC600, // x
        0x0000C6C6C67E067C, // y
        0x0000FE0C3860FE00, // z
        0x1C30306030301C00, // {
        0x3030303030303000, // |
        0x7018180C18187000, // }
        0x000076DC00000000, // ~
    };

    /// <summary>
    /// Yields (character code, 8 row bytes) with the top row first and the most significant
    /// bit as the leftmost pixel, the layout FontRenderer expects.
    /// </summary>
    public static IEnumerable<(int, byte[])> GetCharacters()
    {
        for (int i = 0; i < Glyphs.Length; i++)
        {
            ulong glyph = Glyphs[i];
            var bitmap = new byte[8];
            for (int row = 0; row < 8; row++)
                bitmap[row] = (byte)(glyph >> (56 - row * 8));

            // A fresh array per glyph, so callers may modify it without touching the table.
            yield return (FirstCode + i, bitmap);
        }
    }
}
