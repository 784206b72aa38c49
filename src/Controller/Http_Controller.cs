using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Beltaro.NFe.MIDe.Model;
using Newtonsoft.Json;

namespace Beltaro.NFe.MIDe.Controller
{
    /// <summary>
    /// Envia os pacotes ao serviço MIDe. Em caso de falha (exceção ou status sem sucesso) sError
    /// recebe o motivo e o retorno é uma string vazia. jsonRequest e jsonResponse guardam o que foi
    /// enviado e o que voltou.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class Http_Controller
    {
        // Membros nulos ficam fora do JSON (Nota_Repository deixa sem valor os totais zerados)
        private static readonly JsonSerializerSettings oJson = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };

        public String sError { get; set; }
        public String jsonRequest { get; set; }
        public String jsonResponse { get; set; }

        /// <summary>
        /// Envia pObjeto como JSON, sem os membros nulos. Um GET vai sem corpo.
        /// </summary>
        public String SendMessage(Parametros oParametros, String pUrl, object pObjeto, String pMetodo)
        {
            jsonRequest = pObjeto == null ? String.Empty : JsonConvert.SerializeObject(pObjeto, oJson);
            HttpContent vConteudo = pMetodo == "GET" ? null : new StringContent(jsonRequest, Encoding.UTF8, "application/json");
            return Enviar(oParametros, pUrl, pMetodo, vConteudo);
        }

        /// <summary>
        /// Envia o JSON de pObjeto compactado (como Util.Descompacta o lê) em um único campo de formulário.
        /// </summary>
        public String SendMessageurlencoded(Parametros oParametros, String pUrl, object pObjeto, String pMetodo)
        {
            jsonRequest = JsonConvert.SerializeObject(pObjeto, oJson);
            HttpContent vConteudo = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("jsonCompactado", new Util().Compacta(jsonRequest)) });
            return Enviar(oParametros, pUrl, pMetodo, vConteudo);
        }

        private String Enviar(Parametros oParametros, String pUrl, String pMetodo, HttpContent pConteudo)
        {
            jsonResponse = String.Empty;
            // Um caminho vai depois de URL_Servico; um endereço completo segue como está.
            String vUrl = pUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? pUrl : oParametros.URL_Servico + pUrl;
            try
            {
                using (HttpClient oClient = new HttpClient())
                using (HttpRequestMessage oRequest = new HttpRequestMessage(new HttpMethod(pMetodo), vUrl) { Content = pConteudo })
                {
                    // Fora do modo client, cada pedido leva os valores da sessão que Autenticar guardou.
                    if (!oParametros.UsaClient)
                    {
                        AdicionarCabecalho(oRequest, "AutorizationToken", oParametros.AutorizationToken);
                        AdicionarCabecalho(oRequest, "CurrentCompany", oParametros.CurrentCompany);
                        AdicionarCabecalho(oRequest, "CurrentUser", oParametros.CurrentUser);
                        AdicionarCabecalho(oRequest, "AccessGroup", oParametros.AccessGroup);
                    }

                    using (HttpResponseMessage oResponse = oClient.SendAsync(oRequest).GetAwaiter().GetResult())
                    {
                        jsonResponse = oResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (oResponse.IsSuccessStatusCode) return jsonResponse;

                        sError = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], "
                               + "Erro no Web Service: " + (int)oResponse.StatusCode + " " + oResponse.ReasonPhrase + " " + jsonResponse;
                    }
                }
            }
            catch (Exception ex)
            {
                sError = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], "
                       + "Erro na comunicação com o Web Service " + vUrl + ": " + ex.Message + " " + ex.InnerException?.Message;
            }
            return String.Empty;
        }

        private static void AdicionarCabecalho(HttpRequestMessage oRequest, String pNome, String pValor)
        {
            if (!String.IsNullOrEmpty(pValor)) oRequest.Headers.TryAddWithoutValidation(pNome, pValor);
        }
    }
}
