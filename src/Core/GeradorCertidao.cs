/*
 * Builds the PDF of a full-content certificate and records the result on the session. Each
 * selected scan becomes an A4 page, followed by generated pages with the certification paragraph
 * and one block per seal, each block with a QR image and the seal text. The certification text
 * states the total page count, but that count is only known once layout is done. Gerar therefore
 * calls Construir repeatedly until the count it passes in matches the count produced. After that
 * it saves the file and updates the session's Info fields.
 */
using System.Globalization;

namespace ObreTro.Core;

/// <summary>Gera o PDF da certidão de inteiro teor (folhas + selos + página final).</summary>
public static class GeradorCertidao
{
    /// <summary>
    /// All sizes are millimetres on an A4 page (210 × 297). The text column is 210 − 25 − 25 = 160
    /// mm wide, and text must end above 297 − 25 = 272 mm.
    /// </summary>
    const double MargemX = 25, LarguraTexto = 210 - MargemX - MargemX, Topo = 30, LimiteTexto = 297 - 25;

    /// <summary>
    /// Returns the full path of the saved PDF. The Info fields are set only after Salvar returns,
    /// so a failed save leaves the session status unchanged.
    /// </summary>
    public static string Gerar(SessaoCertidao s, List<string> imagens, bool fisica, Escrevente esc)
    {
        if (imagens == null || imagens.Count == 0) throw new InvalidOperationException("Selecione ao menos uma página.");
        if (esc == null || string.IsNullOrWhiteSpace(esc.Nome)) throw new InvalidOperationException("Cadastre e selecione o escrevente (Configurações › Escreventes).");
        // First guess: one page per image plus one closing page. With 3 images the guess is 4.
        int estimado = imagens.Count + 1;
        PdfDoc doc = null;
        // The page total printed in the text can change how lines wrap and how many pages there
        // are, so the guess is corrected and the document rebuilt. The loop stops when guess and
        // result agree, or after 4 attempts, when the last build is kept as it is. Example: guess
        // 4, but the seals spill onto a second page, giving 5; the rebuild with 5 yields 5 and the
        // loop stops.
        for (int tentativa = 0; tentativa < 4; tentativa++)
        {
            doc = Construir(s, imagens, fisica, esc, estimado);
            if (doc.TotalPaginas == estimado) break;
            estimado = doc.TotalPaginas;
        }
        var nome = "certidao_" + s.Info.Matricula + "_" + s.Info.Codigo + ".pdf";
        doc.Salvar(Path.Combine(s.Pasta, nome));
        s.Info.Status = "gerada"; s.Info.PdfGerado = nome; s.Info.DataGeracao = DateTime.Now;
        s.Info.ImagensUtilizadas = new List<string>(imagens); s.Info.QtdFolhasTotal = doc.TotalPaginas;
        s.Info.TipoCertidao = fisica ? "fisica" : "eletronica"; s.Info.Escrevente = esc.Nome; s.SalvarInfo();
        return Path.Combine(s.Pasta, nome);
    }

    /// <summary>
    /// Builds a complete document in memory; `total` is used only for the "nº 01 a NN" range in the
    /// certification text. The footers use the page count actually built.
    /// </summary>
    static PdfDoc Construir(SessaoCertidao s, List<string> imagens, bool fisica, Escrevente esc, int total)
    {
        var cfg = Cfg.Atual;
        var sv = cfg.Serventia;
        // Strips leading zeros for display: "000123" becomes "123", and an all-zero value becomes
        // "0".
        var mat = s.Info.Matricula.TrimStart('0'); if (mat.Length == 0) mat = "0";

        var pdf = new PdfDoc
        {
            Titulo = "Certidão - Matrícula " + mat,
            Autor = string.IsNullOrWhiteSpace(sv.Nome) ? "Cartório de Registro de Imóveis" : sv.Nome
        };

        foreach (var img in imagens)
        {
            var caminho = s.CaminhoImagem(img);
            // Images whose file is missing are skipped silently, so there can be fewer image pages
            // than entries in `imagens`.
            if (!File.Exists(caminho)) continue;
            var bytes = File.ReadAllBytes(caminho);
            Codec.DimensoesJpeg(bytes, out var w, out var h, out var cinza);
            int indice = pdf.ImagemJpeg(bytes, w, h, cinza);
            var folha = new PdfPagina(210, 297);
            // Fits each scan to A4 by comparing height/width with 297/210 ≈ 1.414. Within 6% the
            // image is stretched to the full page. A taller image gets full height and is centred
            // horizontally. A wider image gets full width and is centred vertically. For example,
            // a 3000×3000 scan is drawn 210 mm tall at y = 43.5.
            double razao = (double)h / w, razaoA4 = 297.0 / 210.0;
            if (Math.Abs(razao - razaoA4) / razaoA4 < 0.06) folha.Imagem(indice, 0, 0, 210, 297);
            else if (razao > razaoA4) { double lw = 297 / razao; folha.Imagem(indice, (210 - lw) / 2, 0, lw, 297); }
            else { double lh = 210 * razao; folha.Imagem(indice, 0, (297 - lh) / 2, 210, lh); }
            pdf.AdicionarPagina(folha);
        }
        // Number of image pages actually added; the generated pages are numbered after these.
        int folhasMatricula = pdf.TotalPaginas;

        // −1 means no letterhead. A read or decode failure is only logged, and the pages are then
        // made without a background.
        int timbrado = -1;
        if (cfg.Certidao.UsarTimbrado)
        {
            var caminhoT = AppPaths.Recurso(cfg.Certidao.TimbradoArquivo);
            if (File.Exists(caminhoT))
            {
                try
                {
                    Codec.Rgb(File.ReadAllBytes(caminhoT), out var rgb, out var alfaT, out var tw, out var th);
                    timbrado = pdf.ImagemRgb(rgb, alfaT, tw, th);
                }
                catch (Exception ex) { App.Registrar(ex); }
            }
        }

        var paginas = new List<PdfPagina>();
        PdfPagina pg = null;
        double y = Topo;

        // Starts a new generated page. The letterhead is drawn first so it sits under the text.
        // Nova also resets the vertical cursor to Topo, which is why every page break goes through
        // it.
        void Nova()
        {
            pg = new PdfPagina(210, 297);
            if (timbrado > 0) pg.Imagem(timbrado, 0, 0, 210, 297);
            paginas.Add(pg);
            y = Topo;
        }

        Nova();
        pg.TextoCentralizado(y + 6.3, "CERTIDÃO DE INTEIRO TEOR", true, 14);
        y += 15;

        // The physical version leaves a blank line before the clerk's name for a handwritten
        // signature.
        var fraseAssinatura = fisica ? "Eu, _________, " + esc.Nome + ", " + esc.Cargo + ", dou fé e assino."
                                     : "Eu, " + esc.Nome + ", " + esc.Cargo + ", dou fé e assino.";
        var cidade = string.IsNullOrWhiteSpace(sv.Cidade) ? "________" : sv.Cidade.Trim();
        var uf = string.IsNullOrWhiteSpace(sv.Uf) ? "MA" : sv.Uf.Trim();
        // Three runs make one justified paragraph; the validity period is a separate run so it can
        // carry different formatting flags.
        var trechos = new List<Trecho>
        {
            new Trecho("Certifico e dou fé, que as folhas numeradas de nº 01 a " + total.ToString("00", CultureInfo.InvariantCulture) + ", extraídas nos termos do Art. 19, § 1º da Lei 6.015/73, é reprodução fiel da Matrícula nº " + mat + ", " + (string.IsNullOrWhiteSpace(cfg.Certidao.Livro) ? "Livro 2-Registro Geral" : cfg.Certidao.Livro) + ", desta Serventia. Adverte-se que a presente certidão é válida por ", false, false),
            new Trecho("30 (trinta) dias", true, true),
            new Trecho(", a contar da data de sua emissão, conforme art. 553, Código de Normas da CGJ/MA e inciso IV do artigo 1° do Decreto Federal n° 93.240/1986, sem reserva de prioridade. " + fraseAssinatura + " " + cidade + "/" + uf + ", " + Formatos.DataExtenso(DateTime.Now) + ".", false, false)
        };

        const double corpo = 12;
        // Line pitch in mm: 12 pt × 1.25 × 25.4 / 72 ≈ 5.29 mm. Each baseline sits 78% of the way
        // down its line.
        double entrelinha = corpo * 1.25 * 25.4 / 72;
        foreach (var ln in Paragrafo.Diagramar(trechos, LarguraTexto, corpo, 14, true))
        {
            if (y + entrelinha > LimiteTexto) Nova();
            Paragrafo.DesenharLinha(pg, ln, MargemX, y + entrelinha * 0.78, corpo);
            y += entrelinha;
        }
        y += 6;

        const double tam = 10;
        // Seal line pitch: 10 pt × 1.22 × 25.4 / 72 ≈ 4.30 mm.
        const double lhSelo = tam * 1.22 * 25.4 / 72;
        const double qr = 24;
        // The seal text column starts right of the 24 mm QR area plus 2 mm: x = 51 mm, width 160 −
        // 26 = 134 mm.
        double xq = MargemX + qr + 2, larguraSelo = LarguraTexto - qr - 2;
        var orgao = string.IsNullOrWhiteSpace(cfg.Certidao.Orgao) ? "Poder Judiciário – TJMA" : cfg.Certidao.Orgao;
        foreach (var selo in s.Selos)
        {
            var linhas = Paragrafo.Diagramar(new List<Trecho>{ new Trecho(selo.TextoSelo, false, false) }, larguraSelo, tam, 0, true);
            // A block is the organ line, the seal-number line and the wrapped seal text. It is
            // never shorter than 20 mm, the drawn QR size.
            double lhBloco = (2 + linhas.Count) * lhSelo;
            double alturaBloco = Math.Max(20, lhBloco);
            // A block starts on a new page below 245 mm or when it would pass the 272 mm limit.
            if (y > 245 || y + alturaBloco > LimiteTexto) Nova();
            int qrIdx = QrImagem(pdf, selo.QrCode);
            // The QR is aligned with the bottom of the block.
            if (qrIdx > 0) pg.Imagem(qrIdx, 27, y + Math.Max(0, alturaBloco - 20), 20, 20);
            double ty = y;
            pg.Texto(xq, ty + lhSelo * 0.8, orgao, true, tam); ty += lhSelo;
            pg.Texto(xq, ty + lhSelo * 0.8, "Selo: " + selo.NumeroSelo, true, tam); ty += lhSelo;
            foreach (var ln in linhas) { Paragrafo.DesenharLinha(pg, ln, xq, ty + lhSelo * 0.8, tam); ty += lhSelo; }
            y += alturaBloco + 4;
        }

        int totalPag = folhasMatricula + paginas.Count;
        for (int i = 0; i < paginas.Count; i++)
        {
            // The footer continues the numbering after the image pages, for example "Página 5 de
            // 5" when there are 4 scans and 1 generated page.
            paginas[i].Texto(180, 289, "Página " + (folhasMatricula + i + 1) + " de " + totalPag, false, 9);
            pdf.AdicionarPagina(paginas[i]);
        }
        return pdf;
    }

    /// <summary>
    /// An empty code returns −1, so no image is drawn. A code that cannot be decoded aborts the
    /// whole generation with the seal error, unlike the letterhead failure, which is only logged.
    /// </summary>
    static int QrImagem(PdfDoc pdf, string base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return -1;
        try
        {
            Codec.Rgb(Codec.DeBase64(base64), out var rgb, out var alfaQr, out var w, out var h);
            return pdf.ImagemRgb(rgb, alfaQr, w, h);
        }
        catch (Exception ex) { throw new InvalidOperationException("Não foi possível ler o QR code do selo: " + ex.Message, ex); }
    }
}
