using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ObreTro.Controls;

/// <summary>Um glifo das fontes de ícones do Windows (Segoe Fluent Icons / Segoe MDL2 Assets).
/// Onde nenhuma das duas existe (Linux, macOS), fica vazio em vez de mostrar quadradinhos,
/// mas mantém o tamanho para o layout não mudar.</summary>
public class Icone : TextBlock
{
    private static readonly FontFamily Fonte = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>Alguma das fontes de ícones está instalada (consultado uma vez).</summary>
    public static bool Disponivel => _disponivel ??= Detectar();
    private static bool? _disponivel;

    public Icone(string glifo, double tamanho)
    {
        FontFamily = Fonte;
        FontSize = tamanho;
        Width = tamanho;
        Height = tamanho;
        TextAlignment = TextAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Text = Disponivel ? glifo : "";
    }

    private static bool Detectar()
    {
        try
        {
            return FontManager.Current.SystemFonts.Any(f =>
                f.Name.Equals("Segoe Fluent Icons", StringComparison.OrdinalIgnoreCase) ||
                f.Name.Equals("Segoe MDL2 Assets", StringComparison.OrdinalIgnoreCase));
        }
        catch { return OperatingSystem.IsWindows(); }
    }
}
