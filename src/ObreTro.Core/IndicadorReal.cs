using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObreTro.Core;

/// <summary>O imóvel/lote do indicador real. As propriedades têm os nomes dos campos do leiaute
/// (REGISTRO_TIPO, NUMERO_REGISTRO, TIPO_IMOVEL, LOCALIZACAO, NOME_LOGRADOURO, …).</summary>
public sealed class RegistroReal
{
    [JsonIgnore] public DateTime Atualizacao { get; set; }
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

    [JsonIgnore] public string TipoRegistroTexto => IndicadorReal.Texto(IndicadorReal.TiposRegistro, REGISTRO_TIPO);
    [JsonIgnore] public string TipoImovelTexto => IndicadorReal.Texto(IndicadorReal.TiposImovel, TIPO_IMOVEL);
    [JsonIgnore] public string LocalizacaoTexto => IndicadorReal.Texto(IndicadorReal.Localizacoes, LOCALIZACAO);
    [JsonIgnore] public string CidadeTexto => IndicadorReal.Texto(IndicadorReal.Cidades, CIDADE);
    [JsonIgnore] public string Endereco => string.Join(", ",
        new[] { NOME_LOGRADOURO, NUMERO_LOGRADOURO, BAIRRO }.Where(x => !string.IsNullOrWhiteSpace(x)));
}
