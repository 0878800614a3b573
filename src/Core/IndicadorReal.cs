using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObreTro.Core;

/// <summary>O imóvel/lote do indicador real. As propriedades têm os nomes dos campos do leiaute
/// (REGISTRO_TIPO, NUMERO_REGISTRO, TIPO_IMOVEL, LOCALIZACAO, NOME_LOGRADOURO, …).</summary>
public sealed class RegistroReal
{
    [JsonIgnore] public DateTime Atualizacao { get; set; }
    /// <summary>
    /// The file name is built from type and number, so changing either one means a new file.
    /// </summary>
    [JsonIgnore] public string Arquivo => REGISTRO_TIPO + "_" + NUMERO_REGISTRO + ".json";

    public string REGISTRO_TIPO { get; set; } = "";   // código do tipo
    public string NUMERO_REGISTRO { get; set; } = "";
    public string TIPO_IMOVEL { get; set; } = "";     // código
    public string LOCALIZACAO { get; set; } = "";     // código
    public string NOME_LOGRADOURO { get; set; } = "";
    public string NUMERO_LOGRADOURO { get; set; } = "";
    public string BAIRRO { get; set; } = "";
    public string CIDADE { get; set; } = "";          // código
    public string CEP { get; set; } = "";
    public string AREA { get; set; } = "";

    /// <summary>
    /// These texts fall back to the raw code when it is not in the list, so unknown codes still
    /// show.
    /// </summary>
    [JsonIgnore] public string TipoRegistroTexto => IndicadorReal.Texto(IndicadorReal.TiposRegistro, REGISTRO_TIPO);
    [JsonIgnore] public string TipoImovelTexto => IndicadorReal.Texto(IndicadorReal.TiposImovel, TIPO_IMOVEL);
    [JsonIgnore] public string LocalizacaoTexto => IndicadorReal.Texto(IndicadorReal.Localizacoes, LOCALIZACAO);
    [JsonIgnore] public string CidadeTexto => IndicadorReal.Texto(IndicadorReal.Cidades, CIDADE);
    [JsonIgnore] public string Endereco => string.Join(", ",
        new[] { NOME_LOGRADOURO, NUMERO_LOGRADOURO, BAIRRO }.Where(x => !string.IsNullOrWhiteSpace(x)));
}

/// <summary>Indicador real: os textos dos campos codificados e o cadastro (um JSON por registro na
/// pasta do indicador real, com o nome <see cref="RegistroReal.Arquivo"/>).</summary>
public static class IndicadorReal
{
    public static readonly List<Opcao> TiposRegistro = new()
    {
        new("1", "Matrícula"), new("2", "Matrícula mãe"), new("3", "Livro 3 — Registro Auxiliar"), new("4", "Transcrição"),
    };

    public static readonly List<Opcao> TiposImovel = new()
    {
        new("1", "Casa"), new("2", "Apartamento"), new("3", "Loja"), new("4", "Sala/conjunto"),
        new("5", "Terreno/fração"), new("6", "Galpão"), new("7", "Prédio comercial"), new("8", "Prédio residencial"),
        new("9", "Fazenda/sítio/chácara"), new("10", "Vaga de garagem"), new("11", "Outros"),
    };

    public static readonly List<Opcao> Localizacoes = new() { new("0", "Urbano"), new("1", "Rural") };

    /// <summary>Municípios pelo código do IBGE.</summary>
    public static readonly List<Opcao> Cidades = new()
    {
        new("2111300", "São Luís"), new("2111201", "São José de Ribamar"), new("2107506", "Paço do Lumiar"),
        new("2105302", "Imperatriz"), new("2112209", "Timon"), new("2103000", "Caxias"), new("2103307", "Codó"),
        new("2100055", "Açailândia"), new("2101202", "Bacabal"), new("2101400", "Balsas"),
    };

    /// <summary>O texto do código; o próprio código quando não está na lista.</summary>
    public static string Texto(IEnumerable<Opcao> lista, string codigo)
        => lista.FirstOrDefault(o => o.Valor == (codigo ?? "").Trim())?.Texto ?? (codigo ?? "");

    public static List<RegistroReal> Listar()
    {
        var lista = new List<RegistroReal>();
        if (!Directory.Exists(AppPaths.IndicadorReal)) return lista;
        foreach (var f in Directory.EnumerateFiles(AppPaths.IndicadorReal, "*.json"))
        {
            try
            {
                var r = JsonSerializer.Deserialize<RegistroReal>(File.ReadAllText(f), Json.Opt);
                if (r == null) continue;
                // The update time comes from the file's write time, not from the JSON.
                r.Atualizacao = File.GetLastWriteTime(f);
                lista.Add(r);
            }
            catch { /* JSON corrompido — ignora */ }
        }
        // Numbers are padded to 12 digits so they sort by value: 95 before 120.
        return lista.OrderBy(r => r.NUMERO_REGISTRO.PadLeft(12, '0')).ToList();
    }

    /// <summary>Grava o registro; <paramref name="anterior"/> é o arquivo de antes quando tipo ou número mudaram.</summary>
    public static void Salvar(RegistroReal r, string? anterior = null)
    {
        r.NUMERO_REGISTRO = Formatos.Digitos(r.NUMERO_REGISTRO);
        // The number is reduced to digits before the check, so input made only of punctuation is
        // rejected.
        if (r.NUMERO_REGISTRO.Length == 0) throw new InvalidOperationException("Informe o número do registro.");
        if (string.IsNullOrWhiteSpace(r.REGISTRO_TIPO)) throw new InvalidOperationException("Informe o tipo de registro.");
        // The new file is written before the old one is deleted, so a failed write leaves the
        // previous record in place.
        Json.Gravar(Path.Combine(AppPaths.IndicadorReal, r.Arquivo), r);
        // Nothing is deleted when the file name did not change.
        if (!string.IsNullOrEmpty(anterior) && anterior != r.Arquivo) Excluir(anterior);
    }

    public static void Excluir(string arquivo)
    {
        var f = Path.Combine(AppPaths.IndicadorReal, arquivo);
        if (File.Exists(f)) File.Delete(f);
    }

    /// <summary>Exporta os registros num único arquivo JSON (lista com os campos do leiaute).</summary>
    public static void ExportarJson(string caminho, IEnumerable<RegistroReal> registros)
        => Json.Gravar(caminho, registros.ToList());
}
