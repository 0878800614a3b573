/*
 * Builds the home page: a greeting as the title, configuration warnings that each link to a
 * settings tab, four statistic cards and a grid of shortcut cards to the other pages. Every visit,
 * AoEntrar clears the root panel and rebuilds it all. The statistic cards show "…" until a
 * background task reads the conversion history and batch lists and fills in their values. All
 * navigation goes through Ir, with a page key and, for warnings, a tab key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObreTro.Controls;
using ObreTro.Core;
using static ObreTro.Controls.Ui;

namespace ObreTro.Views;

/// <summary>Página inicial: saudação, estatísticas e atalhos para as telas.</summary>
public sealed class InicioView : PaginaBase
{
    /// <summary>
    /// Root panel that AoEntrar empties and refills on each visit, so widgets from an earlier visit
    /// never pile up.
    /// </summary>
    private readonly StackPanel _raiz = new();

    public InicioView() => Content = Rolagem(_raiz);

    public override string Titulo => Saudacao();
    /// <summary>
    /// A serventia name that is empty or only whitespace falls back to the fixed description.
    /// </summary>
    public override string Subtitulo => string.IsNullOrWhiteSpace(Cfg.Atual.Serventia.Nome)
        ? "Registro de Imóveis — carimbo digital, sinal público, conversões e indicadores."
        : Cfg.Atual.Serventia.Nome;

    private static string Saudacao()
    {
        // Hours 0–11 give "Bom dia", 12–17 "Boa tarde" and 18–23 "Boa noite"; at 14h the result is
        // "Boa tarde".
        int h = System.DateTime.Now.Hour;
        // Only the first space-separated word is used, so "Maria Silva" gives "Boa tarde, Maria".
        // With no current escrevente or no name, the greeting stands alone.
        string nome = Cfg.EscreventeAtual?.Nome?.Split(' ').FirstOrDefault() ?? "";
        string saud = h < 12 ? "Bom dia" : h < 18 ? "Boa tarde" : "Boa noite";
        return string.IsNullOrWhiteSpace(nome) ? saud : $"{saud}, {nome}";
    }

    /// <summary>
    /// Runs on every page entry. Any error from the background statistics is caught below, so it
    /// never escapes this async void method.
    /// </summary>
    public override async void AoEntrar(object? parametro)
    {
        _raiz.Children.Clear();

        // Pendências de configuração.
        var avisos = new StackPanel();
        if (!Cfg.CnsValido)
            avisos.Children.Add(Pendencia("Cadastre o CNS da serventia para gerar o CNM no carimbo digital.",
                "serventia"));
        if (!System.IO.File.Exists(AppPaths.Recurso(Cfg.Atual.Chancela.Assinatura.Arquivo)))
            avisos.Children.Add(Pendencia("Anexe a assinatura do oficial para usar o sinal público (chancela).",
                "carimbo"));
        if (Cfg.Atual.Escreventes.Count == 0)
            avisos.Children.Add(Pendencia("Cadastre os escreventes para emitir certidões e solicitar selos.",
                "escreventes"));
        // The warnings panel and its bottom margin are added only when at least one warning
        // exists.
        if (avisos.Children.Count > 0)
        {
            avisos.Margin = new Thickness(0, 0, 0, 20);
            _raiz.Children.Add(avisos);
        }

        // Estatísticas (calculadas fora da thread de interface).
        var grade = new AdaptiveGrid { MinColumnWidth = 210, MaxColumns = 4 };
        // The "…" placeholders stay in place until Valor overwrites them after the background task
        // finishes.
        Border eConv = Estatistica("\uE81C", "…", "Matrículas no histórico", "Acento");
        Border eFalt = Estatistica("\uE7BA", "…", "Faltantes na sequência", "Perigo");
        Border eHoje = Estatistica("\uE8EC", "…", "Lotes hoje", "Ok");
        Border eMaior = Estatistica("\uE8A5", "…", "Maior matrícula", "Aviso");
        grade.Children.Add(eConv);
        grade.Children.Add(eFalt);
        grade.Children.Add(eHoje);
        grade.Children.Add(eMaior);
        _raiz.Children.Add(grade);

        _raiz.Children.Add(Ui.Titulo("O que você quer fazer?", 17).Com(t => t.Margin = new Thickness(0, 30, 0, 14)));

        var atalhos = new AdaptiveGrid { MinColumnWidth = 250, MaxColumns = 3 };
        atalhos.Children.Add(Atalho("\uE8EC", "Carimbo digital (CNM)",
            "Gera o CNM, carimba as páginas e converte para TIFF.", "carimbo", true));
        atalhos.Children.Add(Atalho("\uE76D", "Sinal público", "Aplica a assinatura do oficial nas matrículas.", "chancela"));
        atalhos.Children.Add(Atalho("\uE8B9", "PDF para TIFF", "Conversão em lote para TIFF CCITT G4.", "conversao"));
        atalhos.Children.Add(Atalho("\uE81C", "Controle de conversões", "Histórico, certidões, sincronização com o NextCloud.", "controle"));
        atalhos.Children.Add(Atalho("\uE9D2", "Relatórios", "Convertidas, faltantes e exportação para Excel.", "relatorios"));
        atalhos.Children.Add(Atalho("\uE716", "Indicador pessoal", "Cadastro de proprietários e XML para o ONRIPS.", "pessoal"));
        atalhos.Children.Add(Atalho("\uE825", "Indicador real", "Cadastro dos imóveis e exportação JSON.", "real"));
        atalhos.Children.Add(Atalho("\uE9F9", "Logs do indicador", "Documentos inválidos apontados pelo serviço.", "logs"));
        atalhos.Children.Add(Atalho("\uE713", "Configurações", "Serventia, assinatura, selador, pastas.", "config"));
        _raiz.Children.Add(atalhos);

        // If the calculation fails, the error is logged and a warning is shown, and the cards keep
        // their "…" placeholders.
        try
        {
            // History and batch lists are read off the UI thread. Execution resumes after the
            // await, where the cards are updated.
            var est = await System.Threading.Tasks.Task.Run(() =>
            {
                var hist = Historico.Listar();
                // Faltantes returns the gaps in the numbering and, through the out parameter, the
                // highest number found.
                var falt = Historico.Faltantes(hist.Select(x => x.Numero), out long maior);
                // Counts carimbo, chancela and conversion batches whose date falls on today's
                // calendar date.
                int hoje = Lote.Listar(ModoLote.Carimbo).Concat(Lote.Listar(ModoLote.Chancela))
                    .Concat(Lote.Listar(ModoLote.Conversao)).Count(l => l.Data.Date == System.DateTime.Today);
                return (convertidas: hist.Count, faltantes: falt.Count, hoje, maior);
            });
            Valor(eConv, Formatos.Milhar(est.convertidas));
            Valor(eFalt, Formatos.Milhar(est.faltantes));
            Valor(eHoje, est.hoje.ToString());
            // A highest number of 0 shows a dash instead of a figure.
            Valor(eMaior, est.maior == 0 ? "—" : Formatos.Milhar(est.maior));
        }
        catch (Exception ex) { App.Registrar(ex); Aviso("Não foi possível calcular as estatísticas: " + ex.Message, "Perigo"); }
    }

    /// <summary>
    /// Expects the card built by Estatistica to have a StackPanel child whose second element is the
    /// value TextBlock; any other layout makes the casts throw.
    /// </summary>
    private static void Valor(Border cartao, string v)
        => ((TextBlock)((StackPanel)cartao.Child!).Children[1]).Text = v;

    /// <summary>
    /// The "Resolver" button opens the config page on the tab for that warning.
    /// </summary>
    private Control Pendencia(string texto, string aba)
        => Alerta(texto, "Aviso",
            Botao("Resolver", null, classes: "BtnSecundario",
                acao: () => Ir("config", aba))).Com(a => a.Margin = new Thickness(0, 0, 0, 8));

    /// <summary>
    /// The destaque option gives a dark square with a lighter icon; only the carimbo shortcut uses
    /// it.
    /// </summary>
    private Control Atalho(string glifo, string titulo, string texto, string destino, bool destaque = false)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var quadrado = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(11),
            VerticalAlignment = VerticalAlignment.Top,
            Background = destaque ? B("Ink") : B("AcentoSuave"),
            Child = Icone(glifo, 19, destaque ? "Ceu" : "Acento").Com(i => i.HorizontalAlignment = HorizontalAlignment.Center)
        };
        grid.Children.Add(quadrado);
        var txt = Pilha(3, Ui.Titulo(titulo, 15.5), Texto(texto, 13, "Mudo"));
        txt.Margin = new Thickness(14, 0, 0, 0);
        grid.Children.Add(Em(txt, 1));

        var card = Cartao(grid, 18);
        card.Cursor = Mao;
        // Swaps the border colour on hover as visual feedback.
        card.PointerEntered += (_, _) => card.BorderBrush = B("Acento");
        card.PointerExited += (_, _) => card.BorderBrush = B("Linha");
        // Navigation fires on pointer release anywhere on the card.
        card.PointerReleased += (_, _) => Ir(destino);
        return card;
    }
}
