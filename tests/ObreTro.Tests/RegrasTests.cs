/*
 * Tests the rules of ObreTro.Core directly. They cover CNM check digits, reading a number from a
 * file name, G4 TIFF output verified by libtiff's tiffcp, Otsu thresholding and black-and-white
 * conversion, paragraph layout, Helvetica widths, and missing-number lists. They also cover
 * licence key normalisation and token checks, requests to the local selador server, and version
 * comparison. The class is in the DocMark collection, so the environment from Ambiente and the
 * licence server are in place. Tests that touch the data folder or the configuration create a
 * Dados first, and the TIFF test needs tiffcp on the PATH.
 */
using System.Numerics;
using System.Text;
using ObreTro.Core;
using SkiaSharp;
using Xunit;
using static ObreTro.Tests.Ambiente;

namespace ObreTro.Tests;

/// <summary>The rules the jobs rest on.</summary>
[Collection("DocMark")]
public class RegrasTests
{
    // ------------------------------------------------------------------ CNM

    [Theory]
    [InlineData("123456", 1234, "123456.2.0001234-75")]      // values worked out by hand from the mod-97 rule
    [InlineData("123456", 62, "123456.2.0000062-02")]        // check digits keep two places
    [InlineData("12.345-6", 1, "123456.2.0000001-88")]       // CNS typed with punctuation
    public void Cnm_digitos_verificadores_mod_97(string cns, long matricula, string esperado)
    {
        // Besides the expected string, the code is checked on its own: all of its digits read as
        // one number must leave remainder 1 when divided by 97.
        var cnm = Cnm.Calcular(cns, matricula);
        Assert.Equal(esperado, cnm);
        Assert.Equal(BigInteger.One, BigInteger.Parse(Formatos.Digitos(cnm)) % 97);
    }

    /// <summary>
    /// The third row of the CNM test above shows that punctuation in the CNS is dropped, so these
    /// rows fail on the digit count (5 or 7) or on a matricula of 0.
    /// </summary>
    [Theory]
    [InlineData("12345", 1)]
    [InlineData("1234567", 1)]
    [InlineData("123456", 0)]
    public void Cnm_recusa_CNS_que_nao_tem_6_digitos_e_matricula_zero(string cns, long matricula)
        => Assert.Throws<InvalidOperationException>(() => Cnm.Calcular(cns, matricula));

    // ------------------------------------------------------------------ number in the file name

    [Theory]
    [InlineData("/lote/mat 12 - versão 3 - 00045.PDF", 45L)]   // the last group of digits
    [InlineData("/lote/123456789012.pdf", 123456789012L)]      // 12 digits still fit
    [InlineData("/lote/1234567890123.pdf", null)]              // 13 digits: refused, not truncated
    [InlineData("/lote/0000.pdf", null)]                       // all zeros
    [InlineData("/lote/77/sem-numero.pdf", null)]              // only the file name counts
    public void NumeroDoArquivo(string caminho, long? esperado) => Assert.Equal(esperado, Formatos.NumeroDoArquivo(caminho));

    // ------------------------------------------------------------------ G4 TIFF read back by libtiff

    static PaginaPB Padrao(int w, int h, int semente)
    {
        // Builds a deterministic 1-bit page, most significant bit first, in which a set bit is
        // white. Stride rounds the width up to whole bytes: 13 pixels take 2 bytes, and the
        // padding bits stay 0.
        var rnd = new Random(semente);
        int stride = (w + 7) / 8;
        var p = new PaginaPB { Largura = w, Altura = h, Stride = stride, Bits = new byte[stride * h] };
        for (int y = 0; y < h; y++)
            for (int x = 0, run = 1, cor = 0, usado = 0; x < w; x++)
            {
                // Rows cycle through three kinds. The first is random noise. The second is black
                // except the last 7 pixels; at width 2700 that is a black run of 2693, beyond
                // 2560. The third alternates colour in runs of growing length.
                bool branco = (y % 3) switch
                {
                    0 => rnd.Next(2) == 0,                  // noise
                    1 => x >= w - 7,                         // one long black run then white
                    _ => cor == 0,                           // runs of growing length
                };
                // White is decided before the toggle, so the third kind of row begins 1 white, 2
                // black, 3 white, and so on.
                if (y % 3 == 2 && ++usado == run) { cor ^= 1; run++; usado = 0; }
                if (branco) p.Bits[y * stride + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        return p;
    }

    /// <summary>Pages of a little-endian uncompressed bilevel TIFF with one strip per page.</summary>
    static List<(int W, int H, int Foto, byte[] Dados)> LerTiff(byte[] b)
    {
        // Reads only the little-endian form. The first directory offset is at byte 4, each entry
        // is 12 bytes (tag, type, count, value), and a SHORT (type 3) sits in the first two bytes
        // of the value field. The next offset follows the entries, and 0 ends the chain.
        Assert.Equal("II", Encoding.ASCII.GetString(b, 0, 2));
        var paginas = new List<(int, int, int, byte[])>();
        for (uint ifd = BitConverter.ToUInt32(b, 4); ifd != 0;)
        {
            var v = new Dictionary<int, uint>();
            int n = BitConverter.ToUInt16(b, (int)ifd);
            for (int i = 0; i < n; i++)
            {
                int e = (int)ifd + 2 + i * 12;
                int tipo = BitConverter.ToUInt16(b, e + 2);
                v[BitConverter.ToUInt16(b, e)] = tipo == 3 ? BitConverter.ToUInt16(b, e + 8) : BitConverter.ToUInt32(b, e + 8);
            }
            // Standard TIFF tags: 259 compression (1 = none), 256 width, 257 height, 262
            // photometric interpretation, 273 strip offset, 279 strip byte count; with a single
            // strip these hold the value itself, not an offset to a list.
            Assert.Equal(1u, v[259]);
            paginas.Add(((int)v[256], (int)v[257], (int)v[262], b.AsSpan((int)v[273], (int)v[279]).ToArray()));
            ifd = BitConverter.ToUInt32(b, (int)ifd + 2 + n * 12);
        }
        return paginas;
    }

    [Theory]
    [InlineData(13, 9, 1)]      // width not a multiple of 8
    [InlineData(203, 30, 2)]    // runs of 64 and more (make-up codes)
    [InlineData(2700, 6, 3)]    // runs beyond 2560 (repeated make-up codes)
    public void TiffG4_decodificado_pelo_libtiff_tem_os_mesmos_pixels(int w, int h, int semente)
    {
        var paginas = new[] { Padrao(w, h, semente), Padrao(w, h, semente + 100) };
        var pasta = Path.Combine(Raiz, "g4-" + w);
        Directory.CreateDirectory(pasta);
        string g4 = Path.Combine(pasta, "g4.tif"), plano = Path.Combine(pasta, "plano.tif");
        TiffG4.Salvar(paginas, g4);
        // -c none writes the pages uncompressed, and -r with the page height puts each page in one
        // strip, the only layout LerTiff reads. Any text printed by tiffcp, such as a decoding
        // warning, fails the test.
        var (c, saida) = Rodar("tiffcp", "-c", "none", "-r", h.ToString(), g4, plano);
        Assert.True(c == 0 && saida.Trim().Length == 0, saida);
        var lidas = LerTiff(File.ReadAllBytes(plano));
        Assert.Equal(2, lidas.Count);
        for (int i = 0; i < 2; i++)
        {
            var (lw, lh, foto, dados) = lidas[i];
            Assert.Equal((w, h, 0), (lw, lh, foto));                 // min-is-white: bit 0 is white
            int stride = (w + 7) / 8;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int nosso = paginas[i].Bits[y * stride + x / 8] >> (7 - x % 8) & 1;
                    int dele = dados[y * stride + x / 8] >> (7 - x % 8) & 1;
                    // The two bit senses are opposite: in PaginaPB a set bit is white, while in
                    // the min-is-white file a set bit is black, so matching pixels must have
                    // different bits.
                    Assert.True(nosso != dele, $"page {i} pixel ({x},{y})");
                }
        }
        Directory.Delete(pasta, true);
    }

    // ------------------------------------------------------------------ black and white

    [Theory]
    [InlineData(100, 200, 101)]     // bimodal: the cut falls between the two modes
    [InlineData(10, 30, 90)]        // clamped at 90
    [InlineData(230, 250, 215)]     // clamped at 215
    [InlineData(128, 128, 161)]     // one grey only: no split, default cut
    public void Otsu_separa_os_modos_e_fica_entre_90_e_215(byte escuro, byte claro, int esperado)
    {
        // 3000 samples: every third one dark, the other two thirds light.
        var g = Enumerable.Range(0, 3000).Select(i => i % 3 == 0 ? escuro : claro).ToArray();
        Assert.Equal(esperado, Imagem.Otsu(g));
    }

    [Theory]
    [InlineData(true, 128, 0.45, 0.55)]   // dither keeps mid-grey at about half black
    [InlineData(false, 128, 0.0, 0.0)]    // plain cut: grey 128 at 128 is white (>=)
    public void ParaPretoBranco_limiar_e_pontilhado(bool pontilhado, int limiar, double min, double max)
    {
        // A flat grey of 128 at width 203 gives a stride of (203 + 7) / 8 = 26 bytes. A 0 bit is
        // counted as black, as in PaginaPB.
        using var cinza = new SKBitmap(203, 120);
        cinza.Erase(new SKColor(128, 128, 128));
        var pb = Imagem.ParaPretoBranco(cinza, 200, limiar, pontilhado);
        Assert.Equal((203, 120, 26), (pb.Largura, pb.Altura, pb.Stride));
        int pretos = 0;
        for (int y = 0; y < pb.Altura; y++)
            for (int x = 0; x < pb.Largura; x++)
                if ((pb.Bits[y * pb.Stride + x / 8] >> (7 - x % 8) & 1) == 0) pretos++;
        Assert.InRange(pretos / (double)(pb.Largura * pb.Altura), min, max);
    }

    // ------------------------------------------------------------------ paragraph layout

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Diagramar_justifica_todas_as_linhas_menos_a_ultima(bool justificar)
    {
        var trechos = new List<Trecho>
        {
            new("Certifico e dou fé que as folhas numeradas, extraídas nos termos da lei, são reprodução fiel da matrícula desta serventia. Válida por "),
            new("30 (trinta) dias", true, true),
            new(", a contar da data de sua emissão, sem reserva de prioridade."),
        };
        const double largura = 100, tamanho = 12, recuo = 14;
        var linhas = Paragrafo.Diagramar(trechos, largura, tamanho, recuo, justificar);
        double espaco = Helvetica.LarguraMm(" ", false, tamanho);
        Assert.True(linhas.Count >= 4);
        Assert.Equal(recuo, linhas[0].Pecas[0].X, 9);
        for (int i = 0; i < linhas.Count; i++)
        {
            var p = linhas[i].Pecas;
            // Gaps between consecutive pieces; gaps of zero, where pieces touch, are dropped
            // before the widths are compared.
            var vaos = p.Zip(p.Skip(1), (a, b) => b.X - (a.X + a.Largura)).Where(v => v > 1e-9).ToList();
            Assert.True(p[^1].X + p[^1].Largura <= largura + 1e-9);
            // Every line but the last, when justified, must end exactly at the width and have
            // equal gaps; the last line, and every line when not justified, must use exactly the
            // width of one space.
            if (justificar && i < linhas.Count - 1)
            {
                Assert.Equal(largura, p[^1].X + p[^1].Largura, 9);
                Assert.All(vaos, v => Assert.Equal(vaos[0], v, 9));
            }
            else Assert.All(vaos, v => Assert.Equal(espaco, v, 9));
        }
        // the underline covers "30 (trinta) dias" without gaps, and nothing else
        var sub = linhas.SelectMany(l => l.Pecas).Where(x => x.Sublinhado).Select(x => x.Texto);
        Assert.Equal(new[] { "30", "(trinta)", "dias" }, sub);
        foreach (var l in linhas.Where(l => l.Sublinhas.Count > 0))
        {
            var faixas = l.Sublinhas.OrderBy(s => s.Inicio).ToList();
            // Sorted by start, each underline segment must begin no later than the previous one
            // ends, so the underline has no breaks.
            for (int k = 1; k < faixas.Count; k++) Assert.True(faixas[k].Inicio <= faixas[k - 1].Fim + 1e-9);
        }
    }

    /// <summary>
    /// At size 1000, converting the result from mm back to points (× 72 / 25.4) gives the width in
    /// thousandths of the size, the units of the expected values.
    /// </summary>
    [Theory]
    [InlineData("A", false, 667)]
    [InlineData("A", true, 722)]
    [InlineData("€", false, 556)]     // the 0x80–0x9F range of WinAnsi
    [InlineData("Ω", true, 611)]      // outside WinAnsi: drawn and measured as '?'
    [InlineData("Aç ", false, 1445)]  // widths add up: 667 + 500 + 278
    public void Helvetica_larguras_em_milesimos_do_corpo(string texto, bool negrito, int unidades)
        => Assert.Equal(unidades, Helvetica.LarguraMm(texto, negrito, 1000) * 72 / 25.4, 9);

    // ------------------------------------------------------------------ missing numbers

    [Theory]
    [InlineData(new long[0], 0L, new long[0])]
    [InlineData(new long[] { 4, 1, 2, 2, 7 }, 7L, new long[] { 3, 5, 6 })]
    [InlineData(new long[] { 1, 5_000_001 }, 5_000_001L, new long[0])]    // a corrupt huge number does not list millions
    public void Faltantes_de_1_ate_o_maior(long[] numeros, long maior, long[] faltam)
    {
        // The input may be unsorted and contain duplicates; the largest number is reported through
        // the out parameter even when the list is withheld.
        Assert.Equal(faltam, Historico.Faltantes(numeros, out long m));
        Assert.Equal(maior, m);
    }

    // ------------------------------------------------------------------ licence

    [Theory]
    [InlineData("minusculas")]
    [InlineData("OIL")]
    [InlineData("troca")]
    [InlineData("prefixo")]
    [InlineData("curta")]
    public void NormalizarChave(string caso)
    {
        // Cases: lowercase, surrounding spaces and spaces for dashes are accepted; O and l typed
        // for 0 and 1 are corrected; a changed character, a different prefix, or a dropped
        // next-to-last character gives null.
        var valida = Chaves.Valida();
        var (digitado, esperado) = caso switch
        {
            "minusculas" => (" " + valida.ToLowerInvariant().Replace("-", " ") + " ", valida),
            "OIL" => (valida.Replace("10Z7K", "lOZ7K"), valida),                      // O→0, I/L→1 as typed
            "troca" => (valida.Replace("M9TXW", "M9TXV"), null),
            "prefixo" => ("ABC" + valida[3..], null),
            _ => (valida[..^2] + valida[^1], null),
        };
        Assert.Equal(esperado, Licenca.NormalizarChave(digitado));
    }

    [Fact]
    public async Task Ativar_com_chave_de_outro_produto_nao_consulta_o_servidor()
    {
        using var d = new Dados();
        // The first four characters of a valid key are replaced by another prefix; the refusal
        // must carry the code software_divergente and leave no licenca.json behind.
        var ex = await Assert.ThrowsAsync<ErroAtivacao>(() => Licenca.AtivarAsync("EVT-" + Chaves.Valida()[4..]));
        Assert.Equal("software_divergente", ex.Codigo);
        Assert.False(File.Exists(d.LicencaJson));
    }

    [Theory]
    [InlineData("vazio", SituacaoLicenca.SemLicenca)]
    [InlineData("uma parte", SituacaoLicenca.AssinaturaInvalida)]
    [InlineData("forjada", SituacaoLicenca.AssinaturaInvalida)]
    [InlineData("nao base64", SituacaoLicenca.AssinaturaInvalida)]
    public void Conferir_licenca_que_nao_saiu_do_servidor(string caso, SituacaoLicenca esperado)
    {
        // Builds base64url text without padding. The payload names this software and this machine
        // with a renewal limit far ahead, so only the missing, random or unreadable signature can
        // make the forged tokens fail.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var dados = B64(Encoding.UTF8.GetBytes("{\"v\":1,\"software\":\"docmark\",\"maquina\":\"" + Licenca.IdMaquina() + "\",\"renovar_ate\":\"2099-01-01T00:00:00Z\"}"));
        var token = caso switch
        {
            "vazio" => " ",
            "uma parte" => dados,
            "forjada" => dados + "." + B64(System.Security.Cryptography.RandomNumberGenerator.GetBytes(71)),
            _ => "!!!.???",
        };
        var r = Licenca.Conferir(token);
        Assert.Equal(esperado, r.Situacao);
        Assert.False(r.Valida);
        Assert.Null(r.Dados);
    }

    // ------------------------------------------------------------------ selador (stand-in)

    [Theory]
    [InlineData("16.24.4", true, "Maria Souza", "(HTTP 422)", "motivoIsentoGratuito - Ato isento exige o motivo")]
    [InlineData("16.39", true, "Maria Souza", "(HTTP 422)", "isento.motivo - Ato isento exige o motivo")]
    [InlineData("16.24.1", false, " ", "Selecione o escrevente", null)]
    [InlineData("16.39", false, "Maria Souza", null, null)]     // atos-em-geral accepted
    public async Task Selador_regras_do_pedido(string ato, bool isento, string escrevente, string erro, string detalhe)
    {
        using var d = new Dados();
        // Starts the local selador if needed, with the right password.
        ConfigurarSelador();
        // The detail field names in the first two rows show the route chosen by the act code.
        // 16.24.4 goes to the certidao route, whose field is motivoIsentoGratuito. 16.39 goes to
        // atos-em-geral, whose field is isento.motivo. The blank-escrevente message is not among
        // the server's messages.
        var pedido = new PedidoSelo { Ato = ato, Isento = isento, Escrevente = escrevente, Matricula = "00000042", Partes = { "João da Silva" } };
        if (erro == null)
        {
            var selo = Assert.Single(await Selador.SolicitarAsync(pedido));
            Assert.Equal("atos-em-geral", selo.TipoAto);
            // The server writes no i/qtd counter when one seal is asked for, and the Matrícula
            // text comes after the Partes, so this substring ends right after the party's name.
            Assert.Contains("Ato 16.39 (atos em geral), tabela 0220260101. Partes: João da Silva.", selo.TextoSelo);
            return;
        }
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Selador.SolicitarAsync(pedido));
        Assert.Contains(erro, ex.Message);
        if (detalhe != null) Assert.Contains("Detalhes: " + detalhe, ex.Message);
        // The access token must not appear in error messages.
        Assert.DoesNotContain("Bearer", ex.Message);
    }

    [Fact]
    public async Task Selador_senha_errada_recusa_o_acesso()
    {
        using var d = new Dados();
        ConfigurarSelador("outra-senha");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(Selador.TestarAsync);
        // The server accepts only SenhaSelador, so /auth answers 401, and the client's message is
        // expected word for word.
        Assert.Equal("O selador recusou o acesso (HTTP 401). Confira usuário e senha.", ex.Message);
    }

    // ------------------------------------------------------------------ updates

    [Fact]
    public void Atualizador_compara_versoes()
    {
        var atual = Atualizador.Atual;
        // Only a strictly higher version counts as newer; null never does.
        Assert.True(Atualizador.EhMaisNova(new Version(atual.Major, atual.Minor, atual.Build + 1)));
        Assert.False(Atualizador.EhMaisNova(new Version(atual.Major, atual.Minor, atual.Build)));
        Assert.False(Atualizador.EhMaisNova(null));
        // A Version built from two parts has Build -1, which Texto shows as 0.
        Assert.Equal("1.2.0", Atualizador.Texto(new Version(1, 2)));
    }
}
