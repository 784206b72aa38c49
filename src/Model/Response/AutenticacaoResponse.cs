/*
 * Authentication reply holding an array of integer-keyed string entries.
 */
namespace Beltaro.NFe.MIDe.Model.Response
{
    public class AutenticacaoResponse
    {
        public Authenticatejsonresult[] AuthenticateJsonResult { get; set; }

    }

    public class Authenticatejsonresult
    {
        public int Key { get; set; }
        public string Value { get; set; }
    }

}
