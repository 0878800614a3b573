/*
 * Holds the fields of a license and derives from them its expiry date, whether it is perpetual,
 * display texts and module checks. ResultadoLicenca pairs such data with a status, a message and
 * an offline flag, and ErroAtivacao carries a code along with an activation error message.
 */
using System;

using System.Collections.Generic;

using System.Globalization;

using System.Linq;



namespace ObreTro.Core;



/// <summary>Dados de uma licença.</summary>

public sealed class DadosLicenca

{

    public int V { get; set; }

    public long Id { get; set; }

    public string Software { get; set; } = "";

    public string ChaveFinal { get; set; } = "";

    public ClienteLicenca Cliente { get; set; } = new();

    public string Plano { get; set; } = "";

    public string? Validade { get; set; }

    public int Estacoes { get; set; }

    public List<string> Modulos { get; set; } = new();

    public string Maquina { get; set; } = "";

    public string EmitidaEm { get; set; } = "";

    public string RenovarAte { get; set; } = "";

    public string Emissor { get; set; } = "";



    /// <summary>Data real de vencimento (null para perpétua).</summary>

    public DateTime? ValidadeData =>

        DateTime.TryParseExact(Validade ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,

            DateTimeStyles.None, out var d) ? d : null;



    /// <summary>Até quando a renovação foi cobrada.</summary>

    public DateTime? RenovarAteUtc => Licenca.DataUtc(RenovarAte);

    /// <summary>
    /// Like RenovarAteUtc, this passes the raw string to Licenca.DataUtc and exposes whatever
    /// nullable date it returns.
    /// </summary>
    public DateTime? EmitidaEmUtc => Licenca.DataUtc(EmitidaEm);



    /// <summary>
    /// True when Plano is "perpetua" in any letter case, or when Validade is null, empty or not
    /// exactly in yyyy-MM-dd form. A day-first date therefore also counts as perpetual.
    /// </summary>
    public bool Perpetua => string.Equals(Plano, "perpetua", StringComparison.OrdinalIgnoreCase)

        || ValidadeData is null;

    /// <summary>
    /// The date branch is reached only when ValidadeData has a value, because Perpetua already
    /// covers the null case.
    /// </summary>
    public string PlanoTexto => Perpetua ? "Perpétua" : $"Assinatura até {ValidadeData:dd/MM/yyyy}";

    /// <summary>
    /// Only ChaveFinal is shown, after a fixed masked prefix.
    /// </summary>
    public string ChaveMascarada => "DMK-•••••-•••••-•••••-" + ChaveFinal;



    /// <summary>
    /// A null or empty module list grants every module. Otherwise the name must match one entry,
    /// ignoring case.
    /// </summary>
    public bool TemModulo(string m) => Modulos == null || Modulos.Count == 0

        || Modulos.Any(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase));

}



public sealed class ClienteLicenca

{

    public string Nome { get; set; } = "";

    public string? Documento { get; set; }

    public string? Cns { get; set; }

}



public sealed class ResultadoLicenca

{

    public SituacaoLicenca Situacao { get; set; }

    public DadosLicenca? Dados { get; set; }

    public string Mensagem { get; set; } = "";

    /// <summary>
    /// True only for SituacaoLicenca.Valida; every other status reads as invalid.
    /// </summary>
    public bool Valida => Situacao == SituacaoLicenca.Valida;

    /// <summary>Validou offline.</summary>

    public bool Offline { get; set; }

}



public sealed class ErroAtivacao : Exception

{

    public string Codigo { get; }

    /// <summary>
    /// The message goes to the base Exception and the code is kept apart in Codigo.
    /// </summary>
    public ErroAtivacao(string codigo, string mensagem) : base(mensagem) => Codigo = codigo;

}
