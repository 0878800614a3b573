/*
 * Imports a folder from an older installation into this application. It reads the CNS and the
 * selador connection from JSON files, copies the chancela and timbrado images into resources, and
 * copies history, PDF, XML, JSON, log and ZIP batch files into the application folders. Settings
 * are changed in place on Cfg.Atual and persisted by Cfg.Salvar at the end. Every message is both
 * appended to the returned log and reported to the optional progress sink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace ObreTro.Core;

/// <summary>Importa os dados e as configurações de uma instalação do Doc Mark 2.</summary>
public static class MigracaoDocMark2
{
    /// <summary>
    /// Detection only checks whether either of the two subfolders exists; no file inside is
    /// examined.
    /// </summary>
    public static bool PareceDocMark(string pasta) =>
        Directory.Exists(Path.Combine(pasta, "carimbo-digital")) || Directory.Exists(Path.Combine(pasta, "pdf-para-tiff"));

    /// <summary>Copia históricos, arquivos, timbrado, chancela e lê cns.json e o selador.</summary>
    public static List<string> Importar(string pasta, IProgress<string> prog)
    {
        var log = new List<string>();
        // The same text goes to the returned list and, when prog is not null, to the progress
        // reporter.
        void P(string s) { log.Add(s); prog?.Report(s); }
        var cfg = Cfg.Atual;
        // Runs before any copy into the AppPaths folders below.
        AppPaths.Garantir();

        // Returns 0 when the source folder is missing. It copies only files matching the filter in
        // that folder, keeping their names, and counts only the copies that succeed. A failing
        // file is logged and skipped without stopping the rest.
        int Copiar(string origem, string destino, string filtro)
        {
            if (!Directory.Exists(origem)) return 0; int n = 0;
            foreach (var f in Directory.EnumerateFiles(origem, filtro))
            {
                try
                {
                    Shell.CopiarPreservandoData(f, Path.Combine(destino, Path.GetFileName(f))); n++;
                }
                catch (Exception ex) { P("Não foi possível copiar " + Path.GetFileName(f) + ": " + ex.Message); }
            }
            return n;
        }

        // CNS
        var cnsJson = Path.Combine(pasta, "carimbo-digital", "cns.json");
        // Any read or parse error yields one log line and leaves the configured CNS untouched.
        try
        {
            if (File.Exists(cnsJson))
            {
                var raiz = JsonNode.Parse(File.ReadAllText(cnsJson));
                var cns = raiz?["cns"]?.ToString();
                // A blank or whitespace CNS is ignored. Otherwise the value passes through
                // Formatos.Digitos before being stored.
                if (!string.IsNullOrWhiteSpace(cns))
                { cfg.Serventia.Cns = Formatos.Digitos(cns); P("CNS importado: " + cfg.Serventia.Cns); }
            }
        }
        catch { P("Não foi possível ler o cns.json."); }

        // chancela
        var assinatura = Path.Combine(pasta, "chancela", "config", "chancela.png");
        var lateral = Path.Combine(pasta, "chancela", "config", "chancela-2.png");
        // Existing resources are overwritten. These copies are outside any try, so an exception
        // here leaves Importar before the later steps and Cfg.Salvar.
        if (File.Exists(assinatura)) { File.Copy(assinatura, AppPaths.Recurso("assinatura.png"), true); cfg.Chancela.Assinatura.Arquivo = "assinatura.png"; cfg.Chancela.Assinatura.Ativa = true; P("Imagem da chancela importada."); }
        if (File.Exists(lateral)) { File.Copy(lateral, AppPaths.Recurso("chancela-lateral.png"), true); cfg.Chancela.Lateral.Arquivo = "chancela-lateral.png"; cfg.Chancela.Lateral.Ativa = true; P("Imagem lateral da chancela importada."); }

        // timbrado
        var timbrado = Path.Combine(pasta, "pdf-para-tiff", "images", "timbrado.png");
        if (File.Exists(timbrado)) { File.Copy(timbrado, AppPaths.Recurso("timbrado.png"), true); cfg.Certidao.TimbradoArquivo = "timbrado.png"; P("Timbrado importado."); }

        // selador
        var conexao = Path.Combine(pasta, "pdf-para-tiff", "conexao_selador.json");
        try
        {
            if (File.Exists(conexao))
            {
                var raiz = JsonNode.Parse(File.ReadAllText(conexao));
                // Each key keeps the current setting when it is absent or null in the JSON.
                cfg.Selador.UrlBase = raiz?["url_base"]?.ToString() ?? cfg.Selador.UrlBase;
                cfg.Selador.Porta = raiz?["porta"]?.ToString() ?? cfg.Selador.Porta;
                cfg.Selador.Usuario = raiz?["usuario"]?.ToString() ?? cfg.Selador.Usuario;
                var senha = raiz?["senha"]?.ToString();
                // An empty password is ignored. A non-empty one is stored and saved locally right
                // away, separately from the Cfg.Salvar call at the end.
                if (!string.IsNullOrEmpty(senha)) { Cfg.SenhaSelador = senha; Cfg.SalvarLocal(); }
                P("Conexão do selador importada.");
            }
        }
        catch { P("Não foi possível ler o conexao_selador.json."); }

        // The pattern "*.tif*" matches both .tif and .tiff files.
        P($"{Copiar(Path.Combine(pasta, "pdf-para-tiff", "historico"), AppPaths.Historico, "*.tif*")} TIFFs do histórico importados.");
        P($"{Copiar(Path.Combine(pasta, "pdf-para-tiff", "pdf-viw"), AppPaths.PdfStore, "*.pdf")} PDFs de matrícula importados.");
        P($"{Copiar(Path.Combine(pasta, "pdf-para-tiff", "historico-indicador"), AppPaths.IndicadorXmlHistorico, "*.xml")} XMLs do indicador pessoal importados.");
        // The current indicator XMLs are copied, but their count is discarded and no message is
        // logged.
        Copiar(Path.Combine(pasta, "pdf-para-tiff", "indicador-pessoal"), AppPaths.IndicadorXmlAtual, "*.xml");
        P($"{Copiar(Path.Combine(pasta, "indicador-pessoal", "matriculas"), AppPaths.IndicadorPessoal, "*.json")} matrículas do indicador pessoal importadas.");
        P($"{Copiar(Path.Combine(pasta, "indicador-pessoal", "logs"), AppPaths.LogsIndicador, "*.txt")} logs do indicador importados.");
        P($"{Copiar(Path.Combine(pasta, "indicador-real", "indicador"), AppPaths.IndicadorReal, "*.json")} registros do indicador real importados.");

        // lotes em ZIP
        var lotes = Copiar(Path.Combine(pasta, "carimbo-digital", "arquivos"), Lote.Pasta(ModoLote.Carimbo), "arquivos_*.zip")
                  + Copiar(Path.Combine(pasta, "chancela", "arquivos"), Lote.Pasta(ModoLote.Chancela), "arquivos_*.zip")
                  + Copiar(Path.Combine(pasta, "pdf-para-tiff", "arquivos"), Lote.Pasta(ModoLote.Conversao), "arquivos_*.zip");
        // The total adds up the arquivos_*.zip files copied for the carimbo, chancela and
        // conversão batch folders.
        P(lotes + " lotes (ZIP) importados.");

        // Persists all the settings changed above; it is reached only if no earlier step threw.
        Cfg.Salvar();
        P("Importação concluída.");
        return log;
    }
}
