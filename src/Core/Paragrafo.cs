namespace ObreTro.Core;

/// <summary>
/// Diagramação de parágrafos: quebra palavra a palavra pela largura útil, permite negrito e sublinhado
/// dentro do texto, recuo da primeira linha e justificação.
/// </summary>
public static class Paragrafo
{
    /// <summary>Uma palavra (com os trechos de formatação que a compõem) e seu avanço.</summary>
    private sealed class Palavra
    {
        public List<Trecho> Trechos = new();
        public double Largura;
    }

    /// <summary>Peça posicionada numa linha diagramada.</summary>
    public sealed class Peca
    {
        public string Texto;
        public bool Negrito, Sublinhado;
        public double X, Largura;
    }

    /// <summary>Linha já diagramada: peças posicionadas e segmentos sublinhados (cobrem a ligação entre peças).</summary>
    public sealed class LinhaDiagramada
    {
        public List<Peca> Pecas = new();
        /// <summary>Faixas sublinhadas: (início, fim), relativos à origem da linha.</summary>
        public List<(double Inicio, double Fim)> Sublinhas = new();
    }

    /// <summary>Diagrama um parágrafo em linhas prontas (para comprimento e posição), considerando a indentação já resolvida.</summary>
    public static List<LinhaDiagramada> Diagramar(IList<Trecho> trechos, double larguraMm, double tamanho, double recuoMm, bool justificar)
    {
        var palavras = new List<Palavra>();
        Palavra atual = null;
        foreach (var seg in trechos)
        {
            // Line breaks count as spaces. Every piece after the first in a segment starts a new
            // word, so a word can span segments (e.g. a bold part inside one word). Empty pieces
            // from repeated spaces are dropped.
            var pedacos = (seg.Texto ?? "").Replace("\r", " ").Replace("\n", " ").Split(' ');
            for (int i = 0; i < pedacos.Length; i++)
            {
                if (i > 0 && atual != null) { palavras.Add(atual); atual = null; }
                if (pedacos[i].Length == 0) continue;
                atual ??= new Palavra();
                atual.Trechos.Add(new Trecho(pedacos[i], seg.Negrito, seg.Sublinhado));
            }
        }
        if (atual != null) palavras.Add(atual);
        foreach (var pl in palavras)
            foreach (var s in pl.Trechos)
                pl.Largura += Helvetica.LarguraMm(s.Texto, s.Negrito, tamanho);
        var espaco = Helvetica.LarguraMm(" ", false, tamanho);

        // quebra em linhas
        var linhas = new List<List<Palavra>>();
        var atualLinha = new List<Palavra>();
        double usada = 0;
        foreach (var p in palavras)
        {
            // Only the first line loses recuoMm of width.
            double larg = larguraMm - (linhas.Count == 0 ? recuoMm : 0);
            double comPalavra = atualLinha.Count == 0 ? p.Largura : usada + espaco + p.Largura;
            // A word wider than the line still goes alone on a line and overflows it.
            if (atualLinha.Count > 0 && comPalavra > larg)
            { linhas.Add(atualLinha); atualLinha = new List<Palavra>(); usada = p.Largura; atualLinha.Add(p); }
            else { atualLinha.Add(p); usada = comPalavra; }
        }
        if (atualLinha.Count > 0) linhas.Add(atualLinha);

        // diagrama cada linha já com o recuo de primeira linha
        var resultado = new List<LinhaDiagramada>();
        for (int li = 0; li < linhas.Count; li++)
        {
            var linha = linhas[li];
            double recuo = li == 0 ? recuoMm : 0, larg = larguraMm - recuo;
            double somaPalavras = 0;
            foreach (var p in linha) somaPalavras += p.Largura;
            bool ultima = li == linhas.Count - 1;
            // Gaps are stretched so the words fill larg. The last line and one-word lines keep the
            // normal space. Example: larg 100, words totalling 85 and 4 words give 5 mm gaps.
            double esp = justificar && !ultima && linha.Count > 1 ? (larg - somaPalavras) / (linha.Count - 1) : espaco;

            var diagramada = new LinhaDiagramada();
            double x = recuo;
            bool unida = false;
            double fimAnterior = 0;
            for (int pi = 0; pi < linha.Count; pi++)
            {
                var p = linha[pi];
                // Fills the gap with an underline only when the previous word ends underlined and
                // this one starts underlined.
                if (pi > 0 && unida && p.Trechos[0].Sublinhado)
                    diagramada.Sublinhas.Add((fimAnterior, x));
                foreach (var s in p.Trechos)
                {
                    double w = Helvetica.LarguraMm(s.Texto, s.Negrito, tamanho);
                    diagramada.Pecas.Add(new Peca { Texto = s.Texto, Negrito = s.Negrito, Sublinhado = s.Sublinhado, X = x, Largura = w });
                    if (s.Sublinhado) diagramada.Sublinhas.Add((x, x + w));
                    x += w;
                }
                unida = p.Trechos[^1].Sublinhado;
                fimAnterior = x;
                x += esp;
            }
            resultado.Add(diagramada);
        }
        return resultado;
    }

    /// <summary>Desenha uma linha diagramada numa origem (x0, yBase).</summary>
    public static void DesenharLinha(PdfPagina pg, LinhaDiagramada l, double x0, double yBase, double tamanho)
    {
        foreach (var pc in l.Pecas)
        {
            pg.Texto(x0 + pc.X, yBase, pc.Texto, pc.Negrito, tamanho);
        }
        // Underlines are drawn after all the text, offset from the baseline.
        foreach (var s in l.Sublinhas)
            pg.Linha(x0 + s.Inicio, yBase + 0.45, x0 + s.Fim, yBase + 0.45, 0.22);
    }
}
