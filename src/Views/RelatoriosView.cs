/*
 * Shows conversion progress. Each time the page is entered, AoEntrar loads the history on a worker
 * thread and derives the converted count, the missing numbers and the highest number. It then
 * rebuilds the stat cards, the ring chart and the missing list. Responsivo runs on Bounds changes
 * and switches between side-by-side cards and a single stacked column. The copy and export actions
 * read the same _lista that AoEntrar fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObreTro.Controls;
using ObreTro.Core;
namespace ObreTro.Views
{
    // ======================================================== RELATÓRIOS
    public sealed class RelatoriosView : PaginaBase
    {
        public override string Titulo => "Relatórios";
        public override string Subtitulo => "Situação da conversão do acervo: matrículas convertidas e faltantes na sequência.";
        /// <summary>
        /// With the default 16 gap, three cards share a row from 632 px wide and two from 416 px;
        /// below that each card takes its own row.
        /// </summary>
        private readonly AdaptiveGrid _stats = new() { MinColumnWidth = 200, MaxColumns = 3 };
        private readonly GraficoRosca _rosca = new();
        private readonly TextBlock _resumo = Ui.Texto("", 14, "Tx", false, true);
        private readonly TextBlock _qtd = Ui.Texto("", 13, "Mudo", false, true);
        private readonly ListBox _faltantes;
        private readonly Control _cartaoGrafico, _cartaoLista;
        /// <summary>
        /// Holds the missing numbers from the latest entry; it stays empty until AoEntrar finishes,
        /// and copy and export do nothing while it is empty.
        /// </summary>
        private List<long> _lista = new();
        private readonly Grid _layout = new() { ColumnDefinitions = new ColumnDefinitions("*,*"), RowDefinitions = new RowDefinitions("Auto,*") };
        public RelatoriosView()
        {
            _faltantes = Ui.Lista<string>(s => new TextBlock { Text = s, Margin = new Thickness(10, 7), FontFamily = Ui.Mono, Foreground = Ui.B("Perigo"), FontWeight = FontWeight.SemiBold });
            var legenda = Ui.Pilha(8, Legenda("Ok", "Convertidas"), Legenda("PerigoSuave", "Faltantes"));
            var grade = new Grid();
            grade.Children.Add(Ui.Pilha(18, Ui.Com(_rosca, r => r.HorizontalAlignment = HorizontalAlignment.Center), Ui.Com(legenda, l => l.HorizontalAlignment = HorizontalAlignment.Center), Ui.Com(_resumo, t => t.TextAlignment = Avalonia.Media.TextAlignment.Center)));

            _cartaoGrafico = Ui.Cartao(Ui.Pilha(0, Ui.Cabecalho("\uE9D2", "Gráfico de conversão", "Considera a sequência de 1 até a maior matrícula convertida."), grade), 22);
            var acoes = new StackPanel { Orientation = Orientation.Horizontal };
            // Copies one formatted number per line and does nothing while the list is empty.
            acoes.Children.Add(Ui.BotaoIcone("\uE8C8", "Copiar lista", async () => { if (_lista.Count == 0) return; await Arquivos.CopiarTexto(string.Join(Environment.NewLine, _lista.Select(Formatos.Mat8))); Aviso("Lista copiada."); }));
            acoes.Children.Add(Ui.Com(Ui.Botao("Exportar Excel", "\uEDE1", "Btn", async () => await Exportar()), b => b.Margin = new Thickness(8, 0, 0, 0)));
            var conteudoLista = new DockPanel();
            var cabecalho = Ui.Pilha(0, Ui.Cabecalho("\uE7BA", "Matrículas faltantes", null, acoes), Ui.Com(_qtd, t => t.Margin = new Thickness(0, -8, 0, 10)));
            DockPanel.SetDock(cabecalho, Dock.Top); conteudoLista.Children.Add(cabecalho);
            _faltantes.MinHeight = 200; conteudoLista.Children.Add(_faltantes);
            _cartaoLista = Ui.Cartao(conteudoLista, 22);

            Grid.SetColumnSpan(_stats, 2);
            _layout.Children.Add(_stats);
            Grid.SetRow(_cartaoGrafico, 1); Grid.SetRow(_cartaoLista, 1);
            _layout.Children.Add(_cartaoGrafico); _layout.Children.Add(_cartaoLista);
            _stats.Margin = new Thickness(0, 0, 0, 20);
            // Every size change re-runs the responsive layout.
            PropertyChanged += (s, e) => { if (e.Property == BoundsProperty) Responsivo(); };
            Content = _layout;
        }
        private void Responsivo()
        {
            var l = Bounds.Width; if (l <= 0) return;
            // Below 900 px the second column collapses to zero width and the list card moves to a
            // third row under the chart. At 900 px or more the third row is removed and the list
            // returns beside the chart.
            bool unica = l < 900;
            _layout.ColumnDefinitions[1].Width = unica ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            if (unica)
            {
                // The count check makes sure repeated narrow resizes add only one extra row.
                if (_layout.RowDefinitions.Count < 3) _layout.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
                _layout.RowDefinitions[1].Height = GridLength.Auto;
                Grid.SetColumn(_cartaoLista, 0); Grid.SetRow(_cartaoLista, 2); _cartaoLista.Margin = new Thickness(0, 20, 0, 0); _cartaoGrafico.Margin = new Thickness(0);
            }
            else
            {
                if (_layout.RowDefinitions.Count > 2) _layout.RowDefinitions.RemoveAt(2);
                _layout.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                Grid.SetColumn(_cartaoLista, 1); Grid.SetRow(_cartaoLista, 1); _cartaoLista.Margin = new Thickness(10, 0, 0, 0);
                _cartaoGrafico.Margin = new Thickness(0, 0, 10, 0);
            }
        }
        private static Control Legenda(string cor, string texto)
        {
            var l = new StackPanel { Orientation = Orientation.Horizontal };
            l.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = Ui.B(cor), Margin = new Thickness(0, 0, 8, 0) });
            l.Children.Add(Ui.Texto(texto, 13, "Mudo", false, true));
            return l;
        }
        public override async void AoEntrar(object? parametro)
        {
            _qtd.Text = "Calculando…";
            // Reading the history and finding the gaps both happen inside Task.Run; the controls
            // are updated only after the await.
            var (convertidas, lista, maior) = await Task.Run(() => { var reg = Historico.Listar(); var faltantes = Historico.Faltantes(reg.Select(x => x.Numero), out var mx); return (reg.Count, faltantes, mx); });
            _lista = lista;
            // The converted count is capped at the highest number so the rate never exceeds 100%.
            // For example, 950 records with a highest number of 1000 give 95%, and a highest
            // number of 0 gives 0.
            double taxa = maior > 0 ? (double)Math.Min(convertidas, maior) / maior : 0;
            // The cards are cleared first because AoEntrar runs on every visit and would otherwise
            // stack duplicates.
            _stats.Children.Clear();
            _stats.Children.Add(Ui.Estatistica("\uE73E", Formatos.Milhar(convertidas), "Matrículas convertidas", "Ok"));
            _stats.Children.Add(Ui.Estatistica("\uE7BA", Formatos.Milhar(_lista.Count), "Matrículas faltantes", "Perigo"));
            _stats.Children.Add(Ui.Estatistica("\uE9D2", (taxa * 100).ToString("0.#") + "%", "Taxa de conversão", "Acento"));
            // The ring gets the same capped count, so it shows full only when the converted count
            // reaches the highest number.
            _rosca.Definir(Math.Min(convertidas, maior), maior);
            _resumo.Text = maior == 0 ? "Nenhuma matrícula convertida ainda." : Formatos.Milhar(convertidas) + " de " + Formatos.Milhar(maior) + " matrículas da sequência já estão no histórico.";
            _faltantes.ItemsSource = _lista.Select(Formatos.Mat8).ToList();
            _qtd.Text = _lista.Count == 0 ? "Nenhuma matrícula faltante." : Formatos.Milhar(_lista.Count) + " registros";
        }
        private async Task Exportar()
        {
            if (_lista.Count == 0) { Aviso("Não há matrículas faltantes para exportar.", "Acento"); return; }
            var caminho = await Arquivos.Salvar("Exportar faltantes", "matriculas_faltantes_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx", "Planilha do Excel", "xlsx");
            // A null path ends the export without writing anything.
            if (caminho == null) return;
            // Saving, the notice and opening the folder all run inside Tentar, so a failure at any
            // step shows an error dialog and skips the steps after it.
            Tentar(() => { Xlsx.Salvar(caminho, "Faltantes", new[] { "Matrícula Nº" }, _lista.Select(n => new[] { Formatos.Mat8(n) })); Aviso("Planilha exportada."); Shell.MostrarNaPasta(caminho); });
        }
    }
}
