/*
 * Settings classes read and written as JSON: LocalSettings holds per-machine choices, and
 * DocMarkConfig groups the sections of the office configuration. The property initializers supply
 * the defaults. Json.Ler returns a new instance when the file is missing, and keys absent from the
 * JSON keep their initializer values. Positions and widths are in millimetres, as Lote uses them.
 */
using System.Collections.Generic;
using ObreTro.Core;

namespace ObreTro.Models
{
    /// <summary>Configuração deste computador (local.json): nunca vai para a pasta de dados da rede.</summary>
    public sealed class LocalSettings
    {
        public string PastaDados { get; set; } = "";
        public string SeladorSenha { get; set; } = "";
        public string EscreventeId { get; set; } = "";
        public bool VerificarAtualizacoes { get; set; } = true;
        public string VersaoIgnorada { get; set; } = "";
        /// <summary>"claro", "escuro" ou "auto": a escolha vale para este computador.</summary>
        public string Tema { get; set; } = "auto";
    }

    /// <summary>Configuração da serventia (docmark.json, na pasta de dados).</summary>
    public sealed class DocMarkConfig
    {
        public ServentiaCfg Serventia { get; set; } = new();
        public CarimboCfg Carimbo { get; set; } = new();
        public ChancelaCfg Chancela { get; set; } = new();
        public ConversaoCfg Conversao { get; set; } = new();
        public CertidaoCfg Certidao { get; set; } = new();
        public SeladorCfg Selador { get; set; } = new();
        public List<Escrevente> Escreventes { get; set; } = new();
        public PastasCfg Pastas { get; set; } = new();
    }

    public sealed class ServentiaCfg
    {
        public string Nome { get; set; } = "";
        /// <summary>
        /// Carimbo mode refuses to run unless Cfg.CnsValido holds, and Lote passes this value to
        /// Cnm.Calcular.
        /// </summary>
        public string Cns { get; set; } = "";
        public string Cidade { get; set; } = "";
        public string Uf { get; set; } = "MA";
        public string Oficial { get; set; } = "";
    }

    public sealed class CarimboCfg
    {
        /// <summary>
        /// Lote.Marcas passes X and Y as Xmm/Ymm and FonteTamanho as FontePt. The stamped text is
        /// Prefixo followed by the CNM, for example "CNM: " plus the computed number.
        /// </summary>
        public double X { get; set; } = 146;
        public double Y { get; set; } = 2.5;
        public double FonteTamanho { get; set; } = 10;
        public string Prefixo { get; set; } = "CNM: ";
        public bool Negrito { get; set; } = true;
        /// <summary>"todas", "primeira" ou "ultima".</summary>
        public string Paginas { get; set; } = "todas";
    }

    public sealed class ChancelaCfg
    {
        /// <summary>
        /// Assinatura is active by default, and Lote.Validar rejects Chancela mode when its file is
        /// missing. Lateral defaults to inactive, so ImagensChancela skips it until Ativa is set.
        /// </summary>
        public ImagemPosicionada Assinatura { get; set; } = new() { Arquivo = "assinatura.png", X = 190, Y = 2, Largura = 18, Ativa = true };
        public ImagemPosicionada Lateral { get; set; } = new() { Arquivo = "chancela-lateral.png", X = 5, Y = 200, Largura = 10 };
        /// <summary>
        /// NaPagina checks only for "primeira" and "ultima". Any other value, "todas" included,
        /// marks every page.
        /// </summary>
        public string Paginas { get; set; } = "todas";
    }

    public sealed class ConversaoCfg
    {
        /// <summary>
        /// Lote falls back to 200 when Dpi is zero or negative.
        /// </summary>
        public int Dpi { get; set; } = 200;
        /// <summary>"cor" (JPEG) ou "pb" (1 bit).</summary>
        public string ModoPdf { get; set; } = "cor";
        /// <summary>0–255; -1 = automático (Otsu).</summary>
        public int Limiar { get; set; } = -1;
        public bool Pontilhado { get; set; }
        /// <summary>
        /// JpegQualidade is used only when ModoPdf is not exactly "pb"; any other ModoPdf value
        /// produces JPEG pages.
        /// </summary>
        public int JpegQualidade { get; set; } = 85;
    }

    public sealed class CertidaoCfg
    {
        public bool UsarTimbrado { get; set; } = true;
        public string TimbradoArquivo { get; set; } = "timbrado.png";
        public string Orgao { get; set; } = "";
        public string Livro { get; set; } = "";
        public string TabelaPadrao { get; set; } = "2026";
    }

    public sealed class SeladorCfg
    {
        public string UrlBase { get; set; } = "";
        public string Porta { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string ClientId { get; set; } = "selador";
    }

    public sealed class PastasCfg
    {
        public string SyncMatriculas { get; set; } = "";
        public string SyncIndicador { get; set; } = "";
        public string LogsOnrips { get; set; } = "";
    }
}
