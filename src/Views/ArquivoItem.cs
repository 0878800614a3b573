/*
 * Bindable model for one file entry. Detalhe, Status and Tipo raise PropertyChanged, and Tipo also
 * re-announces the two brushes derived from it so bound status badges recolour. Caminho and Nome
 * raise nothing, so changes to them after binding are not shown.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using ObreTro.Controls;
using ObreTro.Core;
namespace ObreTro.Views
{
    // ======================================================== ITEM DE ARQUIVO
    public sealed class ArquivoItem : INotifyPropertyChanged
    {
        private TipoStatus _tipo;
        private string _detalhe = "";
        private string _status = "Na fila";
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Avisar([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        public string Caminho { get; set; }
        public string Nome { get; set; }
        public string Detalhe { get => _detalhe; set { _detalhe = value; Avisar(nameof(Detalhe)); } }
        public string Status { get => _status; set { _status = value; Avisar(nameof(Status)); } }
        public TipoStatus Tipo
        {
            get => _tipo;
            // The setters notify even when the new value equals the old one.
            set { _tipo = value; Avisar(nameof(Tipo)); Avisar(nameof(StatusFundo)); Avisar(nameof(StatusCor)); }
        }
        /// <summary>
        /// Any Tipo other than the four listed falls back to the neutral keys.
        /// </summary>
        public IBrush StatusFundo => Ui.B(Tipo == TipoStatus.Ok ? "OkSuave" : Tipo == TipoStatus.Erro ? "PerigoSuave" : Tipo == TipoStatus.Processando ? "AcentoSuave" : Tipo == TipoStatus.Aviso ? "AvisoSuave" : "SuperficieAlt");
        public IBrush StatusCor => Ui.B(Tipo == TipoStatus.Ok ? "Ok" : Tipo == TipoStatus.Erro ? "Perigo" : Tipo == TipoStatus.Processando ? "Acento" : Tipo == TipoStatus.Aviso ? "Aviso" : "Mudo");
        public System.Action? Remover { get; set; }
    }
}
