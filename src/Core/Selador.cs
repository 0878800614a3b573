/*
 * Requests notarial seals from a remote HTTP service. SolicitarAsync first checks the request
 * against the Atos list. It then builds one of two JSON bodies: a flat one for codes starting with
 * "16.24", a nested one for the rest. Next it gets a bearer token through a password grant at
 * /auth and posts the body. Each "resumos" entry in the reply becomes a SeloInfo. Every failure
 * reaches the caller as an InvalidOperationException with a readable message.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace ObreTro.Core;

/// <summary>Atos com tabela de selos. As certidões (16.24.x) usam selo/imovel/certidao; o restante, selo/imovel/atos-em-geral.</summary>
public sealed class AtoSelo
{
    /// <summary>
    /// Must be set: Certidao calls StartsWith on it.
    /// </summary>
    public string Codigo { get; set; }
    public string Descricao { get; set; }
    public string Grupo { get; set; }

    /// <summary>Atos de certidão usam selo/imovel/certidao.</summary>
    public bool Certidao => Codigo.StartsWith("16.24");
    /// <summary>
    /// Text shown in lists, e.g. "16.24.1 — Das certidões: com uma folha".
    /// </summary>
    public override string ToString() => Codigo + " — " + Descricao;
}

/// <summary>
/// Filled by SolicitarAsync. The number, text, QR, date and QR value come from the service reply;
/// the rest is copied from the request. Retorno holds the raw JSON of that reply item.
/// </summary>
public sealed class SeloInfo
{
    public int Quantidade { get; set; }
    public bool Isento { get; set; }
    public string NumeroSelo { get; set; } = "";
    public string TextoSelo { get; set; } = "";
    public string QrCode { get; set; } = "";
    public string DataGeracao { get; set; } = "";
    public string ValorQrCode { get; set; } = "";
    public string Ato { get; set; } = "";
    public string TipoAto { get; set; } = "";
    public string Escrevente { get; set; } = "";
    public string Partes { get; set; } = "";
    public string Matricula { get; set; } = "";
    public string MotivoIsencao { get; set; } = "";
    public string Retorno { get; set; } = "";
}

public sealed class PedidoSelo
{
    public string Ato;
    public bool Isento;
    /// <summary>
    /// Only "2025" selects the other table code; any other value, including null, gets the 2026
    /// code.
    /// </summary>
    public string Tabela = "2026";
    public int Quantidade = 1;
    public List<string> Partes = new List<string>();
    public string MotivoIsencao = "";
    public string Matricula = "";
    public string Escrevente = "";
}

public static class Selador
{
    /// <summary>Código da tabela de custas do ano informado.</summary>
    static string CodigoTabela(string ano) => ano == "2025" ? "0220250101" : "0220260101";

    static string BaseUrl()
    {
        var c = Cfg.Atual.Selador;
        var url = (c.UrlBase ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(url)) throw new InvalidOperationException("Configure o endereço do selador em Configurações › Certidão e selos.");
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;   // sem protocolo, o .NET recusa
        var porta = (c.Porta ?? "").Trim();
        return porta.Length > 0 ? url + ":" + porta : url;
    }

    /// <summary>Cria o cliente HTTP do selador, com a validação de certificado padrão da plataforma.</summary>
    static HttpClient Cliente()
    {
        // 60-second timeout. Callers dispose the client with `using`.
        return new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>Lê o token com o cliente INFORMADO (em vez de criar um).</summary>
    public static async System.Threading.Tasks.Task<string> TokenAsync(HttpClient http)
    {
        var c = Cfg.Atual.Selador;
        var senha = Cfg.SenhaSelador;
        if (string.IsNullOrWhiteSpace(c.Usuario) || string.IsNullOrEmpty(senha))
            throw new InvalidOperationException("Informe usuário e senha do selador em Configurações › Certidão e selos.");
        var corpo = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = c.Usuario,
            ["password"] = senha,
            ["client_id"] = string.IsNullOrWhiteSpace(c.ClientId) ? "selador" : c.ClientId,
            ["grant_type"] = "password"
        });
        var resp = await http.PostAsync(BaseUrl() + "/auth", corpo).ConfigureAwait(false);
        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Leitura tolerante: se não houver token, a mensagem traz o status.
        try { var t = JsonNode.Parse(json)?["access_token"]?.GetValue<string>(); if (!string.IsNullOrEmpty(t)) return t; }
        catch { }
        throw new InvalidOperationException("O selador recusou o acesso (HTTP " + (int)resp.StatusCode + "). Confira usuário e senha.");
    }

    /// <summary>
    /// Only checks that the credentials yield a token; the token is discarded.
    /// </summary>
    public static async System.Threading.Tasks.Task TestarAsync()
    {
        using var http = Cliente();
        await TokenAsync(http).ConfigureAwait(false);
    }

    public static async System.Threading.Tasks.Task<List<SeloInfo>> SolicitarAsync(PedidoSelo p)
    {
        // The code must exist in Atos, so a free-typed code is rejected here before any network
        // call.
        var ato = Atos.FirstOrDefault(a => a.Codigo == p.Ato) ?? throw new InvalidOperationException("Selecione o ato.");
        if (p.Quantidade < 1) throw new InvalidOperationException("Quantidade inválida.");
        if (string.IsNullOrWhiteSpace(p.Escrevente)) throw new InvalidOperationException("Selecione o escrevente (Configurações › Escreventes).");
        // Party names are trimmed and blanks dropped.
        var partes = p.Partes.Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).ToList();
        if (partes.Count == 0)   // sem titular informado, a matrícula é a referência
        {
            string m = p.Matricula.TrimStart('0'); if (m.Length == 0) m = "0";   // "000002" vira "2"
            partes.Add("Certidão de Matrícula nº " + m);
        }

        var tabela = CodigoTabela(p.Tabela);
        string endpoint; JsonObject corpo;
        // Certificate acts send a flat body with the party names as a string array.
        if (ato.Certidao)
        {
            endpoint = "/selo/imovel/certidao";
            corpo = new JsonObject
            {
                ["codigoTipoAto"] = ato.Codigo,
                ["escrevente"] = p.Escrevente,
                ["versaoTabelaDeCustas"] = tabela,
                ["quantidade"] = p.Quantidade,
                ["nomePartes"] = new JsonArray(partes.Select(x => JsonValue.Create(x)).ToArray()),
                ["isento"] = p.Isento
            };
            // The matrícula is sent as given, zeros included, unlike the trimmed form placed in
            // the party name.
            if (!string.IsNullOrEmpty(p.Matricula)) corpo["matricula"] = p.Matricula;
            // The exemption reason is sent only when the request is exempt and the reason is not
            // blank.
            if (p.Isento && !string.IsNullOrWhiteSpace(p.MotivoIsencao)) corpo["motivoIsentoGratuito"] = p.MotivoIsencao.Trim();
        }
        else
        {
            // Other acts send nested objects, with one {"nome"} object per party.
            endpoint = "/selo/imovel/atos-em-geral";
            var arr = new JsonArray();
            foreach (var nome in partes) arr.Add(new JsonObject { ["nome"] = nome });
            corpo = new JsonObject
            {
                ["ato"] = new JsonObject { ["codigo"] = ato.Codigo, ["codigoTabelaCusta"] = tabela },
                ["escrevente"] = p.Escrevente,
                ["partes"] = new JsonObject { ["parteAto"] = arr },
                ["quantidade"] = p.Quantidade
            };
            if (!string.IsNullOrEmpty(p.Matricula)) corpo["matricula"] = p.Matricula;
            // "motivo" fica null quando não informado.
            if (p.Isento) corpo["isento"] = new JsonObject { ["value"] = true, ["motivo"] = string.IsNullOrWhiteSpace(p.MotivoIsencao) ? null : p.MotivoIsencao.Trim() };
        }

        // The token is fetched with the same client, after validation and body assembly, so input
        // errors never cause a network call.
        using var http = Cliente();
        string token = await TokenAsync(http).ConfigureAwait(false);
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl() + endpoint);
        req.Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await http.SendAsync(req).ConfigureAwait(false);
        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonNode root = null;
        // An unreadable reply leaves root null, which falls into the error branch with only the
        // HTTP status.
        try { root = JsonNode.Parse(json); } catch { }
        var resumos = root?["resumos"] as JsonArray;
        if (resumos == null || resumos.Count == 0 || resumos[0]?["numeroSelo"] == null)
        {
            // Mostra também "details" (as regras que o ato violou), sem expor tokens nem o corpo do pedido.
            throw new InvalidOperationException(MensagemErro(root, (int)resp.StatusCode));
        }
        var lista = new List<SeloInfo>();
        // One SeloInfo per reply entry; the request's Quantidade, parties and exemption fields are
        // copied into every one.
        foreach (var it in resumos)
            lista.Add(new SeloInfo
            {
                NumeroSelo = Str(it?["numeroSelo"]), TextoSelo = Str(it?["textoSelo"]),
                QrCode = Str(it?["qrCode"]), DataGeracao = Str(it?["dataGeracao"]), ValorQrCode = Str(it?["valorQrCode"]),
                Ato = ato.Codigo, TipoAto = ato.Certidao ? "certidao" : "atos-em-geral",
                Escrevente = p.Escrevente, Partes = string.Join("; ", partes),
                Matricula = p.Matricula, Quantidade = p.Quantidade, Isento = p.Isento, MotivoIsencao = p.MotivoIsencao ?? "",
                Retorno = it?.ToJsonString() ?? ""
            });
        return lista;
    }

    /// <summary>
    /// String values are returned as is; numbers, booleans and objects come back as JSON text, and
    /// null as "".
    /// </summary>
    static string Str(JsonNode n)
    {
        if (n == null) return "";
        try { return n.GetValue<string>(); } catch { return n.ToJsonString(); }
    }

    /// <summary>Monta a mensagem de erro da API com HTTP + message + details, sem expor tokens.</summary>
    static string MensagemErro(JsonNode r, int status)
    {
        // Uses "message", else "error", then joins "details". Object details join their non-empty
        // values with " - ", and entries are separated by " | ". Example: "Não foi possível gerar
        // o selo (HTTP 400). Inválido Detalhes: quantidade - deve ser positiva".
        var msg = new StringBuilder("Não foi possível gerar o selo (HTTP " + status + ").");
        var m = Str(r?["message"]); if (m.Length == 0) m = Str(r?["error"]);
        if (m.Length > 0) msg.Append(' ').Append(m);
        if (r?["details"] is JsonArray dets && dets.Count > 0)
        {
            var partes = new List<string>();
            foreach (var d in dets)
            {
                if (d is JsonObject o)
                    partes.Add(string.Join(" - ", o.Select(kv => Str(kv.Value)).Where(x => x.Length > 0)));
                else partes.Add(Str(d));
            }
            msg.Append(" Detalhes: ").Append(string.Join(" | ", partes));
        }
        return msg.ToString();
    }

    public static readonly List<AtoSelo> Atos = new List<AtoSelo>
    {
        new AtoSelo{ Grupo="Certidões de RI", Codigo="16.24.1", Descricao="Das certidões: com uma folha" },
        new AtoSelo{ Grupo="Certidões de RI", Codigo="16.24.2", Descricao="Das certidões: por folha acrescida além da primeira" },
        new AtoSelo{ Grupo="Certidões de RI", Codigo="16.24.4", Descricao="Inteiro teor, ônus, ações reais e pessoais reipersecutórias e cadeia dominial, com uma folha" },
        new AtoSelo{ Grupo="Certidões de RI", Codigo="16.24.4.1", Descricao="Por folha acrescida além da primeira" },
        new AtoSelo{ Grupo="Buscas", Codigo="16.25.1", Descricao="Das buscas: até dois anos" },
        new AtoSelo{ Grupo="Buscas", Codigo="16.25.2", Descricao="Das buscas: até cinco anos" },
        new AtoSelo{ Grupo="Buscas", Codigo="16.25.3", Descricao="Das buscas: até dez anos" },
        new AtoSelo{ Grupo="Buscas", Codigo="16.25.4", Descricao="Das buscas: até quinze anos" },
        new AtoSelo{ Grupo="Buscas", Codigo="16.25.5", Descricao="Das buscas: até vinte anos" },
        new AtoSelo{ Grupo="Buscas", Codigo="16.25.6", Descricao="Das buscas: até trinta anos" },
        new AtoSelo{ Grupo="Buscas", Codigo="16.25.7", Descricao="Das buscas: até cinquenta anos" },
        new AtoSelo{ Grupo="Buscas", Codigo="16.25.8", Descricao="Das buscas: acima de cinquenta anos" },
        new AtoSelo{ Grupo="Buscas", Codigo="16.25.9", Descricao="Com dia, mês e ano do ato, matrícula ou nº de ordem indicados (não cobradas)" },
        new AtoSelo{ Grupo="Arquivamento", Codigo="16.39", Descricao="Arquivamento, por folha do documento" }
    };

    public static readonly string[] Tabelas = { "2026", "2025" };   // o ano dentro da tabela de custas
}

/// <summary>
/// A value/label pair whose ToString returns the label, so list controls show Texto while code
/// reads Valor.
/// </summary>
public sealed class Opcao
{
    public string Valor { get; }
    public string Texto { get; }
    public Opcao(string valor, string texto) { Valor = valor; Texto = texto; }
    public override string ToString() => Texto;
}
