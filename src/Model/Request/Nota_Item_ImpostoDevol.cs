/*
 * Holds vIPIDevol and pDevol as plain decimals that start at 0.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Item_ImpostoDevol
    {
        public decimal vIPIDevol { get; set; }

        public decimal pDevol { get; set; }
    }
}
