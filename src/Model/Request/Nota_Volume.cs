/*
 * Holds one volume entry. Add always sets qVol, pesoL and pesoB, but sets esp, marca and nVol only
 * when they are non-empty.
 */
using System;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Volume
    {
        /// <summary>
        /// qVol is a byte, so counts run from 0 to 255.
        /// </summary>
        public byte qVol { get; set; }

        public string esp { get; set; }

        public string marca { get; set; }

        public string nVol { get; set; }

        public decimal pesoL { get; set; }

        public decimal pesoB { get; set; }

        public void Add(byte qVol, string esp, string marca, string nVol, decimal pesoL, decimal pesoB)
        {

            this.qVol = qVol;
            
            if (!String.IsNullOrEmpty(esp))
                this.esp = esp;
            
            if (!String.IsNullOrEmpty(marca))
                this.marca = marca;

            if (!String.IsNullOrEmpty(nVol))
                this.nVol = nVol;
           
            // Zero weights are stored as 0, not skipped.
            this.pesoL = pesoL;

            this.pesoB = pesoB;

        }
    }
}
