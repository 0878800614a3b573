/*
 * Maps a matrícula and its owner records to JSON with snake-case keys, and gives joined display
 * strings for names and documents. The display strings and the update time are marked JsonIgnore,
 * so they are neither written nor read. IndividuoXml is a plain field holder without JSON
 * attributes.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace ObreTro.Core;

public sealed class Proprietario
{
    [JsonPropertyName("nome")] public string Nome { get; set; } = "";
    [JsonPropertyName("cpf")] public string Cpf { get; set; } = "";
    [JsonPropertyName("tipo_ato")] public string TipoAto { get; set; } = "";
    [JsonPropertyName("data_avr")] public string DataAvr { get; set; } = "";
    [JsonPropertyName("data_venda")] public string DataVenda { get; set; } = "";
}

public sealed class MatriculaPessoal
{
    [JsonPropertyName("matricula")] public string Matricula { get; set; } = "";
    [JsonPropertyName("entries")] public List<Proprietario> Entries { get; set; } = new();
    /// <summary>
    /// Not serialized, so it is the default value unless the caller sets it after loading.
    /// </summary>
    [JsonIgnore] public DateTime Atualizacao { get; set; }

    /// <summary>Nomes distintos dos proprietários, separados por vírgula.</summary>
    [JsonIgnore] public string Nomes => string.Join(", ", Entries.Select(e => e.Nome).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
    /// <summary>
    /// Formats each CPF/CNPJ, drops results that come out empty, and removes duplicates while
    /// keeping first-seen order.
    /// </summary>
    [JsonIgnore] public string Documentos => string.Join(", ", Entries.Select(e => Formatos.CpfCnpj(e.Cpf)).Where(x => x.Length > 0).Distinct());

    /// <summary>Data do último cadastro/alteração, no formato dd/MM/aaaa HH:mm.</summary>
    [JsonIgnore] public string AtualizacaoTexto => Atualizacao.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
}

public sealed class IndividuoXml
{
    public string Nome { get; set; } = "";
    public string Documento { get; set; } = "";        // CPF ou CNPJ
    public string Matricula { get; set; } = "";
    public string TipoAto { get; set; } = "";
    public string DataRegistro { get; set; } = "";
    public string DataVenda { get; set; } = "";
}
