/*
 * Plain data records: ResultadoArquivo holds one file's processing outcome, and LoteInfo derives
 * display text from a batch file's path, date, size and count.
 */
namespace ObreTro.Core;

public sealed class ResultadoArquivo
{
    public bool Ok;
    public long Matricula;
    public int Paginas;
    public string Mensagem = "";
    public string Cnm = "", Tiff = "", Pdf = "";
}

/// <summary>Um lote de arquivos: caminho, data, tamanho e quantidade.</summary>
public sealed class LoteInfo
{
    public string Arquivo { get; set; }
    public string Nome => Path.GetFileName(Arquivo);
    public DateTime Data { get; set; }
    public long Tamanho { get; set; }
    public int Quantidade { get; set; }
    public string DataTexto => Formatos.DataHoraExtenso(Data);
    /// <summary>
    /// A count of exactly 1 takes the singular, and any other count, zero included, takes the
    /// plural.
    /// </summary>
    public string Detalhe => Quantidade + (Quantidade == 1 ? " arquivo" : " arquivos") + "  ·  " + Formatos.Tamanho(Tamanho);
}
