/*
 * Lists the real-estate records and lets the user search, add, edit, delete and export them.
 * Entering the page loads every record off the UI thread into _todos, and Filtrar rebuilds the
 * visible list, the count line and the empty-state message from that list and the search box. Each
 * row's edit button and the "Novo registro" button open JanelaRegistro; after a save the page
 * reloads everything through AoEntrar. Deleting removes the record from _todos and refilters
 * without reading the folder again. Export writes all loaded records, not only the filtered ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ObreTro.Controls;
using ObreTro.Core;
using static ObreTro.Controls.Ui;

namespace ObreTro.Views;

/// <summary>
/// Indicador Real: cadastro dos imóveis (um JSON por registro) e exportação
/// de todos num único arquivo JSON.
/// </summary>
public sealed class IndicadorRealView : PaginaBase
{
    public override string Titulo => "Indicador real";
    public override string Subtitulo => "Cadastro dos imóveis (indicador real) e exportação em JSON.";

    /// <summary>
    /// Bound in Filtrar to the filtered list; each item is drawn by Linha.
    /// </summary>
    private readonly ListBox _lista;
    private readonly TextBox _busca = Caixa("", "Buscar por número ou endereço", false);
    private readonly TextBlock _info = Texto("", 13, "Mudo", false, true);
    /// <summary>
    /// Docked above the list; Filtrar fills it with a placeholder only when no row matches, and
    /// clears it otherwise.
    /// </summary>
    private readonly ContentControl _vazio = new();
    /// <summary>
    /// Every record loaded on entering the page; the search filters this list in memory.
    /// </summary>
    private List<RegistroReal> _todos = new();
    /// <summary>
    /// Weight and width for each of the six columns, shared by the header and every row so they
    /// line up; the last column holds the edit and delete buttons.
    /// </summary>
    private static readonly (double Peso, double Largura)[] Cols =
    {
        (1, 80), (1.4, 0), (1.4, 0), (3, 0), (1.6, 0), (0, 84)
    };

    public IndicadorRealView()
    {
        _lista = Lista<RegistroReal>(Linha);

        var barra = Barra(
            Botao("Novo registro", "\uE710", "Btn", async () => await Editar(null)),
            Botao("Exportar JSON", "\uEDE1", "BtnSecundario", async () => await Exportar()));
        _busca.TextChanged += (_, _) => Filtrar();

        var cab = CabecalhoTabela(("Número", Cols[0].Peso, Cols[0].Largura),
            ("Tipo de registro", Cols[1].Peso, Cols[1].Largura),
            ("Tipo de imóvel", Cols[2].Peso, Cols[2].Largura),
            ("Endereço", Cols[3].Peso, Cols[3].Largura),
            ("Cidade", Cols[4].Peso, Cols[4].Largura), ("", 0, Cols[5].Largura));

        var conteudo = new DockPanel();
        var topo = Pilha(0, barra, Com(Pilha(8, _busca, _info), p => p.Margin = new Thickness(0, 8, 0, 16)));
        DockPanel.SetDock(topo, Dock.Top);
        conteudo.Children.Add(topo);

        var tabela = new DockPanel();
        DockPanel.SetDock(cab, Dock.Top);
        tabela.Children.Add(cab);
        DockPanel.SetDock(_vazio, Dock.Top);
        tabela.Children.Add(_vazio);
        tabela.Children.Add(_lista);
        conteudo.Children.Add(Cartao(tabela, 14));
        Content = conteudo;
    }

    public override async void AoEntrar(object? parametro)
    {
        // The disk read runs on the thread pool, and the await resumes on the UI thread before
        // Filtrar touches the controls.
        _todos = await Task.Run(() => IndicadorReal.Listar());
        Filtrar();
    }

    private void Filtrar()
    {
        // Upper-casing both the query and each address makes the address match case-insensitive.
        string q = (_busca.Text ?? "").Trim().ToUpperInvariant();
        // Only the digits of the query are compared with the record number. For the query "Rua
        // 12", q is "RUA 12" and qd is "12", so a record matches if its address contains "RUA 12"
        // or its number contains "12". A query with no digits never matches on the number.
        string qd = Formatos.Digitos(q);
        var filtrados = _todos.Where(r => q.Length == 0
            || r.Endereco.ToUpperInvariant().Contains(q)
            || (qd.Length > 0 && r.NUMERO_REGISTRO.Contains(qd))).ToList();
        _lista.ItemsSource = filtrados;
        _info.Text = Formatos.Milhar(filtrados.Count) + " de " + Formatos.Milhar(_todos.Count) + " registros";
        // With no records at all the placeholder points to "Novo registro"; with records but no
        // match it suggests another term.
        _vazio.Content = filtrados.Count == 0
            ? Vazio("\uE825", _todos.Count == 0 ? "Nenhum imóvel cadastrado" : "Nada encontrado",
                _todos.Count == 0 ? "Clique em “Novo registro” para cadastrar um imóvel." : "Tente outro termo de busca.")
            : null;
    }

    /// <summary>
    /// Builds one table row. Most cells go through Celula, which shows a dash when the text is
    /// blank.
    /// </summary>
    private Control Linha(RegistroReal r)
    {
        var g = Ui.Linha(Cols);
        g.Children.Add(new TextBlock { Text = r.NUMERO_REGISTRO, FontFamily = Mono, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = B("Acento"), VerticalAlignment = VerticalAlignment.Center });
        g.Children.Add(Celula(r.TipoRegistroTexto, 1, "Tx"));
        g.Children.Add(Celula(r.TipoImovelTexto, 2, "Mudo"));
        g.Children.Add(Celula(r.Endereco, 3, "Tx"));
        // City and location are joined with " · ", skipping blank parts, so a record with only a
        // city shows no separator.
        g.Children.Add(Celula(string.Join(" · ", new[] { r.CidadeTexto, r.LocalizacaoTexto }.Where(x => !string.IsNullOrWhiteSpace(x))), 4, "Mudo"));
        var acoes = new StackPanel { Orientation = Orientation.Horizontal };
        acoes.Children.Add(BotaoIcone("\uE70F", "Editar", async () => await Editar(r), false));
        acoes.Children.Add(BotaoIcone("\uE74D", "Excluir", async () =>
        {
            if (!await Dialogo.Confirmar($"Excluir registro {r.NUMERO_REGISTRO}", "O imóvel será removido do indicador real.", "Excluir", true)) return;
            // The record leaves the in-memory list only when Tentar reports that the file was
            // deleted, so a failed deletion keeps the row visible.
            if (Tentar(() => IndicadorReal.Excluir(r.Arquivo))) { _todos.Remove(r); Filtrar(); Aviso("Registro excluído."); }
        }, true));
        g.Children.Add(Em(acoes, 5));
        return g;
    }

    private static TextBlock Celula(string texto, int coluna, string role)
        => Com(Em(Texto(string.IsNullOrWhiteSpace(texto) ? "—" : texto, 14, role, false, false), coluna), t =>
        {
            t.VerticalAlignment = VerticalAlignment.Center;
            t.Margin = new Thickness(0, 0, 10, 0);
        });

    private async Task Editar(RegistroReal? r)
    {
        var janela = new JanelaRegistro(r);
        // Resultado is set just before the window closes with true, so it is not null here.
        // AoEntrar reloads from disk so that a new record or a replaced duplicate shows up.
        if (await janela.Mostrar()) { Aviso($"Registro {janela.Resultado!.NUMERO_REGISTRO} salvo."); AoEntrar(null); }
    }

    private async Task Exportar()
    {
        // Checks the records loaded in memory, not the current filter.
        if (_todos.Count == 0) { await Dialogo.Info("Nada para exportar", "Cadastre um imóvel primeiro."); return; }
        var destino = await Arquivos.Salvar("Exportar indicador real",
            "indicador-real-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".json", "JSON", "json");
        // Null means the user cancelled the save dialog.
        if (destino == null) return;
        if (Tentar(() => IndicadorReal.ExportarJson(destino, _todos), "JSON não exportado"))
            Aviso(Formatos.Milhar(_todos.Count) + " registro(s) exportado(s) para " + destino + ".");
    }

    // ------------------------------------------------------------------ cadastro

    /// <summary>Inclusão e edição de um registro do indicador real.</summary>
    private sealed class JanelaRegistro : JanelaModal
    {
        public RegistroReal? Resultado { get; private set; }

        /// <summary>
        /// File name of the record being edited, or null for a new one. Salvar uses it to tell a
        /// rename onto an existing file apart from saving the same file again.
        /// </summary>
        private readonly string? _anterior;
        private readonly ComboBox _tipo = Opcoes(IndicadorReal.TiposRegistro);
        private readonly ComboBox _imovel = Opcoes(IndicadorReal.TiposImovel);
        private readonly ComboBox _local = Opcoes(IndicadorReal.Localizacoes);
        private readonly ComboBox _cidade = Opcoes(IndicadorReal.Cidades);
        private readonly TextBox _numero = Caixa("", "Somente números", soNumero: true);
        private readonly TextBox _logradouro = Caixa("", "Rua, avenida, travessa…");
        private readonly TextBox _numLogradouro = Caixa("", "Ex.: 120 ou S/N");
        private readonly TextBox _bairro = Caixa();
        private readonly TextBox _cep = Caixa("", "Somente números", soNumero: true);
        private readonly TextBox _area = Caixa("", "Ex.: 360,00");

        public JanelaRegistro(RegistroReal? r)
            : base(r == null ? "Novo registro" : "Registro " + r.NUMERO_REGISTRO, 720)
        {
            _anterior = r?.Arquivo;
            // A new record starts with preset codes for registration type and location, so those
            // two combos already have a selection.
            r ??= new RegistroReal { REGISTRO_TIPO = "1", LOCALIZACAO = "0" };
            Escolher(_tipo, r.REGISTRO_TIPO);
            Escolher(_imovel, r.TIPO_IMOVEL);
            Escolher(_local, r.LOCALIZACAO);
            Escolher(_cidade, r.CIDADE);
            _numero.Text = r.NUMERO_REGISTRO;
            _logradouro.Text = r.NOME_LOGRADOURO;
            _numLogradouro.Text = r.NUMERO_LOGRADOURO;
            _bairro.Text = r.BAIRRO;
            _cep.Text = r.CEP;
            _area.Text = r.AREA;
            // Set after the text is loaded, so a longer stored CEP is still shown in full.
            _cep.MaxLength = 8;

            var grade = new AdaptiveGrid { MinColumnWidth = 200, MaxColumns = 3 };
            grade.Children.Add(Campo("Tipo de registro", _tipo));
            grade.Children.Add(Campo("Nº do registro", _numero));
            grade.Children.Add(Campo("Tipo de imóvel", _imovel));
            var campoLogradouro = Campo("Logradouro", _logradouro);
            AdaptiveGrid.SetSpan(campoLogradouro, 2);
            grade.Children.Add(campoLogradouro);
            grade.Children.Add(Campo("Número", _numLogradouro));
            grade.Children.Add(Campo("Bairro", _bairro));
            grade.Children.Add(Campo("Cidade", _cidade));
            grade.Children.Add(Campo("Localização", _local));
            grade.Children.Add(Campo("CEP", _cep));
            grade.Children.Add(Campo("Área (m²)", _area));
            Corpo(grade);

            AdicionarBotao("Cancelar", "BtnSecundario", () => Close(false), cancelar: true);
            AdicionarBotao("Salvar", "Btn", async () => await Salvar(), padrao: true);
        }

        private static ComboBox Opcoes(List<Opcao> lista)
            => new() { ItemsSource = lista, HorizontalAlignment = HorizontalAlignment.Stretch };

        /// <summary>
        /// Matches the trimmed stored code against each option's Valor. A null or unknown code
        /// leaves the combo without a selection, and Valor then reads it back as "".
        /// </summary>
        private static void Escolher(ComboBox c, string valor)
            => c.SelectedItem = ((List<Opcao>)c.ItemsSource!).FirstOrDefault(o => o.Valor == (valor ?? "").Trim());

        private static string Valor(ComboBox c) => (c.SelectedItem as Opcao)?.Valor ?? "";

        /// <summary>
        /// Builds a new record from the fields. Number and CEP keep only their digits, and the
        /// free-text fields are trimmed.
        /// </summary>
        private async Task Salvar()
        {
            var r = new RegistroReal
            {
                REGISTRO_TIPO = Valor(_tipo),
                NUMERO_REGISTRO = Formatos.Digitos(_numero.Text ?? ""),
                TIPO_IMOVEL = Valor(_imovel),
                LOCALIZACAO = Valor(_local),
                NOME_LOGRADOURO = (_logradouro.Text ?? "").Trim(),
                NUMERO_LOGRADOURO = (_numLogradouro.Text ?? "").Trim(),
                BAIRRO = (_bairro.Text ?? "").Trim(),
                CIDADE = Valor(_cidade),
                CEP = Formatos.Digitos(_cep.Text ?? ""),
                AREA = (_area.Text ?? "").Trim()
            };

            // outro registro com o mesmo tipo e número seria substituído
            if (r.Arquivo != _anterior && System.IO.File.Exists(System.IO.Path.Combine(AppPaths.IndicadorReal, r.Arquivo))
                && !await Dialogo.Confirmar("Registro já cadastrado",
                    "O registro " + r.NUMERO_REGISTRO + " (" + r.TipoRegistroTexto + ") já existe. Deseja substituir o cadastro?",
                    "Substituir", false))
                return;

            // Any save error is shown and the window stays open with its data, so the user can
            // retry or cancel.
            try
            {
                // The previous file name is passed along with the new record.
                IndicadorReal.Salvar(r, _anterior);
                Resultado = r;
                Close(true);
            }
            catch (Exception ex)
            {
                await Dialogo.Erro("Não foi possível salvar", ex.Message);
            }
        }
    }
}
