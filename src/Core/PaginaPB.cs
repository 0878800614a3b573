/*
 * Turns bitonal pages into CCITT Group 4 bit streams and writes them as a little-endian multipage
 * TIFF. Salvar calls Codificar for each page in order. Codificar compares each row with the row
 * above and emits pass, vertical or horizontal codes through Escritor, which packs the bits.
 * Horizontal mode spells out its runs through Corrida, using dictionaries built once from the
 * run-code tables. For each page Salvar then writes the encoded strip, the resolution values and
 * an IFD, and chains that IFD to the previous one.
 */
namespace ObreTro.Core;

/// <summary>
/// Uma página bitonal empacotada: bits MSB-first, uma linha a cada Stride bytes, 1 = branco.
/// É o formato de entrada da codificação Group 4.
/// </summary>
public sealed class PaginaPB
{
    /// <summary>Resolução nativa da página renderizada, em pontos por polegada.</summary>
    public double Dpi = 200;

    /// <summary>
    /// Bits must hold Altura rows of Stride bytes, with Stride at least ceil(Largura / 8), because
    /// Codificar reads byte y * Stride + x / 8 for every x below Largura.
    /// </summary>
    public int Largura;
    public int Altura;
    public int Stride;
    public byte[] Bits;
}

/// <summary>
/// Codificação CCITT Group 4 (modo bidimensional) e gravação de TIFF bitonal multipágina.
/// </summary>
public static class TiffG4
{
    // Códigos de corrida brancos e pretos (terminais e de composição). Formato: {comprimento, código, corrida}.
    private static readonly int[,] Brancos = {
        { 8, 53, 0 }, { 6, 7, 1 }, { 4, 7, 2 }, { 4, 8, 3 }, { 4, 11, 4 }, { 4, 12, 5 },
        { 4, 14, 6 }, { 4, 15, 7 }, { 5, 19, 8 }, { 5, 20, 9 }, { 5, 7, 10 }, { 5, 8, 11 },
        { 6, 8, 12 }, { 6, 3, 13 }, { 6, 52, 14 }, { 6, 53, 15 }, { 6, 42, 16 }, { 6, 43, 17 },
        { 7, 39, 18 }, { 7, 12, 19 }, { 7, 8, 20 }, { 7, 23, 21 }, { 7, 3, 22 }, { 7, 4, 23 },
        { 7, 40, 24 }, { 7, 43, 25 }, { 7, 19, 26 }, { 7, 36, 27 }, { 7, 24, 28 }, { 8, 2, 29 },
        { 8, 3, 30 }, { 8, 26, 31 }, { 8, 27, 32 }, { 8, 18, 33 }, { 8, 19, 34 }, { 8, 20, 35 },
        { 8, 21, 36 }, { 8, 22, 37 }, { 8, 23, 38 }, { 8, 40, 39 }, { 8, 41, 40 }, { 8, 42, 41 },
        { 8, 43, 42 }, { 8, 44, 43 }, { 8, 45, 44 }, { 8, 4, 45 }, { 8, 5, 46 }, { 8, 10, 47 },
        { 8, 11, 48 }, { 8, 82, 49 }, { 8, 83, 50 }, { 8, 84, 51 }, { 8, 85, 52 }, { 8, 36, 53 },
        { 8, 37, 54 }, { 8, 88, 55 }, { 8, 89, 56 }, { 8, 90, 57 }, { 8, 91, 58 }, { 8, 74, 59 },
        { 8, 75, 60 }, { 8, 50, 61 }, { 8, 51, 62 }, { 8, 52, 63 }, { 5, 27, 64 }, { 5, 18, 128 },
        { 6, 23, 192 }, { 7, 55, 256 }, { 8, 54, 320 }, { 8, 55, 384 }, { 8, 100, 448 }, { 8, 101, 512 },
        { 8, 104, 576 }, { 8, 103, 640 }, { 9, 204, 704 }, { 9, 205, 768 }, { 9, 210, 832 }, { 9, 211, 896 },
        { 9, 212, 960 }, { 9, 213, 1024 }, { 9, 214, 1088 }, { 9, 215, 1152 }, { 9, 216, 1216 }, { 9, 217, 1280 },
        { 9, 218, 1344 }, { 9, 219, 1408 }, { 9, 152, 1472 }, { 9, 153, 1536 }, { 9, 154, 1600 }, { 6, 24, 1664 },
        { 9, 155, 1728 }, { 11, 8, 1792 }, { 11, 12, 1856 }, { 11, 13, 1920 }, { 12, 18, 1984 }, { 12, 19, 2048 },
        { 12, 20, 2112 }, { 12, 21, 2176 }, { 12, 22, 2240 }, { 12, 23, 2304 }, { 12, 28, 2368 }, { 12, 29, 2432 },
        { 12, 30, 2496 }, { 12, 31, 2560 },
    };

    private static readonly int[,] Pretos = {
        { 10, 55, 0 }, { 3, 2, 1 }, { 2, 3, 2 }, { 2, 2, 3 }, { 3, 3, 4 }, { 4, 3, 5 }, { 4, 2, 6 },
        { 5, 3, 7 }, { 6, 5, 8 }, { 6, 4, 9 }, { 7, 4, 10 }, { 7, 5, 11 }, { 7, 7, 12 }, { 8, 4, 13 },
        { 8, 7, 14 }, { 9, 24, 15 }, { 10, 23, 16 }, { 10, 24, 17 }, { 10, 8, 18 }, { 11, 103, 19 }, { 11, 104, 20 },
        { 11, 108, 21 }, { 11, 55, 22 }, { 11, 40, 23 }, { 11, 23, 24 }, { 11, 24, 25 }, { 12, 202, 26 }, { 12, 203, 27 },
        { 12, 204, 28 }, { 12, 205, 29 }, { 12, 104, 30 }, { 12, 105, 31 }, { 12, 106, 32 }, { 12, 107, 33 }, { 12, 210, 34 },
        { 12, 211, 35 }, { 12, 212, 36 }, { 12, 213, 37 }, { 12, 214, 38 }, { 12, 215, 39 }, { 12, 108, 40 }, { 12, 109, 41 },
        { 12, 218, 42 }, { 12, 219, 43 }, { 12, 84, 44 }, { 12, 85, 45 }, { 12, 86, 46 }, { 12, 87, 47 }, { 12, 100, 48 },
        { 12, 101, 49 }, { 12, 82, 50 }, { 12, 83, 51 }, { 12, 36, 52 }, { 12, 55, 53 }, { 12, 56, 54 }, { 12, 39, 55 },
        { 12, 40, 56 }, { 12, 88, 57 }, { 12, 89, 58 }, { 12, 43, 59 }, { 12, 44, 60 }, { 12, 90, 61 }, { 12, 102, 62 },
        { 12, 103, 63 }, { 10, 15, 64 }, { 12, 200, 128 }, { 12, 201, 192 }, { 12, 91, 256 }, { 12, 51, 320 }, { 12, 52, 384 },
        { 12, 53, 448 }, { 13, 108, 512 }, { 13, 109, 576 }, { 13, 74, 640 }, { 13, 75, 704 }, { 13, 76, 768 }, { 13, 77, 832 },
        { 13, 114, 896 }, { 13, 115, 960 }, { 13, 116, 1024 }, { 13, 117, 1088 }, { 13, 118, 1152 }, { 13, 119, 1216 }, { 13, 82, 1280 },
        { 13, 83, 1344 }, { 13, 84, 1408 }, { 13, 85, 1472 }, { 13, 90, 1536 }, { 13, 91, 1600 }, { 13, 100, 1664 }, { 13, 101, 1728 },
        { 11, 8, 1792 }, { 11, 12, 1856 }, { 11, 13, 1920 }, { 12, 18, 1984 }, { 12, 19, 2048 }, { 12, 20, 2112 }, { 12, 21, 2176 },
        { 12, 22, 2240 }, { 12, 23, 2304 }, { 12, 28, 2368 }, { 12, 29, 2432 }, { 12, 30, 2496 }, { 12, 31, 2560 },
    };

    /// <summary>Códigos verticais, de VR3 (a1 = b1 + 3) a VL3 (a1 = b1 - 3).</summary>
    private static readonly (int Length, int Code)[] Vert =
        { (7, 0x03), (6, 0x03), (3, 0x03), (1, 0x1), (3, 0x2), (6, 0x2), (7, 0x2) };

    private static Dictionary<int, (int Length, int Code)> Tabela(int[,] t)
    {
        var d = new Dictionary<int, (int, int)>();
        // Keys are run lengths, so Corrida looks a code up by the exact run it needs; a run listed
        // twice keeps its last row.
        for (int i = 0; i < t.GetLength(0); i++) d[t[i, 2]] = (t[i, 0], t[i, 1]);
        return d;
    }

    private static readonly Dictionary<int, (int Length, int Code)> TabBrancos = Tabela(Brancos);
    private static readonly Dictionary<int, (int Length, int Code)> TabPretos = Tabela(Pretos);

    /// <summary>Escritor de bits MSB-first.</summary>
    private sealed class Escritor
    {
        private readonly MemoryStream _ms = new();
        /// <summary>
        /// _acc holds the pending bits and _n counts them, staying between 0 and 7 between calls.
        /// </summary>
        private int _acc, _n;

        public void Por(int codigo, int comprimento)
        {
            for (int i = comprimento - 1; i >= 0; i--)
            {
                // Bits enter from the code's most significant end, so Por(1, 4) appends 0, 0, 0,
                // 1.
                _acc = (_acc << 1) | ((codigo >> i) & 1);
                if (++_n == 8) { _ms.WriteByte((byte)_acc); _acc = 0; _n = 0; }
            }
        }

        public byte[] Fim()
        {
            // A partial last byte is shifted left and zero-filled: three pending bits 101 become
            // 0xA0.
            if (_n > 0) { _ms.WriteByte((byte)((_acc << (8 - _n)) & 0xff)); _acc = 0; _n = 0; }
            return _ms.ToArray();
        }
    }

    private static void Corrida(Escritor e, int run, Dictionary<int, (int Length, int Code)> tab)
    {
        // Example: a run of 3000 emits the 2560 makeup code, then 440 takes the 384 makeup (440 /
        // 64 = 6, times 64), then the terminating code for 56; runs under 64 emit only a
        // terminating code.
        while (run >= 2560) { var m = tab[2560]; e.Por(m.Code, m.Length); run -= 2560; }
        if (run >= 64) { int mk = (run / 64) * 64; var m = tab[mk]; e.Por(m.Code, m.Length); run -= mk; }
        var t = tab[run]; e.Por(t.Code, t.Length);
    }

    /// <summary>
    /// Returns the first index at or after pos whose value is not cor, or w if the row ends first.
    /// </summary>
    private static int ProximaMudanca(byte[] linha, int pos, int w, int cor)
    {
        while (pos < w && linha[pos] == cor) pos++;
        return pos;
    }

    /// <summary>
    /// When pos is already at or past w, w is returned without reading linha[pos].
    /// </summary>
    private static int ProximaMudancaOuFim(byte[] linha, int pos, int w, int cor) => pos < w ? ProximaMudanca(linha, pos, w, cor) : w;

    /// <summary>Codifica uma página em Group 4.</summary>
    private static byte[] Codificar(PaginaPB p)
    {
        int w = p.Largura;
        var esc = new Escritor();
        // Zero-filled, so the first row is coded against an all-white line above it, since 0 means
        // white after the conversion below.
        var referencia = new byte[w];
        var atual = new byte[w];
        for (int y = 0; y < p.Altura; y++)
        {
            int off = y * p.Stride;
            // Unpacks the row MSB-first into one byte per pixel and inverts it: a packed 1 (white)
            // becomes 0 and a packed 0 becomes 1.
            for (int x = 0; x < w; x++)
                atual[x] = (byte)(((p.Bits[off + (x >> 3)] >> 7 - (x & 7)) & 1) == 1 ? 0 : 1);

            // a0 starts as an imaginary white pixel at the left edge; a1 is the first black pixel
            // of the current row and b1 the first black pixel of the reference row, or w if there
            // is none.
            int a0 = 0;
            int a1 = atual[0] != 0 ? 0 : ProximaMudanca(atual, 0, w, 0);
            int b1 = referencia[0] != 0 ? 0 : ProximaMudanca(referencia, 0, w, 0);
            while (true)
            {
                int b2 = ProximaMudancaOuFim(referencia, b1, w, b1 < w ? referencia[b1] : 0);
                // Pass mode: the reference run b1..b2 ends before a1, so only the code 0001 is
                // sent and a0 moves to b2 without changing colour.
                if (b2 < a1)
                {
                    esc.Por(1, 4);
                    a0 = b2;
                }
                else if (Math.Abs(b1 - a1) <= 3)
                {
                    // Index b1 - a1 + 3: if a1 = b1, index 3 gives the single bit 1; if a1 is two
                    // pixels right of b1, the index is 1.
                    var (len, cod) = Vert[b1 - a1 + 3];
                    esc.Por(cod, len);
                    a0 = a1;
                }
                else
                {
                    // Horizontal mode: a2 ends the run that starts at a1, so the runs a0..a1 and
                    // a1..a2 follow the code 001.
                    int a2 = ProximaMudancaOuFim(atual, a1, w, a1 < w ? atual[a1] : 0);
                    esc.Por(1, 3);
                    // The first run takes the colour at a0, but at the very start (a0 = a1 = 0)
                    // the imaginary pixel is white, so a white run of 0 comes first.
                    if (a0 + a1 == 0 || atual[a0] == 0) { Corrida(esc, a1 - a0, TabBrancos); Corrida(esc, a2 - a1, TabPretos); }
                    else { Corrida(esc, a1 - a0, TabPretos); Corrida(esc, a2 - a1, TabBrancos); }
                    a0 = a2;
                }
                if (a0 >= w) break;
                int cor = atual[a0];
                a1 = ProximaMudanca(atual, a0, w, cor);
                // Two skips: past pixels of the other colour, then past cor, so b1 lands on the
                // first reference change right of a0 whose colour is opposite to a0's.
                b1 = ProximaMudanca(referencia, a0, w, 1 - cor);
                b1 = ProximaMudanca(referencia, b1, w, cor);
            }
            (atual, referencia) = (referencia, atual);
        }
        // The two 12-bit codes 000000000001 close the data, and Fim pads the result to a whole
        // byte.
        esc.Por(1, 12);
        esc.Por(1, 12);
        return esc.Fim();
    }

    /// <summary>Grava um TIFF bitonal G4 (little-endian) com todas as páginas, na resolução de cada uma, escrita atômica.</summary>
    public static void Salvar(IList<PaginaPB> paginas, string caminho)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        // The data goes to a side file that is moved into place only at the end, so a failure
        // part-way leaves caminho as it was.
        var tmp = caminho + ".tmp";
        using (var fs = File.Create(tmp))
        using (var bw = new BinaryWriter(fs))
        {
            // The header is 'II' and 42, then a zero first-IFD offset at byte 4 that the first
            // page patches; with no pages it stays zero.
            bw.Write((byte)'I'); bw.Write((byte)'I'); bw.Write((ushort)42); bw.Write(0u);
            // Position of the 4-byte pointer that the next IFD's offset gets written into.
            long ifdEncadeador = 4;
            for (int i = 0; i < paginas.Count; i++)
            {
                var p = paginas[i];
                var dados = Codificar(p);
                uint posDados = (uint)fs.Position;
                bw.Write(dados);
                // Pads to an even offset so the values and the IFD that follow start on a word
                // boundary.
                if (fs.Position % 2 == 1) bw.Write((byte)0);
                // Rounded and kept at least 1, so 199.6 is stored as 200.
                uint dpi = (uint)Math.Max(1, Math.Round(p.Dpi));
                // Two rationals, dpi/1 for X and then for Y; entries 282 and 283 point at posDpi
                // and posDpi + 8.
                uint posDpi = (uint)fs.Position; bw.Write(dpi); bw.Write(1u); bw.Write(dpi); bw.Write(1u);
                // Tags are in ascending order and each value fits in the 4-byte field. The last
                // entry packs two shorts: for page 2 of 5, i = 1 gives 1 | 5 << 16 = 0x00050001.
                var entradas = new List<(ushort Tag, ushort Tipo, uint Count, uint Valor)>
                {
                    (254, 4, 1, 2), (256, 4, 1, (uint)p.Largura), (257, 4, 1, (uint)p.Altura), (258, 3, 1, 1),
                    (259, 3, 1, 4), (262, 3, 1, 0), (266, 3, 1, 1), (273, 4, 1, posDados), (277, 3, 1, 1),
                    (278, 4, 1, (uint)p.Altura), (279, 4, 1, (uint)dados.Length), (282, 5, 1, posDpi), (283, 5, 1, posDpi + 8),
                    (293, 4, 1, 0), (296, 3, 1, 2), (297, 3, 2, (uint)(i | (paginas.Count << 16))),
                };
                var posIfd = (uint)fs.Position;
                // Goes back to patch the previous pointer with this IFD's offset, then returns to
                // write the IFD.
                fs.Position = ifdEncadeador; bw.Write(posIfd); fs.Position = posIfd;
                bw.Write((ushort)entradas.Count);
                foreach (var e in entradas) { bw.Write(e.Tag); bw.Write(e.Tipo); bw.Write(e.Count); bw.Write(e.Valor); }
                // The trailing zero ends the chain unless a following page patches it.
                ifdEncadeador = fs.Position; bw.Write(0u);
            }
        }
        File.Move(tmp, caminho, overwrite: true);
    }
}
