// Substituto LOCAL do servidor selador do TJMA (selo eletrônico), para desenvolvimento e testes.
// NÃO é o servidor real: emite selos fictícios, numerados por um contador em memória.
// Escuta só em 127.0.0.1, HTTP simples.
//   dotnet run --project stubs/Selador -- --porta 9443 --usuario escrevente --senha selador
//   (ou SELADOR_PORTA / SELADOR_USUARIO / SELADOR_SENHA; padrões 9443, escrevente, selador)
// Rotas: POST /auth (form, grant_type=password), POST /selo/imovel/certidao, POST /selo/imovel/atos-em-geral.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

string Opcao(string nome, string env, string padrao)
{
    int i = Array.IndexOf(args, "--" + nome);
    if (i >= 0 && i + 1 < args.Length) return args[i + 1];
    var e = Environment.GetEnvironmentVariable(env);
    return string.IsNullOrEmpty(e) ? padrao : e;
}

var porta = Opcao("porta", "SELADOR_PORTA", "9443");
var usuario = Opcao("usuario", "SELADOR_USUARIO", "escrevente");
var senha = Opcao("senha", "SELADOR_SENHA", "selador");

var tabelas = new HashSet<string> { "0220260101", "0220250101" };
var tokens = new ConcurrentDictionary<string, DateTime>();   // token -> validade (UTC)
// Contador em memória; a base muda a cada início para não repetir números de execuções anteriores.
long contador = DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 1000 * 10_000_000;
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{porta}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

IResult Erro(int status, string mensagem, List<JsonObject>? detalhes = null)
{
    var o = new JsonObject { ["message"] = mensagem };
    if (detalhes != null) o["details"] = new JsonArray(detalhes.ToArray<JsonNode>());
    return Json(o, status);
}

IResult Json(JsonNode o, int status = 200) => Results.Content(o.ToJsonString(json), "application/json; charset=utf-8", null, status);

JsonObject Det(string campo, string msg) => new() { ["campo"] = campo, ["mensagem"] = msg };

string? Texto(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

bool Autorizado(HttpRequest r)
{
    var h = r.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
    return tokens.TryGetValue(h[7..].Trim(), out var ate) && ate > DateTime.UtcNow;
}

app.MapPost("/auth", async (HttpRequest r) =>
{
    IFormCollection f = r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
    string? falha = f["grant_type"] != "password" ? "grant_type deve ser password."
                  : f["username"] != usuario || f["password"] != senha ? "Usuário ou senha inválidos." : null;
    if (falha != null) return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = falha }, 401);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[token] = DateTime.UtcNow.AddSeconds(3600);
    return Json(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
});

app.MapPost("/selo/imovel/certidao", (HttpRequest r) => Selar(r, certidao: true));
app.MapPost("/selo/imovel/atos-em-geral", (HttpRequest r) => Selar(r, certidao: false));

async Task<IResult> Selar(HttpRequest r, bool certidao)
{
    if (!Autorizado(r)) return Erro(401, "Token de acesso ausente, inválido ou expirado.");
    JsonObject? c;
    try { c = await JsonNode.ParseAsync(r.Body) as JsonObject; } catch { c = null; }
    if (c == null) return Erro(400, "Corpo da requisição não é um objeto JSON válido.");

    var det = new List<JsonObject>();
    string? codigo, tabela, motivo = null; bool isento = false;
    var partes = new List<string>();
    if (certidao)
    {
        codigo = Texto(c["codigoTipoAto"]);
        tabela = Texto(c["versaoTabelaDeCustas"]);
        if (c["nomePartes"] is JsonArray np)
            foreach (var n in np) { var s = Texto(n)?.Trim(); if (!string.IsNullOrEmpty(s)) partes.Add(s); }
        else det.Add(Det("nomePartes", "Informe a lista de nomes das partes."));
        if (c["isento"] is JsonValue iv && iv.TryGetValue<bool>(out var b)) isento = b;
        else det.Add(Det("isento", "Informe se o ato é isento (true/false)."));
        motivo = Texto(c["motivoIsentoGratuito"])?.Trim();
        if (string.IsNullOrEmpty(codigo)) det.Add(Det("codigoTipoAto", "Informe o código do tipo de ato."));
        else if (!codigo.StartsWith("16.24")) det.Add(Det("codigoTipoAto", $"O ato {codigo} não é de certidão (16.24.x); use selo/imovel/atos-em-geral."));
        if (string.IsNullOrEmpty(tabela)) det.Add(Det("versaoTabelaDeCustas", "Informe a versão da tabela de custas."));
    }
    else
    {
        var ato = c["ato"] as JsonObject;
        codigo = Texto(ato?["codigo"]);
        tabela = Texto(ato?["codigoTabelaCusta"]);
        if (c["partes"]?["parteAto"] is JsonArray pa)
            foreach (var n in pa) { var s = Texto(n?["nome"])?.Trim(); if (!string.IsNullOrEmpty(s)) partes.Add(s); }
        if (c["isento"] is JsonObject io)
        {
            if (io["value"] is JsonValue v && v.TryGetValue<bool>(out var b)) isento = b;
            else det.Add(Det("isento.value", "Informe isento.value (true/false)."));
            motivo = Texto(io["motivo"])?.Trim();
        }
        else if (c["isento"] != null) det.Add(Det("isento", "isento deve ser um objeto {value, motivo}."));
        if (ato == null) det.Add(Det("ato", "Informe o ato {codigo, codigoTabelaCusta}."));
        if (string.IsNullOrEmpty(codigo)) det.Add(Det("ato.codigo", "Informe o código do ato."));
        else if (codigo.StartsWith("16.24")) det.Add(Det("ato.codigo", $"O ato {codigo} é de certidão (16.24.x); use selo/imovel/certidao."));
        if (string.IsNullOrEmpty(tabela)) det.Add(Det("ato.codigoTabelaCusta", "Informe o código da tabela de custas."));
    }
    string campoTabela = certidao ? "versaoTabelaDeCustas" : "ato.codigoTabelaCusta";
    if (!string.IsNullOrEmpty(tabela) && !tabelas.Contains(tabela))
        det.Add(Det(campoTabela, $"Tabela de custas {tabela} desconhecida (aceitas: {string.Join(", ", tabelas)})."));

    var escrevente = Texto(c["escrevente"])?.Trim();
    if (string.IsNullOrEmpty(escrevente)) det.Add(Det("escrevente", "Informe o escrevente responsável."));
    int qtd = c["quantidade"] is JsonValue qv && qv.TryGetValue<int>(out var q) ? q : 0;
    if (qtd < 1) det.Add(Det("quantidade", "A quantidade deve ser um inteiro maior ou igual a 1."));
    else if (qtd > 100) det.Add(Det("quantidade", "No máximo 100 selos por pedido."));
    if (partes.Count == 0) det.Add(Det(certidao ? "nomePartes" : "partes.parteAto", "Informe ao menos uma parte."));
    if (isento && string.IsNullOrEmpty(motivo))
        det.Add(Det(certidao ? "motivoIsentoGratuito" : "isento.motivo", "Ato isento exige o motivo da isenção/gratuidade."));
    var matricula = Texto(c["matricula"])?.Trim();
    if (c["matricula"] != null && matricula == null) det.Add(Det("matricula", "matricula deve ser texto."));

    if (det.Count > 0) return Erro(422, "Requisição inválida: o ato não atende às regras do selo.", det);

    var resumos = new JsonArray();
    for (int i = 1; i <= qtd; i++)
    {
        var numero = "MA" + Interlocked.Increment(ref contador).ToString("D10");
        var texto = $"Selo {numero} - Ato {codigo} ({(certidao ? "certidão" : "atos em geral")}), tabela {tabela}"
                  + (qtd > 1 ? $", {i}/{qtd}" : "")
                  + $". Partes: {string.Join("; ", partes)}."
                  + (string.IsNullOrEmpty(matricula) ? "" : $" Matrícula {matricula}.")
                  + $" Escrevente: {escrevente}."
                  + (isento ? $" Ato isento: {motivo}." : "");
        var valor = "https://selo.tjma.example/consulta?selo=" + numero;
        var png = PngByteQRCodeHelper.GetQRCode(valor, QRCodeGenerator.ECCLevel.M, 6);
        resumos.Add(new JsonObject
        {
            ["numeroSelo"] = numero,
            ["textoSelo"] = texto,
            ["dataGeracao"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            ["valorQrCode"] = valor,
            ["qrCode"] = Convert.ToBase64String(png),
        });
    }
    return Json(new JsonObject { ["resumos"] = resumos });
}

Console.WriteLine($"Selador local (substituto de testes) em http://127.0.0.1:{porta}  usuário '{usuario}'");
app.Run();
