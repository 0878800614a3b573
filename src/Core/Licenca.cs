using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ObreTro.Core
{
    // Licenciamento do EvvoTro DocMark.
    //
    // 1) CHAVE (DMK-XXXXX-XXXXX-XXXXX-XXXXX). 20 caracteres, SEM informação de
    //    prazo. Quem digita é sempre o cliente.
    //    Carrega o prefixo "DMK" e um caractere de conferência: chave de outro
    //    produto da EvvoTro não passa.
    //
    // 2) LICENÇA. Emitida pelo servidor: máquina + prazo + qual programa.
    //    É um texto ASSINADO com a chave privada da EvvoTro e guardado dentro do app.
    //    Validade e nome do programa saem SÓ desse texto, nunca do que o cliente
    //    digitou, e ela só vale se for deste software e deste PC.
    //
    // 3) TRAVA POR COMPUTADOR (está na LICENÇA): licença levada para outro PC não
    //    passa, porque o id da máquina é outro. Relógio voltado para trás é
    //    percebido pelo último uso guardado.
    //
    // Conferência offline. A entrada na internet é só: ativar (primeira vez, com a
    // chave), desativar, e revalidar por cima do que já está guardado. Quem diz
    // "desativado" é o SERVIDOR: resposta dele, não queda de rede.
    public static class Licenca
    {
        /// <summary>Nome deste software dentro da licença.</summary>
        public const string Software = "docmark";

        /// <summary>
        /// Keys must start with these three letters. A key starting with three other letters is
        /// reported as belonging to another product.
        /// </summary>
        public const string Prefixo = "DMK";

        // DOCMARK_ATIVACAO_URL aponta o servidor de ativação para outro endereço (ex.: o substituto local em stubs/).
        public static readonly string UrlBase = Environment.GetEnvironmentVariable("DOCMARK_ATIVACAO_URL") ?? "https://ativacao.example/ativacao/public";

        private const string ChavePublicaPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEukxMWBDvjv2XMe4246M7My2Q6yfY\n68u5yst3SzaBQgdwEk3ohyf8ioqGm7+jVQtxCjoHKmiutk3DCtKa569PWA==\n-----END PUBLIC KEY-----";

        /// <summary>
        /// The machine id is computed once and then reused for the life of the process.
        /// </summary>
        private static string _maquina;

        private static HttpClient CriarHttp()
        {
            // 15-second timeout. A timeout surfaces as TaskCanceledException, which Post treats as
            // no connection.
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("EvvoTro-docmark/" + Atualizador.Texto(Atualizador.Atual));
            return c;
        }

        /// <summary>A licença VÁLIDA deste computador (ou null, quando não tem ou
        /// não é deste computador). É o que o resto do app consulta.</summary>
        public static DadosLicenca Atual { get; private set; }

        /// <summary>Quando a licença deste computador muda (entrou, saiu, trocou).</summary>
        public static event Action Alterada;

        // =================================================================
        // CHAVE DO COMPUTADOR (guardada à parte)
        // =================================================================

        private static string Arquivo => Path.Combine(AppPaths.Base, "licenca.json");

        /// <summary>
        /// What is stored on disk: the typed key, the signed token, and the last use in UTC as ISO
        /// text ending in Z.
        /// </summary>
        private sealed class Guardada
        {
            [JsonPropertyName("chave")] public string Chave { get; set; } = "";
            [JsonPropertyName("licenca")] public string Token { get; set; } = "";
            [JsonPropertyName("ultimo_uso")] public string UltimoUso { get; set; } = "";
        }

        private static Guardada Ler()
        {
            try
            {
                if (!File.Exists(Arquivo)) return null;
                return JsonSerializer.Deserialize<Guardada>(File.ReadAllText(Arquivo));
            }
            catch { return null; }
        }

        private static void Gravar(Guardada g)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
            string tmp = Arquivo + ".tmp";
            // Written to a temporary file and then moved over the old one, so an interrupted write
            // never leaves a half-written licenca.json.
            File.WriteAllText(tmp, JsonSerializer.Serialize(g, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, Arquivo, true);
        }

        private static void Apagar()
        {
            // Atual is cleared and the event raised even when the file could not be deleted.
            try { if (File.Exists(Arquivo)) File.Delete(Arquivo); } catch { }
            Atual = null;
            Alterada?.Invoke();
        }

        // ---- chave ------------------------------------------------------------

        private const string Alfabeto = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // 32, sem O I L

        /// <summary>A chave guardada neste computador ("" se não tem). É só isto que
        /// a tela de ativação pede para ver: chave, nunca licença.</summary>
        public static string ChaveGuardada => Ler()?.Chave ?? "";

        /// <summary>A chave na forma CERTA (DMK-XXXXX-XXXXX-XXXXX-XXXXX), ou null se
        /// tem erro de digitação. O ÚLTIMO CARACTERE É O CHECK: um caractere trocado em
        /// qualquer lugar quebra o check.</summary>
        public static string NormalizarChave(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            string n = new string(texto.Where(c => !char.IsWhiteSpace(c)).ToArray());
            n = n.ToUpperInvariant();
            if (n.Length < 3) return null;
            string pre = n.Substring(0, 3);
            if (pre != Prefixo) return null;
            var corpo = new StringBuilder();
            foreach (char c in n.Substring(3))
            {
                if (c == '-') continue;
                corpo.Append(c == 'O' ? '0' : (c == 'I' || c == 'L') ? '1' : c);
            }
            string miolo = corpo.ToString();
            // 20 characters: 19 of body and one check character.
            if (miolo.Length != 20 || miolo.Any(c => Alfabeto.IndexOf(c) < 0)) return null;
            // The check is computed over the prefix, a dash and the first 19 characters. The top 5
            // bits of the first SHA-256 byte (0..31) pick the expected last character from the
            // 32-character alphabet.
            byte[] h = SHA256.HashData(Encoding.ASCII.GetBytes(pre + "-" + miolo.Substring(0, 19)));
            if (miolo[19] != Alfabeto[h[0] >> 3]) return null;
            // The key is always regrouped as prefix plus four blocks of five, whatever spacing was
            // typed.
            return pre + "-" + miolo.Substring(0, 5) + "-" + miolo.Substring(5, 5) + "-"
                        + miolo.Substring(10, 5) + "-" + miolo.Substring(15, 5);
        }

        // ---- máquina (está DENTRO da licença) ---------------------------------

        /// <summary>Id deste computador: o identificador de instalação do sistema
        /// (Windows MachineGuid / macOS IOPlatformUUID / Linux machine-id), com hash.
        /// Ao contrário do hostname, não é o nome do PC.</summary>
        public static string IdMaquina()
        {
            if (_maquina != null) return _maquina;
            string p = IdBruto();
            if (string.IsNullOrWhiteSpace(p))
                throw new InvalidOperationException("Não foi possível identificar este computador.");
            // The raw id is trimmed, lowercased and suffixed with ":docmark" before hashing. The
            // result is 64 lowercase hex characters.
            _maquina = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(p.Trim().ToLowerInvariant() + ":docmark"))).ToLowerInvariant();
            return _maquina;
        }

        private static string IdBruto()
        {
            if (OperatingSystem.IsWindows())
            {
                // The 64-bit registry view is opened so a 32-bit process reads the same
                // MachineGuid.
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k?.GetValue("MachineGuid") as string;
            }
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("/usr/sbin/ioreg") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                foreach (string a in new[] { "-rd1", "-c", "IOPlatformExpertDevice" }) psi.ArgumentList.Add(a);
                using (Process p = Process.Start(psi))
                {
                    string s = p.StandardOutput.ReadToEnd();
                    // Waits at most 5 seconds. The output has already been read to the end.
                    p.WaitForExit(5000);
                    Match m = Regex.Match(s, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                    return m.Success ? m.Groups[1].Value : null;
                }
            }
            // Any system that is not Windows or macOS falls through to the machine-id files, and
            // the first non-empty one wins.
            foreach (string f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(f))
                {
                    string s = File.ReadAllText(f).Trim();
                    if (s.Length > 0) return s;
                }
            }
            return null;
        }

        // ---- conferência (offline) --------------------------------------------

        private static readonly JsonSerializerOptions OptLicenca = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        internal static DateTime? DataUtc(string s)
        {
            DateTime d;
            // A date without a zone is taken as UTC. Null or unparsable text gives null, which
            // turns off the clock check.
            return DateTime.TryParse(s ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d) ? (DateTime?)d : null;
        }

        private static byte[] Base64Url(string s)
        {
            string b = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops. A length of 1 mod 4 is not valid base64
            // and throws.
            switch (b.Length % 4) { case 2: b += "=="; break; case 3: b += "="; break; }
            return Convert.FromBase64String(b);
        }

        private static ResultadoLicenca R(SituacaoLicenca s, DadosLicenca d = null, string msg = null)
        {
            return new ResultadoLicenca { Situacao = s, Dados = d, Mensagem = msg ?? Mensagem(s, d) };
        }

        public static string Mensagem(SituacaoLicenca s, DadosLicenca d = null)
        {
            switch (s)
            {
                case SituacaoLicenca.Valida: return "Licença válida.";
                case SituacaoLicenca.SemLicenca: return "Este computador ainda não está ativado. Informe a chave de ativação enviada pela EvvoTro.";
                case SituacaoLicenca.AssinaturaInvalida: return "A licença guardada neste computador não é válida. Ative novamente com a sua chave.";
                case SituacaoLicenca.OutroSoftware: return "A licença guardada é de outro software da EvvoTro. Informe a chave do EvvoTro DocMark.";
                case SituacaoLicenca.OutroComputador: return "A licença guardada pertence a outro computador. Ative este computador com a sua chave.";
                case SituacaoLicenca.Vencida: return "A assinatura do EvvoTro DocMark venceu"
                        + (d != null && d.ValidadeData.HasValue ? " em " + d.ValidadeData.Value.ToString("dd/MM/yyyy") : "")
                        + ". Fale com a EvvoTro para renovar.";
                case SituacaoLicenca.RenovacaoAtrasada: return "O EvvoTro DocMark precisa confirmar a licença pela internet (o prazo de uso sem conexão terminou). Conecte o computador à internet e clique em Ativar.";
                case SituacaoLicenca.Revogada: return "A licença deste computador foi cancelada. Fale com a EvvoTro.";
                case SituacaoLicenca.NaoAtivadaNoServidor: return "Este computador não está mais ativado para esta chave. Ative novamente.";
                case SituacaoLicenca.RelogioAtrasado: return "A data e a hora deste computador estão atrasadas. Acerte o relógio e abra o EvvoTro DocMark novamente.";
                case SituacaoLicenca.FormatoDesconhecido: return "A licença foi emitida num formato mais novo. Atualize o EvvoTro DocMark.";
                default: return "Licença inválida.";
            }
        }

        /// <summary>Confere uma licença JÁ GUARDADA ou recém-recebida.</summary>
        public static ResultadoLicenca Conferir(string token, string ultimoUso = null)
        {
            if (string.IsNullOrWhiteSpace(token))
                return R(SituacaoLicenca.SemLicenca);
            // A token has exactly two parts: the base64url payload and the base64url signature.
            // Any other shape counts as a bad signature.
            string[] partes = token.Trim().Split('.');
            if (partes.Length != 2) return R(SituacaoLicenca.AssinaturaInvalida);

            // A assinatura prova que a licença saiu do servidor (que é dono da chave).
            try
            {
                using (ECDsa v = ECDsa.Create())
                {
                    v.ImportFromPem(ChavePublicaPem);
                    // The signature covers the payload text as received, before decoding. It is
                    // verified before the payload is parsed, so the payload is only read once the
                    // signature has checked out.
                    bool valida = v.VerifyData(Encoding.ASCII.GetBytes(partes[0]), Base64Url(partes[1]),
                        HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
                    if (!valida) return R(SituacaoLicenca.AssinaturaInvalida);
                }
            }
            catch { return R(SituacaoLicenca.AssinaturaInvalida); }

            DadosLicenca d;
            try
            {
                d = JsonSerializer.Deserialize<DadosLicenca>(Base64Url(partes[0]), OptLicenca);
            }
            catch { return R(SituacaoLicenca.AssinaturaInvalida); }
            if (d == null) return R(SituacaoLicenca.AssinaturaInvalida);

            // Only version 1 is understood. A newer version asks for an app update instead of
            // reporting a bad signature.
            if (d.V != 1) return R(SituacaoLicenca.FormatoDesconhecido, d);
            if (!string.Equals(d.Software, Software, StringComparison.Ordinal)) return R(SituacaoLicenca.OutroSoftware, d);

            string maquina;
            try { maquina = IdMaquina(); }
            catch (Exception ex) { return R(SituacaoLicenca.OutroComputador, d, ex.Message); }
            if (!string.Equals(d.Maquina, maquina, StringComparison.OrdinalIgnoreCase))
                return R(SituacaoLicenca.OutroComputador, d);

            // Relógio voltado para trás: agora mais de um dia antes do último uso guardado.
            DateTime agora = DateTime.UtcNow;
            // One day of tolerance, so small clock corrections or time zone changes do not block
            // use.
            DateTime? ultimo = DataUtc(ultimoUso);
            if (ultimo.HasValue && agora < ultimo.Value.AddDays(-1))
                return R(SituacaoLicenca.RelogioAtrasado, d);

            // Assinatura vencida.
            if (d.ValidadeData.HasValue && DateTime.Today > d.ValidadeData.Value.Date)
                return R(SituacaoLicenca.Vencida, d);

            // The expiry above compares local dates, so the license still works on its expiry day.
            // A token without a renew-by time is always reported as overdue for renewal.
            DateTime? ate = d.RenovarAteUtc;
            if (ate == null || agora > ate.Value)
                return R(SituacaoLicenca.RenovacaoAtrasada, d);

            return R(SituacaoLicenca.Valida, d);
        }

        /// <summary>Confere a licença guardada neste computador; é offline.</summary>
        public static ResultadoLicenca VerificarLocal()
        {
            Guardada g = Ler();
            if (g == null || string.IsNullOrWhiteSpace(g.Token))
            {
                Atual = null;
                return R(SituacaoLicenca.SemLicenca);
            }
            ResultadoLicenca r = Conferir(g.Token, g.UltimoUso);
            if (r.Valida)
            {
                // Avança o marco contra relógio voltado para trás.
                DateTime? u = DataUtc(g.UltimoUso);
                // The last-use mark only moves forward. A failed write is ignored because the
                // license itself is still valid.
                if (u == null || DateTime.UtcNow > u.Value)
                {
                    g.UltimoUso = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                    try { Gravar(g); } catch { }
                }
                Atual = r.Dados;
            }
            else Atual = null;
            // Raised on every check, valid or not.
            Alterada?.Invoke();
            return r;
        }

        // ---- rede -------------------------------------------------------------

        private static readonly HttpClient Http = CriarHttp();

        private sealed class RespostaApi
        {
            /// <summary>
            /// SemConexao marks failures where the stored license should still count.
            /// </summary>
            public bool Ok;
            public string Token, Codigo, Mensagem;
            public bool SemConexao;
        }

        private static async Task<RespostaApi> Post(string rota, object corpo, CancellationToken ct)
        {
            try
            {
                string json = JsonSerializer.Serialize(corpo);
                using (var conteudo = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage resp = await Http.PostAsync(UrlBase + "/api/v1/" + rota, conteudo, ct).ConfigureAwait(false))
                {
                    string texto = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                    JsonNode n;
                    // A body that is not JSON counts as no connection, with the HTTP status in the
                    // message.
                    try { n = JsonNode.Parse(texto); }
                    catch { return new RespostaApi { SemConexao = true, Mensagem = "O servidor de ativação respondeu de forma inesperada (HTTP " + (int)resp.StatusCode + ")." }; }

                    if (n != null && n["ok"]?.GetValue<bool>() == true)
                        return new RespostaApi { Ok = true, Token = n["licenca"]?.GetValue<string>(), Mensagem = n["mensagem"]?.GetValue<string>() };

                    // A refusal without an error code becomes erro_interno, which is also treated
                    // as no connection.
                    string cod = n?["erro"]?["codigo"]?.GetValue<string>() ?? "erro_interno";
                    string msg = n?["erro"]?["mensagem"]?.GetValue<string>() ?? "O servidor de ativação recusou a solicitação.";
                    // Rate limiting, internal errors and any 5xx are treated like a network
                    // failure, so the stored license keeps working.
                    bool semConexao = cod == "muitas_requisicoes" || cod == "erro_interno" || (int)resp.StatusCode >= 500;
                    return new RespostaApi { Codigo = cod, Mensagem = msg, SemConexao = semConexao };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
            {
                return new RespostaApi { SemConexao = true, Codigo = "sem_conexao",
                    Mensagem = "Não foi possível falar com o servidor de ativação. Verifique a conexão com a internet e tente de novo." };
            }
        }

        /// <summary>
        /// Caps free text sent to the server. Null or empty becomes "".
        /// </summary>
        private static string Limitar(string s, int max) => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s.Substring(0, max));

        /// <summary>ATIVA o computador com a chave digitada. Guarda a licença
        /// recebida e a torna a atual. Mensagem do erro é para mostrar
        /// ao cliente; <see cref="ErroAtivacao.Codigo" /> é o que manda na tratativa.</summary>
        public static async Task<DadosLicenca> AtivarAsync(string chaveDigitada, CancellationToken ct = default)
        {
            string chave = NormalizarChave(chaveDigitada);
            if (chave == null)
            {
                // Chave de OUTRO software da EvvoTro: outra
                // mensagem, porque o remédio não é "confira o que você digitou".
                string digitado = (chaveDigitada ?? "").Trim().ToUpperInvariant();
                // Three letters other than the prefix mean another product's key, which gets its
                // own message.
                if (digitado.Length >= 3 && Regex.IsMatch(digitado, "^[A-Z]{3}") && !digitado.StartsWith(Prefixo))
                    throw new ErroAtivacao("software_divergente",
                        "Esta chave é de outro software da EvvoTro. A chave do EvvoTro DocMark começa com DMK-.");
                throw new ErroAtivacao("chave_invalida",
                    "A chave tem erro de digitação. Confira: ela tem o formato DMK-XXXXX-XXXXX-XXXXX-XXXXX.");
            }
            string maquina;
            try { maquina = IdMaquina(); }
            catch (Exception e) { throw new ErroAtivacao("maquina_invalida", e.Message); }

            RespostaApi r = await Post("ativar", new Dictionary<string, string>
            {
                ["chave"] = chave,
                ["software"] = Software,
                ["maquina"] = maquina,
                ["maquina_nome"] = Limitar(Environment.MachineName, 120),
                ["sistema"] = Limitar(RuntimeInformation.OSDescription.Trim(), 80),
                ["versao_app"] = Atualizador.Texto(Atualizador.Atual),
            }, ct).ConfigureAwait(false);
            if (!r.Ok) throw new ErroAtivacao(r.Codigo ?? "erro", r.Mensagem);

            // The received token is checked before anything is stored. No last use is passed, so
            // the clock check is skipped, and nothing is written when the check fails.
            ResultadoLicenca ok = Conferir(r.Token);
            if (!ok.Valida) throw new ErroAtivacao("licenca_rejeitada", ok.Mensagem);
            Gravar(new Guardada
            {
                Chave = chave,
                Token = r.Token,
                UltimoUso = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            });
            Atual = ok.Dados;
            Alterada?.Invoke();
            return ok.Dados;
        }

        /// <summary>Revalida por cima do que está guardado (pode chegar uma licença
        /// nova). O servidor é o dono do "desativado": só ele derruba a licença. Em
        /// falha de rede, vale o que está guardado.</summary>
        public static async Task<ResultadoLicenca> RevalidarAsync(CancellationToken ct = default)
        {
            Guardada g = Ler();
            if (g == null || string.IsNullOrWhiteSpace(g.Chave)) return VerificarLocal();
            string maquina;
            try { maquina = IdMaquina(); }
            catch { return VerificarLocal(); }
            RespostaApi r = await Post("validar", new Dictionary<string, string>
            {
                ["chave"] = g.Chave,
                ["software"] = Software,
                ["maquina"] = maquina,
                ["versao_app"] = Atualizador.Texto(Atualizador.Atual),
            }, ct).ConfigureAwait(false);
            if (r.Ok)
            {
                ResultadoLicenca n = Conferir(r.Token, g.UltimoUso);
                // A new token is kept even when the clock is behind, so the local check below
                // reports the clock problem instead of falling back to the older token.
                if (n.Valida || n.Situacao == SituacaoLicenca.RelogioAtrasado)
                {
                    g.Token = r.Token;
                    try { Gravar(g); } catch { }
                }
                // The result always comes from the stored state, so Atual and the last-use mark
                // are updated the same way as at startup.
                return VerificarLocal();
            }
            if (r.SemConexao)
            {
                ResultadoLicenca local = VerificarLocal();
                local.Offline = true;
                return local;
            }
            // Only these answers remove the stored license. Any other code keeps what is stored,
            // marked offline.
            switch (r.Codigo)
            {
                case "licenca_revogada":
                    Apagar(); return R(SituacaoLicenca.Revogada, null, r.Mensagem);
                case "licenca_expirada":
                    Apagar(); return R(SituacaoLicenca.Vencida, null, r.Mensagem);
                case "nao_ativada":
                    Apagar(); return R(SituacaoLicenca.NaoAtivadaNoServidor, null, r.Mensagem);
                case "chave_inexistente":
                    Apagar(); return R(SituacaoLicenca.SemLicenca, null, r.Mensagem);
                case "software_divergente":
                    Apagar(); return R(SituacaoLicenca.OutroSoftware, null, r.Mensagem);
                default:
                    {
                        ResultadoLicenca local = VerificarLocal();
                        local.Offline = true;
                        return local;
                    }
            }
        }

        /// <summary>DESATIVA este computador (libera a vaga da chave).
        /// Sem registro, zera a chave guardada.</summary>
        public static async Task DesativarAsync(CancellationToken ct = default)
        {
            Guardada g = Ler();
            // Without a stored key there is nothing to release on the server, so only the local
            // file is removed.
            if (g == null || string.IsNullOrWhiteSpace(g.Chave)) { Apagar(); return; }
            RespostaApi r = await Post("desativar", new Dictionary<string, string>
            {
                ["chave"] = g.Chave,
                ["software"] = Software,
                ["maquina"] = IdMaquina(),
            }, ct).ConfigureAwait(false);
            // A network failure throws and keeps the local license, so the user can try again.
            if (!r.Ok && r.SemConexao) throw new ErroAtivacao(r.Codigo ?? "sem_conexao", r.Mensagem);
            // These codes mean the server no longer counts this computer, so the local license is
            // removed anyway.
            if (!r.Ok && r.Codigo != "nao_ativada" && r.Codigo != "chave_inexistente" && r.Codigo != "licenca_revogada" && r.Codigo != "licenca_expirada")
                throw new ErroAtivacao(r.Codigo, r.Mensagem);
            Apagar();
        }
    }
}
