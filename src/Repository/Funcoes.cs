/*
 * Lenient converters from text: the numeric ones trim the input and return 0 when parsing fails
 * instead of throwing. TratarString maps null or empty input to null, or to an empty string when
 * asked, and trims anything else.
 */
using System;

namespace Beltaro.NFe.MIDe.Repository
{
    public static class Funcoes
    {
        public static int TratarInt(string pConteudo)
        {
            int num = 0;

            int.TryParse(pConteudo.Trim(), out num);

            return num;
        }

        public static decimal TratarValor(string pConteudo)
        {
            decimal num;
            num = 0;
            decimal.TryParse(pConteudo.Trim(), out num);

            return num;
        }

        public static byte TratarByte(string pConteudo)
        {
            byte num = 0;

            byte.TryParse(pConteudo.Trim(), out num);

            return num;
        }

        public static string TratarString(string pConteudo, bool oDefault = false)
        {
            return String.IsNullOrEmpty(pConteudo) ? (oDefault ? string.Empty : null) : pConteudo.Trim();
        }
    }
}
