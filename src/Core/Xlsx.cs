/*
 * Writes a one-sheet .xlsx in which every cell is an inline text string. The rows are first
 * rendered as XML into a buffer. The five package parts (content types, root relationships,
 * workbook, workbook relationships and the sheet) are then written into a ZIP at a temporary path,
 * which is finally moved over the destination.
 */
using System.IO.Compression;
using System.Security;
using System.Text;

namespace ObreTro.Core;

/// <summary>Planilha do Excel (.xlsx, SpreadsheetML) com uma aba: cabeçalho e linhas de texto.</summary>
public static class Xlsx
{
    public static void Salvar(string caminho, string planilha, IList<string> cabecalho, IEnumerable<IList<string>> linhas)
    {
        var dados = new StringBuilder();
        int n = 0;
        // Rows are numbered from 1 in call order, so the header is always row 1. Each cell
        // reference joins the Coluna letter with the row number: the third cell of the second row
        // is "C2". A null cell is written as empty text, and every value is XML-escaped.
        void Linha(IList<string> celulas)
        {
            n++;
            dados.Append("<row r=\"").Append(n).Append("\">");
            for (int c = 0; c < celulas.Count; c++)
                dados.Append("<c r=\"").Append(Coluna(c)).Append(n).Append("\" t=\"inlineStr\"><is><t>")
                     .Append(SecurityElement.Escape(celulas[c] ?? "")).Append("</t></is></c>");
            dados.Append("</row>");
        }
        Linha(cabecalho);
        foreach (var l in linhas) Linha(l);

        // The ZIP is built beside the target and only moved over it after it closes, so an
        // exception while writing leaves any existing file at caminho unchanged.
        var tmp = caminho + ".tmp";
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            void Parte(string nome, string xml)
            {
                // The encoding has no BOM, so the XML declaration is the first content of each
                // part.
                using var w = new StreamWriter(zip.CreateEntry(nome).Open(), new UTF8Encoding(false));
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
            }
            const string Pkg = "http://schemas.openxmlformats.org/package/2006/";
            const string Doc = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            Parte("[Content_Types].xml", $"<Types xmlns=\"{Pkg}content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
            Parte("_rels/.rels", $"<Relationships xmlns=\"{Pkg}relationships\"><Relationship Id=\"rId1\" Type=\"{Doc}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            // The sheet name is escaped too. Its r:id points to the rId1 relationship that the
            // next part maps to worksheets/sheet1.xml.
            Parte("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Doc}\"><sheets><sheet name=\"{SecurityElement.Escape(planilha)}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Parte("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{Pkg}relationships\"><Relationship Id=\"rId1\" Type=\"{Doc}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            Parte("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{Main}\"><sheetData>{dados}</sheetData></worksheet>");
        }
        File.Move(tmp, caminho, true);
    }

    /// <summary>A, B, …, Z, AA, AB…</summary>
    private static string Coluna(int i) => i < 26 ? ((char)('A' + i)).ToString() : Coluna(i / 26 - 1) + (char)('A' + i % 26);
}
