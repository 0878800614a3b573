using System;
using System.Globalization;

namespace ObreTro.Core
{
    /// <summary>
    /// Número Nacional de Matrícula (Provimento 149/CNJ). Determinístico: mesma matrícula → mesmo código.
    /// CNS(6) + "2" + matrícula(7) + dígitos verificadores(2) (módulo 97 desse número seguido de "00"), no formato NNNNNN.2.NNNNNNN-DD.
    /// </summary>
    public static class Cnm
    {
        /// <summary>Calcula o CNM a partir do CNS da serventia (6 dígitos) e do número da matrícula.</summary>
        public static string Calcular(string cns, long matricula)
        {
            string cns6 = Formatos.Digitos(cns);
            if (cns6.Length != 6)
                throw new InvalidOperationException("O CNS da serventia precisa ter 6 dígitos. Cadastre-o em Configurações > Serventia.");
            if (matricula <= 0)
                throw new InvalidOperationException("Número de matrícula inválido.");

            // D7 pads to 7 digits, so 123 becomes 0000123.
            string mat7 = matricula.ToString("D7", CultureInfo.InvariantCulture);
            // base que alimenta os dígitos verificadores: <CNS><2><matrícula><00>
            string baseStr = cns6 + "2" + mat7 + "00";
            int resto = 0;
            foreach (char c in baseStr)
                resto = (resto * 10 + (c - '0')) % 97;            // número longo demais para int: reduz passo a passo
            // resto is 0..96, so dv is 2..98. D2 pads it to two digits.
            int dv = 98 - resto;
            return cns6 + ".2." + mat7 + "-" + dv.ToString("D2", CultureInfo.InvariantCulture);
        }
    }
}
