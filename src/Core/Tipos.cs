namespace ObreTro.Core;

/// <summary>Escrevente da serventia: o nome vai para o selo e para a certidão.</summary>
public sealed class Escrevente
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nome { get; set; } = "";
    public string Cargo { get; set; } = "";
    public override string ToString() => Nome;
}

/// <summary>Imagem anexada (assinatura, lateral) e onde ela entra na página, em mm.</summary>
public sealed class ImagemPosicionada
{
    public string Arquivo { get; set; } = "";
    public bool Ativa { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Largura { get; set; }
}

public enum SituacaoLicenca
{
    Valida, SemLicenca, AssinaturaInvalida, OutroSoftware, OutroComputador, Vencida,
    RenovacaoAtrasada, Revogada, NaoAtivadaNoServidor, RelogioAtrasado, FormatoDesconhecido
}

public enum ModoLote { Carimbo, Chancela, Conversao }
