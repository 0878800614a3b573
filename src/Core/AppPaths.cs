using System;
using System.IO;

namespace ObreTro.Core
{
    /// <summary>Caminhos centralizados. Raiz fixa por padrão; a pasta de trabalho é ajustável.</summary>
    public static class AppPaths
    {
        /// <summary>Definida no arranque, antes do local.json existir (ver App.OnFrameworkInitializationCompleted).</summary>
        public static string BaseDefinida { get; set; }

        /// <summary>Onde o local.json e, por padrão, a pasta de dados ficam.</summary>
        public static string Base => BaseDefinida
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "EvvoTro", "DocMark");

        /// <summary>Este arquivo NUNCA vai para a rede: aponta para o resto.</summary>
        public static string LocalFile => Path.Combine(Base, "local.json");

        /// <summary>Pasta de dados padrão (modo "mesma pasta do aplicativo").</summary>
        public static string DadosPadrao => Path.Combine(Base, "Dados");

        /// <summary>Pasta de dados em uso: a configurada; se vazia, a mesma pasta do aplicativo.</summary>
        public static string Dados
        {
            get
            {
                // Cfg.Local may still be null before local.json is loaded. In that case the
                // default folder is used.
                string configurada = Cfg.Local?.PastaDados;
                // Trimmed so stray spaces in local.json don't become part of the path.
                if (!string.IsNullOrWhiteSpace(configurada)) return configurada.Trim();
                return DadosPadrao;
            }
        }

        public static string ConfigFile => Path.Combine(Dados, "config", "docmark.json");
        public static string Recursos => Path.Combine(Dados, "config", "recursos");
        public static string Historico => Path.Combine(Dados, "historico");
        public static string PdfStore => Path.Combine(Dados, "pdf");
        public static string Lotes => Path.Combine(Dados, "lotes");
        public static string Certidoes => Path.Combine(Dados, "certidoes");
        public static string IndicadorPessoal => Path.Combine(Dados, "indicador-pessoal", "matriculas");
        public static string IndicadorXmlHistorico => Path.Combine(Dados, "indicador-pessoal", "xml");
        public static string IndicadorXmlAtual => Path.Combine(Dados, "indicador-pessoal", "xml-atual");
        public static string IndicadorReal => Path.Combine(Dados, "indicador-real");
        public static string LogsIndicador => Path.Combine(Dados, "logs-indicador");
        public static string Temp => Path.Combine(Path.GetTempPath(), "ObreTro");

        /// <summary>Subpastas de lote por modo (aditivo não sobrescreve o de transferência).</summary>
        public static string LotesDe(string modo) => Path.Combine(Lotes, modo);

        /// <summary>
        /// An empty name returns "" instead of the Recursos folder itself, so File.Exists on the
        /// result is false.
        /// </summary>
        public static string Recurso(string nome) => string.IsNullOrWhiteSpace(nome) ? "" : Path.Combine(Recursos, nome);

        public static void Garantir()
        {
            // Each folder is created on its own, and failures are swallowed. One folder that can't
            // be created doesn't stop the others, but callers can't assume any of them exists.
            foreach (var d in new[]
            {
                Base, Dados, Path.GetDirectoryName(ConfigFile), Recursos, Historico, PdfStore, Lotes, Certidoes,
                IndicadorPessoal, IndicadorXmlHistorico, IndicadorXmlAtual, IndicadorReal, LogsIndicador, Temp
            })
                try { Directory.CreateDirectory(d); } catch { }
        }
    }
}
