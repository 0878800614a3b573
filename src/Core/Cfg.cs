/*
 * Loads the two configuration sources: the local settings first, since AppPaths.Dados and
 * ConfigFile depend on Local.PastaDados, and then the shared config from that data folder. Salvar
 * writes the shared config and raises Alterada, while SalvarLocal writes only the local file and
 * raises nothing. SenhaSelador passes the password through Dpapi in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObreTro.Models;

namespace ObreTro.Core
{
    /// <summary>Acesso à configuração. Duas fontes: local (deste equipamento) e da rede.</summary>
    public static class Cfg
    {
        public static LocalSettings Local { get; private set; } = new LocalSettings();
        public static DocMarkConfig Atual { get; private set; } = new DocMarkConfig();
        public static event Action Alterada;

        public static void Carregar()
        {
            try { Directory.CreateDirectory(AppPaths.Base); } catch { }
            // Must run before Garantir and the ConfigFile read, or both would use the default data
            // folder.
            Local = Json.Ler<LocalSettings>(AppPaths.LocalFile);
            AppPaths.Garantir();
            Atual = Json.Ler<DocMarkConfig>(AppPaths.ConfigFile);
            // A file without the list gets an empty one, so EscreventeAtual and callers can use it
            // directly.
            Atual.Escreventes ??= new List<Escrevente>();
        }

        public static void SalvarLocal() => Json.Gravar(AppPaths.LocalFile, Local);

        public static void Salvar()
        {
            Json.Gravar(AppPaths.ConfigFile, Atual);
            Alterada?.Invoke();
        }

        public static string SenhaSelador
        {
            get => Dpapi.Desproteger(Local.SeladorSenha);
            set => Local.SeladorSenha = Dpapi.Proteger(value ?? "");
        }

        /// <summary>Quem está logado neste equipamento (o selo vai para esse nome).</summary>
        public static Escrevente EscreventeAtual
        {
            get
            {
                var lista = Atual.Escreventes;
                if (lista == null || lista.Count == 0) return null;
                // An Id that is not found falls back to the first clerk, not null.
                return lista.Find(e => e.Id == Local.EscreventeId) ?? lista[0];
            }
        }

        public static bool CnsValido => Formatos.Digitos(Atual.Serventia.Cns).Length == 6;
    }
}
