/*
 * Base for pages. Subclasses supply Titulo and may override Subtitulo and AoEntrar. The static
 * helpers forward notices and navigation to the main window and do nothing when no instance
 * exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObreTro.Controls;
using ObreTro.Core;
namespace ObreTro.Views
{
    // ============================================================== PÁGINA BASE
    public abstract class PaginaBase : UserControl, IPagina
    {
        public abstract string Titulo { get; }
        public virtual string Subtitulo => "";
        public virtual void AoEntrar(object? parametro) { }
        protected static void Aviso(string msg, string tipo = "Ok") => MainWindow.Instancia?.Aviso(msg, tipo);
        protected static void Ir(string chave, object? p = null) => MainWindow.Instancia?.Navegar(chave, p);
        /// <summary>
        /// Runs the action; on any exception it shows the message in an error dialog and returns
        /// false instead of rethrowing.
        /// </summary>
        protected static bool Tentar(System.Action a, string tituloErro = "Não foi possível concluir") { try { a(); return true; } catch (Exception ex) { Dialogo.Erro(tituloErro, ex.Message); return false; } }
    }
}
