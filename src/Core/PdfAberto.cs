using PDFtoImage;
using SkiaSharp;

namespace ObreTro.Core;

/// <summary>Um PDF aberto para renderizar as páginas (PDFium, pelo pacote PDFtoImage).</summary>
public sealed class PdfAberto : IDisposable
{
    private byte[] _dados;

    public int Paginas { get; }

    public PdfAberto(string caminho)
    {
        _dados = File.ReadAllBytes(caminho);
        try { Paginas = Conversion.GetPageCount(_dados); }
        catch (Exception ex) { throw new InvalidOperationException("PDF inválido ou protegido: " + Path.GetFileName(caminho) + " (" + ex.Message + ")."); }
    }

    /// <summary>A página <paramref name="indice"/> (0 = primeira) em <paramref name="dpi"/>, sobre fundo branco.</summary>
    public SKBitmap Renderizar(int indice, int dpi)
        => Conversion.ToImage(_dados, indice, options: new RenderOptions { Dpi = dpi, WithAnnotations = true, BackgroundColor = SKColors.White });

    public void Dispose() => _dados = null;
}
