/*
 * Holds the light and dark palettes and switches between them. Registrar puts one SolidColorBrush
 * per name into each theme dictionary, and Ui.B reads them through the current variant. Aplicar
 * sets the requested variant from a mode string. Trocar also saves the mode locally and recreates
 * the main window, because brushes that Ui.B hands out at build time do not follow a later change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using ObreTro.Core;

namespace ObreTro.Controls;

/// <summary>As cores do programa (tema claro e escuro) e a escolha do tema deste computador.</summary>
public static class Tema
{
    // nome, claro, escuro
    private static readonly (string Nome, string Claro, string Escuro)[] Cores =
    {
        ("Acento",       "#2B59C3", "#5B8DEF"),
        ("AcentoForte",  "#1F459E", "#7AA3F5"),
        ("AcentoSuave",  "#E6EDFB", "#1E2B4A"),
        ("Superficie",   "#FFFFFF", "#172036"),
        ("SuperficieAlt","#F7F9FC", "#1B2540"),
        ("Papel",        "#F3F5F9", "#0F1525"),
        ("Tx",           "#1B2333", "#E6EAF2"),
        ("Mudo",         "#5E6B82", "#98A3B8"),
        ("Linha",        "#E1E6EF", "#34405C"),
        ("Borda",        "#C9D1DF", "#3D4A68"),
        ("BordaHover",   "#9AA8C0", "#5A6A8E"),
        ("Hover",        "#EEF2F8", "#1F2A45"),
        ("Trilho",       "#E3E8F0", "#2A3550"),
        ("Ink",          "#14213D", "#0A1020"),
        ("InkMudo",      "#8E9BB8", "#7D89A6"),
        ("InkCartao",    "#1D2C4F", "#141D33"),
        ("InkTexto",     "#C5CEE0", "#B9C3D9"),
        ("InkHover",     "#1F2F52", "#162038"),
        ("InkAtivo",     "#2B59C3", "#2C4A8F"),
        ("Ok",           "#1E8E5A", "#4CC38A"),
        ("OkSuave",      "#E3F5EC", "#15302A"),
        ("Aviso",        "#B76E00", "#F0B44C"),
        ("AvisoSuave",   "#FFF4E0", "#33291A"),
        ("Perigo",       "#B42318", "#F2776C"),
        ("PerigoSuave",  "#FDECEA", "#3A1E22"),
        ("Ceu",          "#8FB3FF", "#8FB3FF"),
        ("Visor",        "#2B3345", "#0B1120"),
    };

    /// <summary>Registra as paletas clara e escura nos recursos do aplicativo.</summary>
    public static void Registrar(Application app)
    {
        var claro = new ResourceDictionary();
        var escuro = new ResourceDictionary();
        // A duplicate name would keep the last entry, and Color.Parse throws on a malformed color.
        foreach (var (nome, c, e) in Cores)
        {
            claro[nome] = new SolidColorBrush(Color.Parse(c));
            escuro[nome] = new SolidColorBrush(Color.Parse(e));
        }
        // Keyed by variant, so a lookup with ActualThemeVariant returns the brush from that
        // palette.
        app.Resources.ThemeDictionaries[ThemeVariant.Light] = claro;
        app.Resources.ThemeDictionaries[ThemeVariant.Dark] = escuro;
    }

    /// <summary>"claro", "escuro" ou "auto" (acompanha o sistema).</summary>
    public static string Modo => string.IsNullOrWhiteSpace(Cfg.Local.Tema) ? "auto" : Cfg.Local.Tema;

    public static bool Escuro
    {
        get
        {
            var v = Application.Current?.ActualThemeVariant;
            // A custom variant that inherits from Dark also counts as dark.
            return v == ThemeVariant.Dark || v?.InheritVariant == ThemeVariant.Dark;
        }
    }

    public static void Aplicar(string modo)
    {
        if (Application.Current is not { } app) return;
        // Any string other than claro or escuro, including auto, follows the system setting.
        app.RequestedThemeVariant = modo switch
        {
            "claro" => ThemeVariant.Light,
            "escuro" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }

    /// <summary>Guarda a escolha neste computador, aplica e recria a janela com as cores novas.</summary>
    public static void Trocar(string modo)
    {
        Cfg.Local.Tema = modo;
        // A failed save is ignored; the theme still applies for the current session.
        try { Cfg.SalvarLocal(); } catch { }
        Aplicar(modo);
        // Rebuilt after Aplicar so that the new controls read the brushes of the new variant.
        MainWindow.Recriar();
    }
}
