/*
 * Wraps the Avalonia storage pickers and clipboard of the window that JanelaModal.Dono returns,
 * and turns picked items into local file-system paths. With no such window each method returns at
 * once: Abrir gives an empty list, Salvar and Pasta give null, and CopiarTexto does nothing.
 */
using Avalonia.Platform.Storage;

namespace ObreTro.Controls;

/// <summary>Escolha de arquivos e pastas e área de transferência, pela janela aberta.
/// Devolve caminhos locais; cancelar devolve lista vazia ou null.</summary>
public static class Arquivos
{
    public static async Task<List<string>> Abrir(string titulo, string nomeFiltro, string[] padroes, bool multiplos)
    {
        var janela = JanelaModal.Dono;
        if (janela == null) return new List<string>();
        // A single filter is built from nomeFiltro and padroes. A cancelled picker yields no
        // items, so the result is an empty list.
        var itens = await janela.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = titulo,
            AllowMultiple = multiplos,
            FileTypeFilter = new[] { new FilePickerFileType(nomeFiltro) { Patterns = padroes } }
        });
        // Items that have no local path are dropped, so the list can be shorter than the
        // selection.
        return itens.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList();
    }

    public static async Task<string?> Salvar(string titulo, string nomeSugerido, string nomeTipo, string extensao)
    {
        var janela = JanelaModal.Dono;
        if (janela == null) return null;
        // The only file type is "*." + extensao, so extensao is passed without a dot; for example,
        // "csv" gives "*.csv".
        var arq = await janela.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titulo,
            SuggestedFileName = nomeSugerido,
            DefaultExtension = extensao,
            ShowOverwritePrompt = true,
            FileTypeChoices = new[] { new FilePickerFileType(nomeTipo) { Patterns = new[] { "*." + extensao } } }
        });
        return arq?.TryGetLocalPath();
    }

    public static async Task<string?> Pasta(string titulo, string? inicial = null)
    {
        var janela = JanelaModal.Dono;
        if (janela == null) return null;
        var opcoes = new FolderPickerOpenOptions { Title = titulo, AllowMultiple = false };
        // The start folder is suggested only when the path exists.
        if (!string.IsNullOrWhiteSpace(inicial) && Directory.Exists(inicial))
            opcoes.SuggestedStartLocation = await janela.StorageProvider.TryGetFolderFromPathAsync(inicial);
        var pastas = await janela.StorageProvider.OpenFolderPickerAsync(opcoes);
        return pastas.Count > 0 ? pastas[0].TryGetLocalPath() : null;
    }

    public static async Task CopiarTexto(string texto)
    {
        var area = JanelaModal.Dono?.Clipboard;
        if (area != null) await area.SetTextAsync(texto);
    }
}
