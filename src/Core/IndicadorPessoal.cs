/*
 * Keeps a local register of property records, one JSON file per record with owners, and converts
 * it to and from BANCOLIGHT XML. Listar loads every record and stamps it with its file's last
 * write time. GerarXml filters on that timestamp and writes one INDIVIDUO per owner. ArmazenarXml
 * replaces the "atual" folder contents and keeps a history copy, and EnviarOnrips copies the
 * "atual" XMLs to the configured sync folder. LerXml and ImportarXml read such XML back and merge
 * new owners into the saved records.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;

namespace ObreTro.Core;

/// <summary>Indicador pessoal de imóveis — leiaute BANCOLIGHT.</summary>
public static class IndicadorPessoal
{
    /// <summary>
    /// Salvar does not check TipoAto against these values.
    /// </summary>
    public static readonly string[] TiposAtoSugeridos =
    {
        "Migracao", "COMPRA E VENDA", "Resgate de matricula", "DESINCORPORACAO",
        "DOACAO", "HERANCA", "USUCAPIAO", "PERMUTA", "REURB"
    };

    // ---- matrículas individuais (cadastro local) ----
    private static string Arquivo(string mat) => System.IO.Path.Combine(AppPaths.IndicadorPessoal, Formatos.Digitos(mat) + ".json");

    /// <summary>
    /// Unreadable or invalid files are skipped silently, and the list is ordered newest first.
    /// </summary>
    public static List<MatriculaPessoal> Listar()
    {
        var lista = new List<MatriculaPessoal>();
        if (!Directory.Exists(AppPaths.IndicadorPessoal)) return lista;
        foreach (var f in Directory.EnumerateFiles(AppPaths.IndicadorPessoal, "*.json"))
        {
            try
            {
                var m = JsonSerializer.Deserialize<MatriculaPessoal>(File.ReadAllText(f, Encoding.UTF8), Json.Opt);
                if (m == null) continue;
                // A record saved without a number takes it from its file name.
                if (string.IsNullOrEmpty(m.Matricula)) m.Matricula = System.IO.Path.GetFileNameWithoutExtension(f);
                m.Entries ??= new List<Proprietario>();
                // Atualizacao comes from the file timestamp, not the JSON, and it is what GerarXml
                // filters on.
                m.Atualizacao = File.GetLastWriteTime(f);
                lista.Add(m);
            }
            catch { /* JSON corrompido — ignora */ }
        }
        return lista.OrderByDescending(x => x.Atualizacao).ToList();
    }

    /// <summary>
    /// Arquivo passes the number through Formatos.Digitos, so different formattings of one number
    /// resolve to the same file.
    /// </summary>
    public static bool Existe(string mat) => File.Exists(Arquivo(mat));

    public static void Salvar(MatriculaPessoal m)
    {
        // The number is normalized the same way Arquivo builds the file name, so the record is
        // saved under its cleaned number.
        m.Matricula = Formatos.Digitos(m.Matricula);
        if (m.Matricula.Length == 0) throw new InvalidOperationException("Informe o número da matrícula.");
        // Owners with blank names are dropped before the count check, so a list holding only blank
        // names throws.
        m.Entries = m.Entries.Where(e => !string.IsNullOrWhiteSpace(e.Nome)).ToList();
        if (m.Entries.Count == 0) throw new InvalidOperationException("Informe ao menos um proprietário.");
        // A null TipoAto is stored as an empty string.
        foreach (var e in m.Entries) { e.Nome = e.Nome.Trim(); e.Cpf = Formatos.Digitos(e.Cpf); e.TipoAto = (e.TipoAto ?? "").Trim(); }
        Json.Gravar(Arquivo(m.Matricula), m);
    }

    public static void Excluir(string mat)
    {
        var a = Arquivo(mat);
        if (File.Exists(a)) File.Delete(a);
    }

    /// <summary>
    /// Converts yyyy-MM-dd to ddMMyyyy; null or any other shape gives an empty string.
    /// </summary>
    private static string DataDmy(string iso) => DateTime.TryParseExact(iso ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
        DateTimeStyles.None, out var d) ? d.ToString("ddMMyyyy", CultureInfo.InvariantCulture) : "";

    // ---- XML BANCOLIGHT ----

    /// <summary>Gera o XML com as matrículas CADASTRADAS OU ALTERADAS no período (data de alteração do
    /// registro). Uma linha <c>&lt;INDIVIDUO&gt;</c> por proprietário.</summary>
    public static byte[] GerarXml(DateTime inicio, DateTime fim, out int individuos)
    {
        individuos = 0;
        // The window covers the whole last day: the upper bound is midnight after fim minus one
        // tick. Sorting on the number left-padded to 12 puts "95" before "120".
        var matriculas = Listar()
            .Where(m => m.Atualizacao >= inicio.Date && m.Atualizacao <= fim.Date.AddDays(1).AddTicks(-1))
            .OrderBy(m => m.Matricula.PadLeft(12, '0'))
            .ToList();
        // Nothing is written when no record falls in the period.
        if (matriculas.Count == 0)
            throw new InvalidOperationException("Nenhuma matrícula foi cadastrada ou alterada no período informado.");

        // The document is declared and encoded as Latin-1 with four-space indentation.
        var settings = new XmlWriterSettings { Encoding = Encoding.Latin1, Indent = true, IndentChars = "    " };
        using var ms = new MemoryStream();
        using (var w = XmlWriter.Create(ms, settings))
        {
            w.WriteStartDocument();
            w.WriteStartElement("BANCOLIGHT");
            foreach (var m in matriculas)
                foreach (var e in m.Entries)
                {
                    w.WriteStartElement("INDIVIDUO");
                    w.WriteElementString("NOME", e.Nome ?? "");
                    w.WriteElementString("CNPJCPF", e.Cpf ?? "");
                    w.WriteElementString("NMATRICULA", m.Matricula);
                    w.WriteElementString("TIPODEATO", e.TipoAto ?? "");
                    w.WriteElementString("DTREGAVERB", DataDmy(e.DataAvr));
                    w.WriteElementString("DTVENDA", DataDmy(e.DataVenda));
                    w.WriteEndElement();
                    // individuos counts the INDIVIDUO elements written, not records.
                    individuos++;
                }
            w.WriteEndElement();
            w.WriteEndDocument();
        }
        // Read only after the writer's using block ends, so all output has been flushed into the
        // stream.
        return ms.ToArray();
    }

    /// <summary>Grava o XML no "atual" e no histórico.
    /// Retorna o caminho do arquivo no histórico.</summary>
    public static string ArmazenarXml(byte[] xml, string nomeArquivo)
    {
        Directory.CreateDirectory(AppPaths.IndicadorXmlAtual);
        Directory.CreateDirectory(AppPaths.IndicadorXmlHistorico);
        // Emptying "atual" first leaves only this file there for EnviarOnrips; a history file with
        // the same name is overwritten.
        foreach (var f in Directory.EnumerateFiles(AppPaths.IndicadorXmlAtual)) File.Delete(f);
        var nome = Formatos.NomeArquivoSeguro(nomeArquivo);
        File.WriteAllBytes(System.IO.Path.Combine(AppPaths.IndicadorXmlAtual, nome), xml);
        var noHistorico = System.IO.Path.Combine(AppPaths.IndicadorXmlHistorico, nome);
        File.WriteAllBytes(noHistorico, xml);
        return noHistorico;
    }

    // ---- envio: copia para a pasta de sync configurada ----

    /// <summary>Copia os XMLs do "atual" para a pasta de sincronização do indicador. Retorna a contagem.</summary>
    public static int EnviarOnrips()
    {
        // Throws when no sync folder is configured; the folder is created if absent.
        var pasta = Cfg.Atual.Pastas.SyncIndicador;
        if (string.IsNullOrWhiteSpace(pasta))
            throw new InvalidOperationException("Informe a pasta do indicador em Configurações › Pastas.");
        Directory.CreateDirectory(pasta);
        int n = 0;
        if (Directory.Exists(AppPaths.IndicadorXmlAtual))
            foreach (var f in Directory.EnumerateFiles(AppPaths.IndicadorXmlAtual, "*.xml"))
            {
                // Existing files with the same name in the sync folder are replaced; the return
                // value counts copied files.
                File.Copy(f, System.IO.Path.Combine(pasta, System.IO.Path.GetFileName(f)), overwrite: true);
                n++;
            }
        return n;
    }

    // ---- arquivos do histórico e reimportação ----
    public static List<string> ArquivosXml()
    {
        if (!Directory.Exists(AppPaths.IndicadorXmlHistorico)) return new List<string>();
        // History files, newest first by write time.
        return Directory.EnumerateFiles(AppPaths.IndicadorXmlHistorico, "*.xml")
            .OrderByDescending(f => File.GetLastWriteTime(f)).ToList();
    }

    /// <summary>Lê um XML BANCOLIGHT do indicador pessoal.</summary>
    public static List<IndividuoXml> LerXml(string caminho)
    {
        var doc = System.Xml.Linq.XDocument.Load(caminho);
        // Elements are matched by local name, so a namespace does not matter; a missing child
        // yields an empty string via V.
        return doc.Descendants().Where(e => e.Name.LocalName == "INDIVIDUO").Select(e => new IndividuoXml
        {
            Nome = V(e, "NOME"), Documento = Formatos.CpfCnpj(V(e, "CNPJCPF")),
            Matricula = V(e, "NMATRICULA"), TipoAto = V(e, "TIPODEATO"),
            DataRegistro = Formatos.DmyParaBr(V(e, "DTREGAVERB")), DataVenda = Formatos.DmyParaBr(V(e, "DTVENDA"))
        }).ToList();
    }
    private static string V(System.Xml.Linq.XElement e, string nome) => e.Elements().FirstOrDefault(x => x.Name.LocalName == nome)?.Value?.Trim() ?? "";

    /// <summary>Importa matrículas de um XML gerado por este sistema. Junta em matrículas pessoais
    /// (agrupando vários proprietários com o mesmo número). Não duplica um proprietário já existente.</summary>
    public static int ImportarXml(string caminho, out int matriculas)
    {
        var lidos = LerXml(caminho);
        int prop = 0;
        // Grouping on digits without leading zeros merges "0012" and "12"; a number of only zeros
        // gets an empty key and is skipped below.
        var grupos = lidos.Where(i => Formatos.Digitos(i.Matricula).Length > 0)
                          .GroupBy(i => Formatos.Digitos(i.Matricula).TrimStart('0'));
        var salvos = Directory.Exists(AppPaths.IndicadorPessoal) ? Directory.GetFiles(AppPaths.IndicadorPessoal, "*.json") : Array.Empty<string>();
        matriculas = 0;
        foreach (var g in grupos)
        {
            if (g.Key.Length == 0) continue;
            MatriculaPessoal m;
            // o registro salvo é achado com ou sem zeros à esquerda e mantém o número com que foi salvo
            var f = salvos.FirstOrDefault(s => System.IO.Path.GetFileNameWithoutExtension(s).TrimStart('0') == g.Key) ?? Arquivo(g.First().Matricula);
            if (File.Exists(f)) m = JsonSerializer.Deserialize<MatriculaPessoal>(File.ReadAllText(f), Json.Opt) ?? new MatriculaPessoal();
            else m = new MatriculaPessoal();
            // The record keeps the number taken from its file name.
            m.Matricula = System.IO.Path.GetFileNameWithoutExtension(f);
            m.Entries ??= new List<Proprietario>();
            bool mudou = false;
            foreach (var i in g)
            {
                // Dates go from the dd/MM/yyyy form produced by LerXml back to the ISO form used
                // in the JSON.
                var p = new Proprietario { Nome = i.Nome, Cpf = Formatos.Digitos(i.Documento), TipoAto = i.TipoAto,
                                           DataAvr = BrParaIso(i.DataRegistro), DataVenda = BrParaIso(i.DataVenda) };
                // An owner counts as already present when name, CPF and act type match; dates are
                // ignored.
                if (m.Entries.Any(e => e.Nome == p.Nome && e.Cpf == p.Cpf && e.TipoAto == p.TipoAto)) continue;
                m.Entries.Add(p); prop++; mudou = true;
            }
            // Only records that gained owners are rewritten; matriculas counts them, and the
            // return value counts owners added.
            if (mudou) { Json.Gravar(f, m); matriculas++; }
        }
        return prop;
    }
    /// <summary>
    /// Unparseable or null input gives an empty string.
    /// </summary>
    private static string BrParaIso(string br) => DateTime.TryParseExact(br ?? "", "dd/MM/yyyy", CultureInfo.InvariantCulture,
        DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
}
