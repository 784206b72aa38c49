/*
 * Declares an empty internal class with only a parameterless constructor.
 */
using Beltaro.NFe.MIDe.Model;

namespace Beltaro.NFe.MIDe
{
    class Alteracoes
    {
        public Alteracoes()
        {
        }
    }
}
