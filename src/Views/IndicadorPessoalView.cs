/*
 * Builds a page that lists owners grouped by registration, filters them with a search box, and
 * offers dialogs to create, edit, delete, import, generate and send XML. The constructor lays out
 * a toolbar, the search field, a count line and a table whose header and rows share the Cols
 * column spec. AoEntrar loads the full list on a worker thread into _todos, and Filtrar derives
 * the visible rows, the count text and the empty-state message from it. Each data change either
 * removes the item from _todos and refilters, or reloads through AoEntrar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using ObreTro.Controls;
using ObreTro.Core;
using static ObreTro.Controls.Ui;

namespace ObreTro.Views;

/// <summary>
/// Indicador Pessoal: proprietários por matrícula e geração do
/// XML BANCOLIGHT para o serviço do ONRIPS.
/// </summary>
public sealed class IndicadorPessoalView : PaginaBase
{
    public override string Titulo => "Indicador pessoal";
    public override string Subtitulo => "Proprietários por matrícula e geração do XML (BANCOLIGHT) para o serviço do ONRIPS.";

    private readonly ListBox _lista;
    private readonly TextBox _busca = Caixa("", "Buscar por matrícula, nome ou CPF/CNPJ", false);
    private readonly TextBlock _info = Texto("", 13, "Mudo", false, true);
    private readonly ContentControl _vazio = new();
    /// <summary>
    /// Full unfiltered list, replaced on each AoEntrar; Filtrar only reads it.
    /// </summary>
    private List<MatriculaPessoal> _todos = new();
    /// <summary>
    /// One weight and fixed width per column, used by the header in the constructor and by every
    /// row in Linha so they line up; the fifth column holds the action buttons, with weight 0 and
    /// width 84.
    /// </summary>
    private static readonly (double Peso, double Largura)[] Cols =
    {
        (1, 80), (3, 0), (2, 0), (1.3, 110), (0, 84)
    };

    public IndicadorPessoalView()
    {
        _lista = Lista<MatriculaPessoal>(Linha);

        var barra = Barra(
            Botao("Nova matrícula", "\uE710", "Btn", async () => await Editar(null)),
            Botao("Gerar XML", "\uE8A5", "BtnSecundario", async () => await GerarXml()),
            Botao("Enviar ao ONRIPS", "\uE898", "BtnSecundario", Enviar),
            Botao("Arquivos XML", "\uE890", "BtnSecundario", async () => await new JanelaXml().Mostrar()),
            Botao("Importar XML", "\uE8B5", "BtnSecundario", async () => await Importar()));
        // Refilters on every keystroke against the in-memory _todos, without reloading.
        _busca.TextChanged += (_, _) => Filtrar();

        var cab = CabecalhoTabela(("Matrícula", Cols[0].Peso, Cols[0].Largura),
            ("Proprietário(s)", Cols[1].Peso, Cols[1].Largura),
            ("CPF/CNPJ", Cols[2].Peso, Cols[2].Largura),
            ("Atualização", Cols[3].Peso, Cols[3].Largura), ("", 0, Cols[4].Largura));

        var conteudo = new DockPanel();
        var topo = Pilha(0, barra, Com(Pilha(8, _busca, _info), p => p.Margin = new Avalonia.Thickness(0, 8, 0, 16)));
        DockPanel.SetDock(topo, Avalonia.Controls.Dock.Top);
        conteudo.Children.Add(topo);

        var tabela = new DockPanel();
        DockPanel.SetDock(cab, Avalonia.Controls.Dock.Top);
        tabela.Children.Add(cab);
        // Docked under the header so the empty-state message appears there; Filtrar sets its
        // content to null whenever there are matches.
        DockPanel.SetDock(_vazio, Avalonia.Controls.Dock.Top);
        tabela.Children.Add(_vazio);
        tabela.Children.Add(_lista);
        conteudo.Children.Add(Cartao(tabela, 14));
        Content = conteudo;
    }

    /// <summary>
    /// Declared async void, so Editar and Importar call it without awaiting and the reload
    /// completes after they return.
    /// </summary>
    public override async void AoEntrar(object? parametro)
    {
        _todos = await Task.Run(() => IndicadorPessoal.Listar());
        Filtrar();
    }

    private void Filtrar()
    {
        string q = (_busca.Text ?? "").Trim().ToUpperInvariant();
        string qd = Formatos.Digitos(q);
        // An empty query keeps every item. Otherwise an item matches if its upper-cased names
        // contain q, or, only when qd is non-empty, if its registration or any entry's Cpf
        // contains qd; a null Cpf counts as empty.
        var filtradas = _todos.Where(m => q.Length == 0
            || m.Nomes.ToUpperInvariant().Contains(q)
            || (qd.Length > 0 && (m.Matricula.Contains(qd)
                || m.Entries.Any(e => (e.Cpf ?? "").Contains(qd))))).ToList();
        _lista.ItemsSource = filtradas;
        _info.Text = Formatos.Milhar(filtradas.Count) + " de " + Formatos.Milhar(_todos.Count) + " matrículas";
        // The message tells apart having no records at all from a search with no matches.
        _vazio.Content = filtradas.Count == 0
            ? Vazio("\uE716", _todos.Count == 0 ? "Nenhuma matrícula cadastrada" : "Nada encontrado",
                _todos.Count == 0 ? "Clique em “Nova matrícula” para cadastrar os proprietários." : "Tente outro termo de busca.")
            : null;
    }

    private Control Linha(MatriculaPessoal m)
    {
        var g = Ui.Linha(Cols);
        g.Children.Add(new TextBlock { Text = m.Matricula, FontFamily = Mono, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = B("Acento"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        g.Children.Add(Com(Em(Texto(m.Nomes, 14, "Tx", false, false), 1), t => { t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; t.Margin = new Avalonia.Thickness(0, 0, 10, 0); }));
        g.Children.Add(Com(Em(Texto(m.Documentos, 14, "Mudo", false, false), 2), t => { t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; t.Margin = new Avalonia.Thickness(0, 0, 10, 0); }));
        g.Children.Add(Com(Em(Texto(m.AtualizacaoTexto, 14, "Mudo", false, false), 3), t => t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center));
        var acoes = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        acoes.Children.Add(BotaoIcone("\uE70F", "Editar", async () => await Editar(m), false));
        acoes.Children.Add(BotaoIcone("\uE74D", "Excluir", async () =>
        {
            if (!await Dialogo.Confirmar($"Excluir matrícula {m.Matricula}", "Os proprietários cadastrados nesta matrícula serão removidos do indicador pessoal.", "Excluir", true)) return;
            // The item is removed locally and refiltered only when Tentar reports success, which
            // avoids a full reload.
            if (Tentar(() => IndicadorPessoal.Excluir(m.Matricula), "Não foi possível concluir")) { _todos.Remove(m); Filtrar(); Aviso("Matrícula excluída."); }
        }, true));
        g.Children.Add(Em(acoes, 4));
        return g;
    }

    private async Task Editar(MatriculaPessoal? m)
    {
        var janela = new JanelaMatriculaPessoal(m);
        // Resultado is read only after Mostrar returns true; the whole list is then reloaded to
        // show the saved record.
        if (await janela.Mostrar()) { Aviso($"Matrícula {janela.Resultado!.Matricula} salva."); AoEntrar(null); }
    }

    private async Task GerarXml()
    {
        var janela = new JanelaPeriodo("Gerar XML do indicador pessoal", "Entram no XML as matrículas cadastradas ou alteradas no período.", "Gerar XML");
        // Cancelling the period dialog stops before any XML is generated.
        if (!await janela.Mostrar()) return;
        try
        {
            byte[] xml = IndicadorPessoal.GerarXml(janela.Inicio, janela.Fim, out int qtd);
            // The name carries only the current day, so two generations on the same day get the
            // same name.
            string nome = "indicador-" + DateTime.Now.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) + ".xml";
            // The XML is stored before the optional save-as dialog, so cancelling that dialog
            // still keeps the stored copy.
            IndicadorPessoal.ArmazenarXml(xml, nome);
            var destino = await Arquivos.Salvar("Salvar uma cópia do XML (opcional)", nome, "XML", "xml");
            if (destino != null) System.IO.File.WriteAllBytes(destino, xml);
            await Dialogo.Sucesso("XML gerado", qtd + $" indivíduo(s) no arquivo {nome}. Use “Enviar ao ONRIPS” para copiá-lo à pasta do serviço ({Cfg.Atual.Pastas.SyncIndicador}).");
        }
        catch (Exception ex) { await Dialogo.Erro("XML não gerado", ex.Message); }
    }

    /// <summary>
    /// Errors from EnviarOnrips go through Tentar; a count of 0 means nothing was copied and shows
    /// an info dialog instead of a notice.
    /// </summary>
    private void Enviar() => Tentar(() =>
    {
        int n = IndicadorPessoal.EnviarOnrips();
        if (n == 0) { Dialogo.Info("Nada para enviar", "Gere ou anexe um XML do indicador primeiro."); return; }
        Aviso(n + " XML copiado(s) para " + Cfg.Atual.Pastas.SyncIndicador + ".");
    }, "Não foi possível concluir");

    private async Task Importar()
    {
        var sel = await Arquivos.Abrir("Importar XML do indicador pessoal", "XML BANCOLIGHT", new[] { "*.xml", "*.XML" }, false);
        // Only the first selected file is used; an empty selection returns without changes.
        if (sel.Count == 0) return;
        try
        {
            // The owner count is returned and the registration count comes back through the out
            // parameter; the list is reloaded only when the import succeeds.
            int proprietarios = IndicadorPessoal.ImportarXml(sel[0], out int matriculas);
            await Dialogo.Sucesso("Importação concluída", proprietarios + " proprietário(s) adicionados em " + matriculas + " matrícula(s). Registros repetidos foram ignorados.");
            AoEntrar(null);
        }
        catch (Exception ex) { await Dialogo.Erro("Falha na importação", ex.Message); }
    }
}
