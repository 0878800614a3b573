/*
 * Builds a PDF by hand. PdfPagina collects content-stream operators for one page, converting
 * millimetres to points and flipping y so the origin is at the top. PdfDoc keeps each object body
 * in a list where the object number is the index plus one. Image methods return that number, and
 * PdfPagina.Imagem refers to it by name. AdicionarPagina compresses a page's content and writes
 * its page object, so images must be added before the pages that use them. Salvar(byte[]) fills in
 * the reserved Pages object, adds Info and Catalog, then writes every object, the xref table with
 * byte offsets, and the trailer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ObreTro.Core
{
    /// <summary>
    /// PDF mínimo e exato: Helvetica (padrão do PDF), imagens JPEG (nunca re-comprimidas) ou
    /// PNG sem perdas via Flate + máscara de transparência. Coordenadas em mm, origem no TOPO.
    /// </summary>
    public sealed class PdfPagina
    {
        /// <summary>
        /// Equals 72/25.4. For example, 210 mm becomes 595.276 pt.
        /// </summary>
        const double K = 2.834645669291339; // pontos PDF por mm
        public double LarguraMm { get; }
        public double AlturaMm { get; }
        readonly StringBuilder _c = new StringBuilder();
        /// <summary>
        /// Maps resource name to image object number. AdicionarPagina lists these entries under
        /// /XObject.
        /// </summary>
        internal readonly Dictionary<string, int> Imagens = new Dictionary<string, int>();

        public PdfPagina(double larguraMm, double alturaMm) { LarguraMm = larguraMm; AlturaMm = alturaMm; }

        internal string Conteudo => _c.ToString();
        /// <summary>
        /// Uses the invariant culture so a decimal comma never reaches the PDF, with at most three
        /// decimals.
        /// </summary>
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Desenha a imagem registrada pelo objeto PDF informado.</summary>
        public void Imagem(int objeto, double x, double y, double w, double h)
        {
            // The name comes from the object number, so drawing the same image twice reuses one
            // resource entry.
            string nome = "Im" + objeto.ToString(CultureInfo.InvariantCulture);
            Imagens[nome] = objeto;
            // The cm matrix scales the unit image square to w×h and moves it to its lower-left
            // corner. For example, on a 297 mm page with y=10 and h=20, the bottom sits at 267 mm,
            // which is 756.85 pt.
            _c.Append("q ").Append(F(w * K)).Append(" 0 0 ").Append(F(h * K)).Append(' ')
              .Append(F(x * K)).Append(' ').Append(F((AlturaMm - y - h) * K)).Append(" cm /").Append(nome).Append(" Do Q\n");
        }

        /// <summary>Texto com Helvetica ou Helvetica-Bold; (x,y) é o início da linha de base.</summary>
        public void Texto(double x, double yBase, string texto, bool negrito, double tamanho)
        {
            // Null or empty text emits no BT/ET block.
            if (string.IsNullOrEmpty(texto)) return;
            // F1 and F2 are the font names that AdicionarPagina maps to the Helvetica objects. Td
            // starts from the text origin inside BT, so the position is absolute.
            _c.Append("BT /").Append(negrito ? "F2" : "F1").Append(' ').Append(F(tamanho)).Append(" Tf ")
              .Append(F(x * K)).Append(' ').Append(F((AlturaMm - yBase) * K)).Append(" Td (");
            foreach (char ch in texto)
            {
                // Characters outside WinAnsi arrive here as '?'.
                byte b = WinAnsi.Byte(ch);
                // Parentheses and backslash delimit literal strings and must be escaped. Bytes
                // outside printable ASCII go out as three-digit octal, for example 'é' (0xE9) as
                // \351.
                if (b == 40 || b == 41 || b == 92) _c.Append('\\').Append((char)b);
                else if (b < 32 || b > 126) _c.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                else _c.Append((char)b);
            }
            _c.Append(") Tj ET\n");
        }

        /// <summary>Texto centralizado na página, no y desejado (topo = origem).</summary>
        public void TextoCentralizado(double yBase, string texto, bool negrito, double tamanho)
            => Texto((LarguraMm - Helvetica.LarguraMm(texto, negrito, tamanho)) / 2, yBase, texto, negrito, tamanho);

        /// <summary>Traço preto de (x1,y1) a (x2,y2).</summary>
        public void Linha(double x1, double y1, double x2, double y2, double espessuraMm)
            => _c.Append(F(espessuraMm * K)).Append(" w ").Append(F(x1 * K)).Append(' ').Append(F((AlturaMm - y1) * K)).Append(" m ")
               .Append(F(x2 * K)).Append(' ').Append(F((AlturaMm - y2) * K)).Append(" l S\n");
    }

    // ==================== Documento ====================

    public sealed class PdfDoc
    {
        /// <summary>
        /// A null entry is a reserved number whose body is written later.
        /// </summary>
        readonly List<byte[]> _objs = new List<byte[]>();
        readonly List<int> _paginas = new List<int>();
        /// <summary>
        /// Reserved first, so it is object 1 and the fonts are 2 and 3. Page objects need its
        /// number before it has a body.
        /// </summary>
        readonly int _pagesId;          // reservado antes das páginas ganharem números
        readonly int _f1;
        readonly int _f2;
        public string Titulo { get; set; } = "";
        public string Autor { get; set; } = "EvvoTro DocMark";
        public int TotalPaginas => _paginas.Count;

        public PdfDoc()
        {
            _pagesId = Reservar();
            _f1 = Adicionar("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            _f2 = Adicionar("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        }

        /// <summary>
        /// Returns the new count, which is the object number of the placeholder.
        /// </summary>
        int Reservar() { _objs.Add(null); return _objs.Count; }
        int Adicionar(string s) => Adicionar(Encoding.Latin1.GetBytes(s));
        int Adicionar(byte[] b) { _objs.Add(b); return _objs.Count; }
        int AdicionarStream(string dicionarioSemFechar, byte[] dados)
        {
            // /Length is the byte length of the data as stored, meaning after compression when the
            // caller deflated it.
            byte[] antes = Encoding.Latin1.GetBytes(dicionarioSemFechar + " /Length " + dados.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n");
            byte[] depois = Encoding.Latin1.GetBytes("\nendstream");
            byte[] o = new byte[antes.Length + dados.Length + depois.Length];
            Buffer.BlockCopy(antes, 0, o, 0, antes.Length);
            Buffer.BlockCopy(dados, 0, o, antes.Length, dados.Length);
            Buffer.BlockCopy(depois, 0, o, antes.Length + dados.Length, depois.Length);
            return Adicionar(o);
        }

        /// <summary>
        /// ZLibStream writes the zlib header and checksum that FlateDecode expects.
        /// </summary>
        public static byte[] Deflate(byte[] dados)
        {
            using (var ms = new MemoryStream())
            {
                // Disposing the compressor flushes it. leaveOpen keeps ms usable for ToArray.
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(dados, 0, dados.Length);
                return ms.ToArray();
            }
        }

        /// <summary>Imagem JPEG entra tal e qual (nunca recomprimida).</summary>
        public int ImagemJpeg(byte[] jpeg, int w, int h, bool cinza)
            => AdicionarStream("<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h +
                " /ColorSpace /" + (cinza ? "DeviceGray" : "DeviceRGB") + " /BitsPerComponent 8 /Filter /DCTDecode", jpeg);

        /// <summary>Imagem 1 bit preto e branco com linhas alinhadas a bytes.</summary>
        public int ImagemPretoBranco(byte[] bits, int w, int h)
            => AdicionarStream("<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h +
                " /ColorSpace /DeviceGray /BitsPerComponent 1 /Filter /FlateDecode", Deflate(bits));

        /// <summary>RGB sem perdas; alfa opcional vira máscara de transparência.</summary>
        public int ImagemRgb(byte[] rgb, byte[] alfa, int w, int h)
        {
            string extra = "";
            if (alfa != null)
            {
                // The alpha channel is its own gray image object. It is added first so the RGB
                // image can reference it through /SMask.
                int smask = AdicionarStream("<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h +
                    " /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode", Deflate(alfa));
                extra = " /SMask " + smask.ToString() + " 0 R";
            }
            return AdicionarStream("<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h +
                " /ColorSpace /DeviceRGB /BitsPerComponent 8" + extra + " /Filter /FlateDecode", Deflate(rgb));
        }

        public void AdicionarPagina(PdfPagina p)
        {
            // Operators are ASCII or octal escapes, so Latin1 encoding keeps them byte-for-byte.
            int cont = AdicionarStream("<< /Filter /FlateDecode", Deflate(Encoding.Latin1.GetBytes(p.Conteudo)));
            var res = new StringBuilder("<< /Font << /F1 " + _f1.ToString() + " 0 R /F2 " + _f2.ToString() + " 0 R >>");
            if (p.Imagens.Count > 0)
            {
                res.Append(" /XObject <<");
                foreach (var kv in p.Imagens) res.Append(" /" + kv.Key + " " + kv.Value.ToString() + " 0 R");
                res.Append(" >>");
            }
            res.Append(" >>");
            // Converts mm to points with two decimals. For example, 210 mm becomes 595.28.
            string larg = (p.LarguraMm * 72 / 25.4).ToString("0.##", CultureInfo.InvariantCulture);
            string alt = (p.AlturaMm * 72 / 25.4).ToString("0.##", CultureInfo.InvariantCulture);
            // The page object number is kept for the Kids array that Salvar builds.
            _paginas.Add(Adicionar("<< /Type /Page /Parent " + _pagesId.ToString() + " 0 R /MediaBox [0 0 " + larg + " " + alt + "] /Resources " + res.ToString() + " /Contents " + cont.ToString() + " 0 R >>"));
        }

        /// <summary>Texto PDF em UTF-16BE com marcador BOM: sobrevive a acentos e caracteres além de Latin-1.</summary>
        static string TextoPdf(string s)
        {
            // Hex string in UTF-16BE with a FEFF BOM. For example, "É" becomes <FEFF00C9>.
            var sb = new StringBuilder("<FEFF");
            foreach (byte b in Encoding.BigEndianUnicode.GetBytes(s ?? "")) sb.Append(b.ToString("X2"));
            return sb.Append('>').ToString();
        }

        public byte[] Salvar()
        {
            // Páginas e catálogo (criados agora, com os objetos já numerados)
            var kids = new StringBuilder();
            foreach (int p in _paginas) kids.Append(p).Append(" 0 R ");
            // Only at this point are all page numbers known, so the placeholder gets its body now.
            _objs[_pagesId - 1] = Encoding.Latin1.GetBytes("<< /Type /Pages /Kids [" + kids.ToString() + "] /Count " + _paginas.Count.ToString() + " >>");
            int info = Adicionar("<< /Producer " + TextoPdf("EvvoTro DocMark") +
                " /Creator " + TextoPdf("EvvoTro DocMark") +
                " /Title " + TextoPdf(Titulo) +
                " /Author " + TextoPdf(Autor) +
                " /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>");
            int catalogo = Adicionar("<< /Type /Catalog /Pages " + _pagesId.ToString() + " 0 R >>");

            using var ms = new MemoryStream();
            void W(string s) { byte[] b = Encoding.Latin1.GetBytes(s); ms.Write(b, 0, b.Length); }
            // The second comment line holds bytes above 127, which marks the file as binary.
            W("%PDF-1.5\n%âãÏÓ\n");
            // Byte position of each object, needed by the xref table.
            var offs = new long[_objs.Count];
            for (int i = 0; i < _objs.Count; i++)
            {
                offs[i] = ms.Position;
                W((i + 1).ToString() + " 0 obj\n");
                // A placeholder that was never filled is written as null, so object numbering
                // stays contiguous.
                byte[] corpo = _objs[i] ?? Encoding.Latin1.GetBytes("null");
                ms.Write(corpo, 0, corpo.Length);
                W("\nendobj\n");
            }
            long xref = ms.Position;
            // Entry 0 is the head of the free list with generation 65535, and /Size counts it.
            W("xref\n0 " + (_objs.Count + 1).ToString() + "\n0000000000 65535 f \n");
            // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n", and a
            // space-newline ending.
            foreach (long o in offs) W(o.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            // startxref holds the byte offset of the xref keyword, which readers use to find the
            // table.
            W("trailer\n<< /Size " + (_objs.Count + 1).ToString() + " /Root " + catalogo.ToString() + " 0 R /Info " + info.ToString() + " 0 R >>\nstartxref\n" + xref.ToString() + "\n%%EOF\n");
            return ms.ToArray();
        }

        /// <summary>Grava num .tmp e depois move: o arquivo nunca fica salvo pela metade.</summary>
        public void Salvar(string caminho)
        {
            // Creates the destination folder when it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho)));
            string tmp = caminho + ".tmp";
            File.WriteAllBytes(tmp, Salvar());
            // Overwrites an existing file with the same name.
            File.Move(tmp, caminho, true);
        }
    }

    /// <summary>Trecho de texto da certidão (parte em negrito ou sublinhado).</summary>
    public sealed class Trecho
    {
        public string Texto;
        public bool Negrito;
        public bool Sublinhado;
        public Trecho(string texto, bool negrito = false, bool sublinhado = false) { Texto = texto; Negrito = negrito; Sublinhado = sublinhado; }
    }
}
