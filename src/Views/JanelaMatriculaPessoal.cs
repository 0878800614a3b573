/*
 * A modal dialog edits one personal-registry matrícula and its chain of owners. The constructor
 * builds one panel per owner, and each panel's inputs are recorded in a list. Salvar reads that
 * list back into a brand-new MatriculaPessoal and checks the documents of named owners. When
 * creating, it asks before replacing an existing number. It then saves and closes with true,
 * setting Resultado only after a successful save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ObreTro.Controls;
using ObreTro.Core;

namespace ObreTro.Views;

// ----------------------------------------------------------------------------
// Matrícula da base do Registro Pessoal (Indicador Pessoal).
// Matrícula + proprietários da cadeia registral (nome, CPF/CNPJ, tipo de ato,
// data AV/R, data da venda).
// ----------------------------------------------------------------------------

public sealed class JanelaMatriculaPessoal : JanelaModal
{
    public MatriculaPessoal? Resultado { get; private set; }

    /// <summary>
    /// True when the dialog was opened with null. It makes the key editable and enables the
    /// overwrite check in Salvar.
    /// </summary>
    private readonly bool _novo;
    private readonly TextBox _mat = Ui.Caixa("", "Número da matrícula", soNumero: true);
    private readonly StackPanel _props = new StackPanel();
    /// <summary>
    /// Kept in the same order as _props.Children. Salvar builds the owners only from this list, so
    /// adding or removing a row must update both.
    /// </summary>
    private readonly List<LinhaProp> _linhas = new List<LinhaProp>();

    private sealed class LinhaProp
    {
        public TextBox Nome = null!, Doc = null!, Ato = null!;
        public CalendarDatePicker Avr = null!, Venda = null!;
        public Border Painel = null!;
    }

    public JanelaMatriculaPessoal(MatriculaPessoal? m)
        : base(m == null ? "Nova matrícula" : "Matrícula " + m.Matricula, 760)
    {
        _novo = m == null;
        _mat.Text = m?.Matricula ?? "";
        _mat.IsReadOnly = !_novo; // a chave não é editável

        // A new record starts with one blank owner. An existing record shows its stored entries as
        // they are.
        var entradas = m?.Entries ?? new List<Proprietario> { new Proprietario() };
        foreach (var p in entradas) AdicionarLinha(p);

        var pilha = Ui.Pilha(16,
            Ui.Com(Ui.Campo("Nº da matrícula", _mat), c =>
            {
                c.MaxWidth = 260;
                c.HorizontalAlignment = HorizontalAlignment.Left;
            }),
            _props,
            Ui.Com(Ui.Botao("Adicionar proprietário", "\uE710", "BtnSecundario",
                () => AdicionarLinha(new Proprietario())),
                b => b.HorizontalAlignment = HorizontalAlignment.Left));

        var scroll = new ScrollViewer
        {
            Content = pilha,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        scroll.MaxHeight = 560;
        Corpo(scroll);

        AdicionarBotao("Cancelar", "BtnSecundario", () => Close(false), cancelar: false);
        AdicionarBotao("Salvar", "Btn", async () => await Salvar());
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form. Null, empty or any other format yields null, so the
    /// picker starts with no date.
    /// </summary>
    private static DateTime? Data(string? iso) =>
        DateTime.TryParseExact(iso ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    private void AdicionarLinha(Proprietario p)
    {
        var nome = Ui.Caixa(p.Nome, "Nome completo");
        var doc = Ui.Caixa(p.Cpf, "Somente números", soNumero: true);
        var ato = Ui.Caixa(p.TipoAto, "Ex.: COMPRA E VENDA");
        var avr = Ui.Data(Data(p.DataAvr));
        var venda = Ui.Data(Data(p.DataVenda));

        var linha = new LinhaProp { Nome = nome, Doc = doc, Ato = ato, Avr = avr, Venda = venda };

        // With up to three columns, the name field spans two of them.
        var grade = new AdaptiveGrid { MinColumnWidth = 200, MaxColumns = 3 };
        var campoNome = Ui.Campo("Nome", nome);
        AdaptiveGrid.SetSpan(campoNome, 2);
        grade.Children.Add(campoNome);
        grade.Children.Add(Ui.Campo("CPF/CNPJ", doc));
        grade.Children.Add(Ui.Campo("Tipo de ato", ato));
        grade.Children.Add(Ui.Campo("Data AV/R", avr));
        grade.Children.Add(Ui.Campo("Data da venda", venda));

        // título + remover
        var topo = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        topo.Children.Add(Ui.Texto("Proprietário", 14, "Acento", bold: true, center: true));
        var remover = Ui.BotaoIcone("\uE74D", "Remover proprietário",
            () =>
            {
                // The last remaining owner panel cannot be removed; the click is ignored.
                if (_linhas.Count <= 1) return;
                _linhas.Remove(linha);
                _props.Children.Remove(linha.Painel);
            });
        remover.HorizontalAlignment = HorizontalAlignment.Right;
        topo.Children.Add(remover);

        var painel = new Border
        {
            Background = Ui.B("SuperficieAlt"),
            BorderBrush = Ui.B("Linha"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12),
            Child = Ui.Pilha(0, topo, grade)
        };

        // The remove handler captured linha before the panel existed, so the panel reference is
        // filled in here for it to find later.
        linha.Painel = painel;
        _linhas.Add(linha);
        _props.Children.Add(painel);
    }

    private async System.Threading.Tasks.Task Salvar()
    {
        // Only digits are kept from the number, and the result may be empty.
        var mat = new MatriculaPessoal { Matricula = Formatos.Digitos(_mat.Text) };

        foreach (var l in _linhas)
        {
            mat.Entries.Add(new Proprietario
            {
                Nome = l.Nome.Text ?? "",
                Cpf = l.Doc.Text ?? "",
                TipoAto = l.Ato.Text ?? "",
                DataAvr = l.Avr.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                DataVenda = l.Venda.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""
            });
        }

        // documento numérico
        foreach (var x in mat.Entries.Where(e => !string.IsNullOrWhiteSpace(e.Nome)))
        {
            // Rows with a blank name skip this check and are saved as typed. For the others, the
            // document is reduced to digits and must have 11 or 14; for example, 123.456.789-09
            // gives 11 and passes. The first failure shows an error and stops without saving.
            var d = Formatos.Digitos(x.Cpf);
            if (d.Length != 11 && d.Length != 14)
            {
                await Dialogo.Erro("CPF/CNPJ inválido",
                    "O documento de " + x.Nome + " precisa ter 11 (CPF) ou 14 (CNPJ) dígitos.");
                return;
            }
        }

        // Runs only for a new, non-empty number that already exists. Declining returns and leaves
        // the dialog open for edits.
        if (_novo && mat.Matricula.Length > 0 && IndicadorPessoal.Existe(mat.Matricula)
            && !await Dialogo.Confirmar("Matrícula já cadastrada",
                "A matrícula " + mat.Matricula + " já existe. Deseja substituir o cadastro?",
                "Substituir", false))
        {
            return;
        }

        // If saving throws, the message is shown, and the dialog stays open with Resultado
        // unchanged.
        try
        {
            IndicadorPessoal.Salvar(mat);
            Resultado = mat;
            Close(true);
        }
        catch (Exception ex)
        {
            await Dialogo.Erro("Não foi possível salvar", ex.Message);
        }
    }
}
