/*
 * One installment of an invoice, filled through Add.
 */
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Fatura_Dup
    {
        [DataMember(EmitDefaultValue = false)]
        public string nDup { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string dVenc { get; set; }
        /// <summary>
        /// A non-nullable decimal whose default is 0, so with EmitDefaultValue false a stored zero
        /// is left out of the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal vDup { get; set; }

        public bool Add(string pnDup, string pdVenc, decimal pvDup)
        {
            bool f = false;
            // Zero is accepted and negatives are rejected; on rejection the method returns false
            // and keeps the previous values.
            if (pvDup >= 0)
            {
                nDup = pnDup;
                dVenc = pdVenc;
                vDup = pvDup;
                f = true;
            }
            return f;
        }
    }
}
