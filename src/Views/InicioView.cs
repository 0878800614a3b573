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
    private readonly StackPanel _raiz = new();

    public InicioView() => Content = Rolagem(_raiz);

    public override string Titulo => Saudacao();
    public override string Subtitulo => string.IsNullOrWhiteSpace(Cfg.Atual.Serventia.Nome)
        ? "Registro de Imóveis — carimbo digital, sinal público, conversões e indicadores."
        : Cfg.Atual.Serventia.Nome;

    private static string Saudacao()
    {
        int h = System.DateTime.Now.Hour;
        string nome = Cfg.EscreventeAtual?.Nome?.Split(' ').FirstOrDefault() ?? "";
        string saud = h < 12 ? "Bom dia" : h < 18 ? "Boa tarde" : "Boa noite";
        return string.IsNullOrWhiteSpace(nome) ? saud : $"{saud}, {nome}";
    }

    public override async void AoEntrar(object parametro)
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
        if (avisos.Children.Count > 0)
        {
            avisos.Margin = new Thickness(0, 0, 0, 20);
            _raiz.Children.Add(avisos);
        }

        // Estatísticas (calculadas fora da thread de interface).
        var grade = new AdaptiveGrid { MinColumnWidth = 210, MaxColumns = 4 };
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

        try
        {
            var est = await System.Threading.Tasks.Task.Run(() =>
            {
                var hist = Historico.Listar();
                var falt = Historico.Faltantes(hist.Select(x => x.Numero), out long maior);
                int hoje = Lote.Listar(ModoLote.Carimbo).Concat(Lote.Listar(ModoLote.Chancela))
                    .Concat(Lote.Listar(ModoLote.Conversao)).Count(l => l.Data.Date == System.DateTime.Today);
                return (hist.Count, falt.Count, hoje, maior);
            });
            Valor(eConv, Core.Formatos.Milhar(est.Item1));
            Valor(eFalt, Core.Formatos.Milhar(est.Item2));
            Valor(eHoje, est.hoje.ToString());
            Valor(eMaior, est.maior == 0 ? "—" : Core.Formatos.Milhar(est.maior));
        }
        catch { }
    }

    private static void Valor(Border cartao, string v)
        => ((TextBlock)((StackPanel)cartao.Child!).Children[1]).Text = v;

    private Control Pendencia(string texto, string aba)
        => Alerta(texto, "Aviso",
            Botao("Resolver", null, classes: "BtnSecundario",
                acao: () => Ir("config", aba))).Com(a => a.Margin = new Thickness(0, 0, 0, 8));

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
        card.PointerEntered += (_, __) => card.BorderBrush = B("Acento");
        card.PointerExited += (_, __) => card.BorderBrush = B("Linha");
        card.PointerReleased += (_, __) => Ir(destino);
        return card;
    }
}

/// <summary>Exibição dos logs de erro enviados pelo indicador pessoal do ONRIPS.</summary>
public sealed class LogsView : PaginaBase
{
    private readonly ComboBox _arquivos = new() { MinWidth = 280, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ListBox _lista;
    private readonly TextBlock _info = Texto("", 13, "Mudo");
    private readonly ContentControl _vazio = new();
    private List<string> _caminhos = new();

    private static readonly (double, double)[] Cols =
    {
        (2, 0), (0.8, 0), (1.6, 0), (1, 0)
    };

    public override string Titulo => "Logs do indicador pessoal";
    public override string Subtitulo => "Documentos (CPF/CNPJ) recusados pelo serviço do ONRIPS, por dia de processamento.";

    public LogsView()
    {
        _lista = Lista<ErroLog>(e => Linha(e));
        _arquivos.SelectionChanged += (_, __) => Analisar();

        var filtros = new AdaptiveGrid { MinColumnWidth = 280, MaxColumns = 2 };
        filtros.Children.Add(Campo("Dia do log", _arquivos));
        var acoes = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
        acoes.Children.Add(Botao("Importar logs do ONRIPS", "\uE895", acao: Importar)
            .Com(b => b.Margin = new Thickness(0, 0, 8, 0)));
        acoes.Children.Add(Botao("Abrir pasta", "\uE838", classes: "BtnSecundario",
            acao: () => Shell.MostrarNaPasta(AppPaths.LogsIndicador)));
        filtros.Children.Add(acoes);

        var cab = CabecalhoTabela(("Tipo de erro", 2, 0), ("Documento", 0.8, 0), ("Número", 1.6, 0), ("Data do log", 1, 0));
        var painel = new DockPanel();
        var topo = Pilha(0, Cartao(Pilha(12, filtros, _info), 22), cab.Com(c => c.Margin = new Thickness(8, 18, 8, 8)));
        DockPanel.SetDock(topo, Dock.Top);
        painel.Children.Add(topo);

        var miolo = new DockPanel();
        DockPanel.SetDock(_vazio, Dock.Top);
        miolo.Children.Add(_vazio);
        miolo.Children.Add(_lista);
        painel.Children.Add(Cartao(miolo, 12));
        Content = painel;
    }

    private Control Linha(ErroLog e)
    {
        var l = Ui.Linha(Cols);
        var erro = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        erro.Children.Add(Icone("\uE783", 16, "Perigo"));
        erro.Children.Add(Texto(e.Erro, 14, "Tx", false).Com(x => x.VerticalAlignment = VerticalAlignment.Center));
        l.Children.Add(erro);
        l.Children.Add(Em(Texto(e.Tipo, 14, "Mudo", false), 1).Com(x => x.VerticalAlignment = VerticalAlignment.Center));
        l.Children.Add(Em(new TextBlock
        {
            Text = e.Documento,
            FontFamily = Mono,
            FontWeight = FontWeight.SemiBold,
            Foreground = B("Tx"),
            VerticalAlignment = VerticalAlignment.Center
        }, 2));
        l.Children.Add(Em(Texto(e.Data, 14, "Mudo", false), 3).Com(x => x.VerticalAlignment = VerticalAlignment.Center));
        return l;
    }

    public override void AoEntrar(object parametro) => Recarregar();

    private void Recarregar()
    {
        _caminhos = LogsIndicador.Arquivos();
        _arquivos.ItemsSource = _caminhos.Select(LogsIndicador.Rotulo).ToList();
        if (_caminhos.Count > 0)
            _arquivos.SelectedIndex = 0;
        else
        {
            _lista.ItemsSource = null;
            _info.Text = "Pasta de origem: " + Cfg.Atual.Pastas.LogsOnrips;
            _vazio.Content = Vazio("\uE9F9", "Nenhum log importado",
                "Clique em “Importar logs do ONRIPS” para trazer os arquivos do serviço.");
        }
    }

    private void Analisar()
    {
        if (_arquivos.SelectedIndex < 0 || _arquivos.SelectedIndex >= _caminhos.Count)
            return;
        var erros = LogsIndicador.Analisar(_caminhos[_arquivos.SelectedIndex]);
        _lista.ItemsSource = erros;
        _info.Text = erros.Count == 0
            ? "Nenhum documento inválido neste dia."
            : $"{erros.Count} documento(s) inválido(s). Corrija o cadastro no indicador pessoal e gere o XML novamente.";
        _vazio.Content = erros.Count == 0
            ? Vazio("\uE73E", "Tudo certo neste dia", "O serviço não apontou documentos inválidos.")
            : null;
    }

    private void Importar() => Tentar(() =>
    {
        Aviso($"{LogsIndicador.Importar()} arquivo(s) de log importado(s).", "Ok");
        Recarregar();
    }, "Logs não importados");
}
