/*
 * Keeps each certificate session in its own folder, with its metadata and seal list stored as JSON
 * beside page JPEGs rendered from the matrícula's PDF. Criar renders every page, names the files
 * in order and writes both JSON files; Abrir reads them back. The listing methods open each folder
 * that holds certidao_info.json and sort the sessions by date. GarantirPagina rebuilds one page
 * from its position in Info.Imagens. Info and Selos change in memory and reach disk only through
 * SalvarInfo and SalvarSelos.
 */
using System.Globalization;

namespace ObreTro.Core;

/// <summary>Metadados de uma certidão gerada (certidao_info.json).</summary>
public sealed class CertidaoInfo
{
    public string Matricula { get; set; } = "";
    public string Codigo { get; set; } = "";
    public DateTime DataCriacao { get; set; } = DateTime.Now;
    public List<string> Imagens { get; set; } = new();
    public string Status { get; set; } = "pendente";
    public string PdfGerado { get; set; } = "";
    public List<string> ImagensUtilizadas { get; set; } = new();
    public string TipoCertidao { get; set; } = "eletronica";
    public string Escrevente { get; set; } = "";
    /// <summary>
    /// Stays null until generation; ListarTodas sorts by it and falls back to DataCriacao.
    /// </summary>
    public DateTime? DataGeracao { get; set; }
    public int QtdFolhasTotal { get; set; }
}

/// <summary>
/// Sessão local de uma certidão: páginas da matrícula em JPG, selos e metadados gravados em JSON
/// na pasta da sessão.
/// </summary>
public sealed class SessaoCertidao
{
    public string Pasta { get; private set; }
    public CertidaoInfo Info { get; private set; }
    public List<SeloInfo> Selos { get; private set; } = new();
    private string InfoFile => Path.Combine(Pasta, "certidao_info.json");
    private string SelosFile => Path.Combine(Pasta, "selos.json");

    /// <summary>
    /// Empty while no PDF has been generated; otherwise PdfGerado is resolved inside the session
    /// folder.
    /// </summary>
    public string PdfFinal => string.IsNullOrEmpty(Info.PdfGerado) ? "" : Path.Combine(Pasta, Info.PdfGerado);
    public string CaminhoImagem(string nome) => Path.Combine(Pasta, nome);

    public static string PastaMatricula(string mat8) => Path.Combine(AppPaths.Certidoes, "matricula" + mat8);

    public static SessaoCertidao Abrir(string pasta)
    {
        // Pasta is set first because InfoFile and SelosFile are built from it.
        var s = new SessaoCertidao { Pasta = pasta };
        s.Info = Json.Ler<CertidaoInfo>(s.InfoFile);
        s.Selos = Json.Ler<List<SeloInfo>>(s.SelosFile);
        return s;
    }

    /// <summary>Todas as certidões geradas de uma matrícula, da mais nova para a mais antiga.</summary>
    public static List<SessaoCertidao> Listar(string mat8)
    {
        var pasta = PastaMatricula(mat8);
        if (!Directory.Exists(pasta)) return new List<SessaoCertidao>();
        // Only subfolders with certidao_info.json count, and unlike ListarTodas, an exception from
        // Abrir here stops the whole listing.
        return Directory.GetDirectories(pasta)
            .Where(d => File.Exists(Path.Combine(d, "certidao_info.json")))
            .Select(Abrir).OrderByDescending(s => s.Info.DataCriacao).ToList();
    }

    /// <summary>Cria a sessão: renderiza o PDF da matrícula em JPG (página a página).</summary>
    public static SessaoCertidao Criar(string mat8)
    {
        var pdfOri = Path.Combine(AppPaths.PdfStore, mat8 + ".pdf");
        if (!File.Exists(pdfOri)) throw new InvalidOperationException("O PDF desta matrícula não foi encontrado. Processe-a novamente pelo carimbo digital ou pela conversão.");
        var codigo = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        // The folder name joins the timestamp and the random code, which keeps sessions created in
        // the same second apart.
        var pasta = Path.Combine(PastaMatricula(mat8), DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_" + codigo);
        Directory.CreateDirectory(pasta);

        var s = new SessaoCertidao { Pasta = pasta, Info = new CertidaoInfo { Matricula = mat8, Codigo = codigo } };
        var origem = Path.Combine(AppPaths.Historico, mat8 + ".tiff");
        // GarantirPagina passes the same 200 and 92, so a rebuilt page matches the others.
        var paginas = Codec.RenderizarPaginasJpeg(pdfOri, origem, 200, 92);
        for (int i = 0; i < paginas.Count; i++)
        {
            // Zero-padded, so the eighth page is pagina_007.jpg; Imagens keeps this order, which
            // GarantirPagina uses to map a name back to its page index.
            var nome = "pagina_" + i.ToString("000", CultureInfo.InvariantCulture) + ".jpg";
            File.WriteAllBytes(Path.Combine(pasta, nome), paginas[i]);
            s.Info.Imagens.Add(nome);
        }
        s.SalvarInfo();
        s.SalvarSelos();
        return s;
    }

    /// <summary>Garante que uma página da sessão existe em disco (re-renderiza do PDF se faltar ou estiver ilegível).</summary>
    public string GarantirPagina(string nome)
    {
        var caminho = CaminhoImagem(nome);
        // An existing file is kept only if its JPEG dimensions can be read; otherwise the error is
        // logged and the page is rebuilt.
        try { if (File.Exists(caminho)) { Codec.DimensoesJpeg(File.ReadAllBytes(caminho), out _, out _, out _); return caminho; } } catch (Exception ex) { App.Registrar(ex); }
        var indice = Info.Imagens.IndexOf(nome);
        // A name missing from Imagens cannot be mapped to a page, so null is returned.
        if (indice < 0) return null;
        var pdfOri = Path.Combine(AppPaths.PdfStore, Info.Matricula + ".pdf");
        var origem = Path.Combine(AppPaths.Historico, Info.Matricula + ".tiff");
        byte[] jpg = null;
        try { jpg = Codec.RenderizarPaginaJpeg(pdfOri, origem, indice, 200, 92); } catch (Exception ex) { App.Registrar(ex); }
        // Returns null if rendering or writing fails, and each failure is logged.
        if (jpg == null) return null;
        try { File.WriteAllBytes(caminho, jpg); } catch (Exception ex) { App.Registrar(ex); return null; }
        return caminho;
    }

    /// <summary>Todas as certidões geradas em todas as matrículas, da mais nova para a mais antiga.</summary>
    public static List<SessaoCertidao> ListarTodas()
    {
        var lista = new List<SessaoCertidao>();
        if (!Directory.Exists(AppPaths.Certidoes)) return lista;
        foreach (var matDir in Directory.EnumerateDirectories(AppPaths.Certidoes, "matricula*"))
            foreach (var dir in Directory.EnumerateDirectories(matDir))
                if (File.Exists(Path.Combine(dir, "certidao_info.json")))
                    try { lista.Add(Abrir(dir)); } catch (Exception ex) { App.Registrar(ex); }
        // Folders that fail to open are logged and skipped; generated sessions sort by generation
        // time and the others by creation time.
        return lista.OrderByDescending(s => s.Info.DataGeracao ?? s.Info.DataCriacao).ToList();
    }

    public void SalvarInfo() => Json.Gravar(InfoFile, Info);
    public void SalvarSelos() => Json.Gravar(SelosFile, Selos);
}
