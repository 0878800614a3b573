namespace ObreTro.Views;

/// <summary>Página da janela principal: título, subtítulo e o que fazer ao entrar.</summary>
public interface IPagina
{
    string Titulo { get; }
    string Subtitulo { get; }
    void AoEntrar(object? parametro);
}

/// <summary>Situação de um arquivo na fila do lote.</summary>
public enum TipoStatus { Fila, Processando, Ok, Erro, Aviso }
