/*
 * Sends request objects as JSON to web-service endpoints configured in oParametros and maps the
 * JSON replies to response objects. Each public operation either goes through Processar or repeats
 * its pattern inline. That pattern signs in through Autenticar unless UsaClient is set, sends with
 * a new Http_Controller, deserializes the reply and copies the exchange into jsonRequest and
 * jsonResponse. When bGenerateFile is on, the operation then appends that exchange to daily log
 * files through GenerateJsonFile. Erro and Retorno report the outcome of the most recent call.
 * oParametros must be assigned before any operation, and it also receives the session values from
 * sign-in and the last NSU from the paged manifest query.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Beltaro.NFe.MIDe.Model.Request;
using Beltaro.NFe.MIDe.Model.Response;
using System.Xml;
using Newtonsoft.Json;
using System.Collections.Generic;
using Beltaro.NFe.MIDe.Model;

namespace Beltaro.NFe.MIDe.Controller
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class MIDe_Controller
    {
        #region Variaveis
        /// <summary>
        /// Helper whose Descompacta turns the compressed payloads in replies into strings;
        /// Processar and ManifestoConsulta use it.
        /// </summary>
        private Util oUtil = new Util();
        #endregion
        #region Propriedades

        /// <summary>
        /// Settings and session holder passed with every request; every operation reads its
        /// endpoint URLs and credentials from it. Sign-in writes the company, token, user and
        /// access group back into it, and the paged manifest query writes UltimoNSU.
        /// </summary>
        public Parametros oParametros { get; set; }
        /// <summary>
        /// Outcome flag of the most recent operation: it is cleared at the start of each operation
        /// (or of its sign-in) and set on any failure, with the message in Retorno.
        /// </summary>
        public Boolean Erro { get; set; }

        /// <summary>
        /// When true, each operation appends its request and response JSON to the daily log files
        /// through GenerateJsonFile.
        /// </summary>
        public Boolean bGenerateFile { get; set; }
        /// <summary>
        /// Error text of the most recent failure; nothing clears it on success, so it is meaningful
        /// only while Erro is true.
        /// </summary>
        public String Retorno { get; set; }
        /// <summary>
        /// Request and response body of the last HTTP exchange, copied from the Http_Controller
        /// after each call; these are what GenerateJsonFile writes.
        /// </summary>
        public String jsonRequest { get; set; }
        public String jsonResponse { get; set; }
  
        #endregion

        /// <summary>
        /// Only checks that the event date is present; its format is not parsed. A null or empty
        /// value sets Erro and a Retorno message, and the calling operation then returns without
        /// contacting the service.
        /// </summary>
        private Boolean ValidaData(String pData)
        {
            if (String.IsNullOrEmpty(pData))
            {
                Erro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")],"
                        + "Data de Ocorrencia Inválida ! Data: " + pData + " ";
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Shared path for the single-request operations: sign-in if needed, a POST of pObjeto to
        /// pUrlApi, deserialization into GlobalResponse, then XML field extraction chosen by pTipo.
        /// bCompacta selects the URL-encoded send. The result is an empty GlobalResponse when
        /// sign-in fails or the send throws, and null when the reply deserializes to null; in those
        /// cases Erro and Retorno carry the reason while MensagemErro is left unset.
        /// </summary>
        private GlobalResponse Processar(object pObjeto, String pTipo, String pUrlApi, Boolean bCompacta = false)
        {
            GlobalResponse oRetorno = new GlobalResponse();
            // Starts true so that, with UsaClient set, no sign-in is attempted and the request
            // goes straight out. Erro is cleared here, so no operation inherits the previous
            // call's error.
            Erro = false;
            Boolean bAutenticado = true;
            if (!oParametros.UsaClient)
            {
                // Autenticar stores the session values in oParametros, which is then handed to the
                // send below.
                bAutenticado = Autenticar();
            }

            if (!bAutenticado)
            {
                // Replaces the message Autenticar left in Retorno with a generic one. jsonRequest
                // and jsonResponse still hold the sign-in exchange, so that is what the caller's
                // log entry records.
                Erro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], Checkout: Erro na Autenticação com o Web Service, "
                          +"Verifique os Parametros de Autenticação (ApplicationID, Usuario, Senha e URL do Serviço) ";
            }
            else
            {
                Http_Controller oHttp = new Http_Controller();
                try
                {
                    // Autorizacao passes true unless UsaClient is set; every other caller uses the
                    // default false.
                    if (bCompacta)
                    {
                        oRetorno = JsonConvert.DeserializeObject<GlobalResponse>(oHttp.SendMessageurlencoded(oParametros, pUrlApi, pObjeto, "POST"));
                    }
                    else
                    {
                        oRetorno = JsonConvert.DeserializeObject<GlobalResponse>(oHttp.SendMessage(oParametros, pUrlApi, pObjeto, "POST"));
                    }

                    // A null result is treated as a failed exchange, with the transport's sError
                    // as the reason.
                    if (oRetorno == null)
                    {
                        Retorno = oHttp.sError;
                        Erro = true;
                    }

                }
                catch (Exception ex)
                {
                    Retorno = ex.Message;

                    Erro = true;
                }

                // Copied whether the send succeeded or not, so the log reflects the last attempt.
                jsonRequest = oHttp.jsonRequest;
                jsonResponse = oHttp.jsonResponse;

                try
                {
                    // When the reply carries a compressed XML, its decompressed text replaces NFe
                    // so the parsing below works on it. Any failure here, including a null reply,
                    // is swallowed and leaves NFe unchanged.
                    if (oRetorno.XmlCompactado != null)
                    {
                        var xxml = oUtil.Descompacta(oRetorno.XmlCompactado.ToString());
                        oRetorno.NFe = xxml;
                    }
                }
                catch (Exception)
                {

                }

                try
                {
                    // A null reply has already been reported, so it skips all parsing and is
                    // returned as null.
                    if (oRetorno != null && !String.IsNullOrEmpty(oRetorno.NFe))
                    {
                        try
                        {

                            XmlDocument docxml = new XmlDocument();


                            // An NFe that is not well-formed XML throws here; the surrounding
                            // catch swallows it and the response is returned without the extracted
                            // fields.
                            docxml.Load(new StringReader(oRetorno.NFe));
                            XmlNode xnode = null;

                            // pTipo selects which element's first child holds the result fields.
                            // Other types, such as Autorizacao, Cancelar and Consultar, leave
                            // xnode null and skip the field copy.
                            switch (pTipo)
                            {
                                case "Inutilizar":
                                    if (!String.IsNullOrEmpty(oRetorno.NFe))
                                    {
                                        // If the document has no retInutNFe element, Item(0) is
                                        // null and the resulting exception ends all parsing. The
                                        // shared loop after the switch walks this same node again,
                                        // so these fields are set twice and xEvento is read as
                                        // well.
                                        XmlNodeList xList = docxml.GetElementsByTagName("retInutNFe");
                                        xnode = xList.Item(0).FirstChild;
                                        foreach (XmlNode item in xnode)
                                        {
                                            if (!String.IsNullOrEmpty(item.InnerText.ToString()))
                                            {
                                                if (item.Name == "tpAmb")
                                                    oRetorno.tpAmb = Convert.ToInt16("0" + item.InnerText.ToString().Trim());
                                                if (item.Name == "cOrgao")
                                                    oRetorno.cOrgao = item.InnerText.ToString();
                                                if (item.Name == "nSeqEvento")
                                                    oRetorno.nSeqEvento = Convert.ToInt16("0" + item.InnerText.ToString().Trim());
                                                if (item.Name == "CNPJDest")
                                                    oRetorno.CNPJCPFDest = item.InnerText.ToString();
                                                if (item.Name == "CPFDest")
                                                    oRetorno.CNPJCPFDest = item.InnerText.ToString();
                                                if (item.Name == "emailDest")
                                                    oRetorno.emailDest = item.InnerText.ToString();
                                            }
                                        }
                                    }
                                    break;

                                // Both event types read the first child of the first TretEvento
                                // element; a missing element ends parsing the same way.
                                case "ManifestoConfirma":
                                    if (!String.IsNullOrEmpty(oRetorno.NFe))
                                    {
                                        XmlNodeList xList = docxml.GetElementsByTagName("TretEvento");
                                        xnode = xList.Item(0).FirstChild;
                                    }
                                    break;

                                case "CartaCorrecao":
                                    if (!String.IsNullOrEmpty(oRetorno.NFe))
                                    {
                                        XmlNodeList xList = docxml.GetElementsByTagName("TretEvento");
                                        xnode = xList.Item(0).FirstChild;
                                    }
                                    break;

                                default:
                                    break;
                            }

                            try
                            {
                                if (xnode != null)
                                {
                                    // Copies recognised child elements into the response by name;
                                    // unknown names and empty values are ignored. A conversion
                                    // failure is caught just around this loop, so fields set
                                    // before it remain.
                                    foreach (XmlNode child in xnode)
                                    {
                                        if (!String.IsNullOrEmpty(child.InnerText.ToString()))
                                        {
                                            if (child.Name == "tpAmb")
                                                oRetorno.tpAmb = Convert.ToInt16("0" + child.InnerText.ToString().Trim());
                                            if (child.Name == "cOrgao")
                                                oRetorno.cOrgao = child.InnerText.ToString();
                                            if (child.Name == "nSeqEvento")
                                                oRetorno.nSeqEvento = Convert.ToInt16("0" + child.InnerText.ToString().Trim());

                                            // CNPJDest and CPFDest both write CNPJCPFDest. The last
                                            // of them in document order is the one that remains.
                                            if (child.Name == "xEvento")
                                                oRetorno.xEvento = child.InnerText.ToString();
                                            if (child.Name == "CNPJDest")
                                                oRetorno.CNPJCPFDest = child.InnerText.ToString();
                                            if (child.Name == "CPFDest")
                                                oRetorno.CNPJCPFDest = child.InnerText.ToString();
                                            if (child.Name == "emailDest")
                                                oRetorno.emailDest = child.InnerText.ToString();
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                    // A null reply (already reported in Retorno and Erro) skips the parsing,
                    // and all parsing errors are caught further in, so nothing reaches here.
                    throw;
                }
            }

            // Returned whether or not Erro is set; the object alone does not show a sign-in or
            // transport failure, so callers must check Erro.
            return oRetorno;
        }

        /// <summary>
        /// Signs in with a GET and copies the keyed values of AuthenticateJsonResult into
        /// oParametros: key 1 is the company, 2 the authorization token, 3 the user and 4 the
        /// access group; other keys are ignored. Returns false, with Erro and Retorno set, when the
        /// reply is null or any step throws, including a missing result list. Logs its own exchange
        /// when bGenerateFile is on.
        /// </summary>
        private Boolean Autenticar()
        {
            Boolean bRetorno = true;
            Erro = false;
            // The credentials travel as query-string parameters of a GET request, each one
            // URL-encoded so that reserved characters reach the service as they are.
            String Autenticacao = oParametros.API_Autenticacao
                                + "?applicationId=" + Uri.EscapeDataString(oParametros.ApplicationID)
                                + "&password=" + Uri.EscapeDataString(oParametros.Senha)
                                + "&username=" + Uri.EscapeDataString(oParametros.Usuario);
            Http_Controller oHttp = new Http_Controller();
            try
            {
                // GET with no body; all parameters are in the URL built above.
                AutenticacaoResponse oRetorno = JsonConvert.DeserializeObject<AutenticacaoResponse>(oHttp.SendMessage(oParametros, Autenticacao, null, "GET"));
                if (oRetorno == null)
                {
                    Retorno = oHttp.sError;
                    Erro = true;
                    bRetorno = false;

                }
                else
                {
                    foreach (Authenticatejsonresult item in oRetorno.AuthenticateJsonResult)
                    {
                        switch (item.Key)
                        {
                            case 1:
                                oParametros.CurrentCompany = item.Value;
                                break;
                            case 2:
                                oParametros.AutorizationToken = item.Value;
                                break;
                            case 3:
                                oParametros.CurrentUser = item.Value;
                                break;
                            case 4:
                                oParametros.AccessGroup = item.Value;
                                break;
                            default:
                                break;
                        }
                    }
                }

            }
            catch (Exception)
            {
                // On an exception, the message is taken from the transport's sError rather than
                // from the exception.
                Retorno = oHttp.sError;
                Erro = true;
                bRetorno = false;
            }
            jsonRequest = oHttp.jsonRequest;
            jsonResponse = oHttp.jsonResponse;

            if (bGenerateFile)
            {

                GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "");
            }

            if (Erro)
            {
                bRetorno = false;
            }
            return bRetorno;
        }

        /// <summary>
        /// Appends the last request and response JSON to per-day files under the temp folder, in a
        /// subfolder named after the host process. Each entry is one line: ActionName, numeroCartao
        /// and the JSON, separated by spaces. Empty JSON is not written, and any failure, such as a
        /// folder that cannot be created, is swallowed so that logging never changes the
        /// operation's result.
        /// </summary>
        private void GenerateJsonFile(string ActionName, string numeroCartao)
        {
            string pathLogBeltaro = System.IO.Path.GetTempPath();


            string requestfilepath = string.Empty;
            string responsefilepath = string.Empty;
            string filename;
            string processo = string.Empty;

            try
            {

                CultureInfo culinfo = new CultureInfo("pt-BR");
                DateTime Hoje = DateTime.Now;
                Hoje = Hoje.Date;
                // The pt-BR culture with "yyyyMMdd" gives plain digits, so all calls on the same
                // local day append to the same two files.
                filename = Hoje.ToString("yyyyMMdd", culinfo.DateTimeFormat);

                // The executable name selects the log subfolder. The four recognised names map to
                // two fixed folder names, and any other name is used as it stands, upper-cased.
                using (Process currentProcess = Process.GetCurrentProcess())
                {
                    if (currentProcess != null)
                    {
                        processo = currentProcess.MainModule.ModuleName.Trim().ToUpper();
                        if (processo.ToUpper() == "LPLIB.EXE" || processo.ToUpper() == "LPMLIB.EXE")
                        {
                            processo = "BeltaroPOS";
                        }
                        else if (processo.ToUpper() == "LPELIB.EXE" || processo.ToUpper() == "LPEMLIB.EXE")
                        {
                            processo = "BeltaroPOS-e";
                        }
                    }
                }

                // An empty name, or one beginning with "VFP", falls back to the default folder. A
                // name shorter than three characters makes Substring throw; the catch swallows it
                // and nothing is logged.
                if (String.IsNullOrEmpty(processo) || processo.ToUpper().Trim().Substring(0, 3) == "VFP") processo = "Beltaro";

                // Separators are hard-coded backslashes, so this layout assumes Windows paths.
                pathLogBeltaro = string.Format("{0}\\{1}\\Log", pathLogBeltaro, processo);
                if (!System.IO.Directory.Exists(pathLogBeltaro))
                {
                    System.IO.Directory.CreateDirectory(pathLogBeltaro);
                }
                //Request
                if (!string.IsNullOrEmpty(jsonRequest))
                {
                    requestfilepath = string.Format("{0}\\GC_REQUEST_{1}.txt", pathLogBeltaro, filename);


                    // lock(this) serialises appends among threads that share this instance; other
                    // instances or processes writing the same file are not covered by it.
                    lock (this)
                    {
                        System.IO.File.AppendAllText(requestfilepath, ActionName + " " + numeroCartao + " " + jsonRequest + "\n");
                    }
                }
                //Response
                if (!string.IsNullOrEmpty(jsonResponse))
                {
                    responsefilepath = string.Format("{0}\\GC_RESPONSE_{1}.txt", pathLogBeltaro, filename);


                    lock (this)
                    {
                        System.IO.File.AppendAllText(responsefilepath, ActionName + " " + numeroCartao + " " + jsonResponse + "\n");
                    }
                }
            }
            catch
            {
                //não faz nada
            }
        }

        /// <summary>
        /// This is the only operation sent URL-encoded, and only when UsaClient is off. No date
        /// check is made before sending.
        /// </summary>
        public GlobalResponse Autorizacao(Model.Request.Nota oNota)
        {

            GlobalResponse oRetorno = Processar(oNota, "Autorizacao", oParametros.API_Autorizacao,(oParametros.UsaClient ? false : true));

            if (bGenerateFile)
            {
                GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "");
            }


            return oRetorno;

        }

        public GlobalResponse Cancelar(Cancelar oCancelar)
        {
            GlobalResponse oRetorno=null;
            // A missing dhEvento skips the service call and returns a response whose MensagemErro
            // holds the validation message. The log entry then records whatever JSON the previous
            // exchange left.
            if (ValidaData(oCancelar.dhEvento))
            {
                 oRetorno = Processar(oCancelar, "Cancelar", oParametros.API_Cancelar);
            }
            else
            {
                oRetorno = new GlobalResponse();
                oRetorno.MensagemErro = Retorno;
            }
            if (bGenerateFile)
            {
                GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "ChaveNFe: " + oCancelar.chNFe);
            }

            return oRetorno;

        }

        /// <summary>
        /// Follows Cancelar's flow, with pTipo CartaCorrecao, so Processar reads the TretEvento
        /// fields from the reply.
        /// </summary>
        public GlobalResponse CartaCorrecao(CartaCorrecao oCartaCorrecao)
        {
            GlobalResponse oRetorno =null;
            if (ValidaData(oCartaCorrecao.dhEvento))
            {
                oRetorno = Processar(oCartaCorrecao, "CartaCorrecao", oParametros.API_CartaCorrecao);
            }
            else
            {
                oRetorno = new GlobalResponse();
                oRetorno.MensagemErro = Retorno;
            }
            if (bGenerateFile)
            {
                GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "ChaveNFe: " + oCartaCorrecao.chNFe);
            }

            return oRetorno;

        }

        /// <summary>
        /// No date check is made. Processar extracts no XML fields for this pTipo beyond
        /// decompressing NFe. The log entry adds the CNPJ, number and series.
        /// </summary>
        public GlobalResponse Consultar(Consultar oConsultar)
        {

            GlobalResponse oRetorno = Processar(oConsultar, "Consultar", oParametros.API_Consultar);
            if (bGenerateFile)
            {
                GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "CNPJ: " + oConsultar.CNPJ + " NF: "+oConsultar.nNF.ToString()+"-"+oConsultar.serie.ToString());
            }

            return oRetorno;

        }

        /// <summary>
        /// pTipo Inutilizar makes Processar copy fields from the retInutNFe element; the log entry
        /// records the CNPJ and the number range.
        /// </summary>
        public GlobalResponse Inutilizar(Inutilizar oInutilizar)
        {

            GlobalResponse oRetorno = Processar(oInutilizar, "Inutilizar", oParametros.API_Inutilizar);
            if (bGenerateFile)
            {
                GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "CNPJ: " + oInutilizar.CNPJ + " NF de "+oInutilizar.nNFIni.ToString()+" até "+oInutilizar.nNFFin.ToString());
            }

            return oRetorno;

        }

        /// <summary>
        /// Collects every page of recipient keys. With an empty chNFe, it re-posts oMConsultar in a
        /// loop, each pass carrying the UltimoNSU the previous page stored. The loop stops on a
        /// page with no keys, a reply without compressed data, a null reply or any error. With a
        /// chNFe, it posts one request holding just the key and CNPJ. The pages' JSON arrays are
        /// joined into Retorno_Descompactado and their keys into ChavesDestinacaoList.
        /// </summary>
        public ManifestoConsultaResponse ManifestoConsulta(ManifestoConsulta oMConsultar)
        {
            ManifestoConsultaResponse oRetorno = new ManifestoConsultaResponse();
            // Starts empty so that the first page is stored without a leading comma. It stays
            // empty, not "[]", when sign-in fails.
            oRetorno.Retorno_Descompactado = "";
            Erro = false;
            Boolean bAutenticado = true;
            if (!oParametros.UsaClient)
            {
                bAutenticado = Autenticar();
            }

            if (!bAutenticado)
            {
                Erro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")],"
                        + "Checkout: Erro na Autenticação com o Web Service ";
            }
            else
            {

                // FimLote stays true while another page should be requested; every exit path sets
                // it to false.
                bool FimLote = true;
                while (FimLote)
                {
                    Http_Controller oHttp = new Http_Controller();

                    // A fresh object on each pass, so a failed pass cannot reuse the previous
                    // page's data.
                    ManifestoConsultaResponse xRetorno = new ManifestoConsultaResponse();
                    try
                    {
                        // A null chNFe makes Equals throw; the catch records the error and ends
                        // the loop.
                        if (oMConsultar.chNFe.Equals(""))
                            xRetorno = JsonConvert.DeserializeObject<ManifestoConsultaResponse>(oHttp.SendMessage(oParametros, oParametros.API_ManifestoConsulta, oMConsultar, "POST"));
                        else
                        {
                            ManifestoConsulta2 pobj = new ManifestoConsulta2();
                            pobj.chNFe = oMConsultar.chNFe;
                            pobj.CNPJ = oMConsultar.CNPJ;
                            xRetorno = JsonConvert.DeserializeObject<ManifestoConsultaResponse>(oHttp.SendMessage(oParametros, oParametros.API_ManifestoConsulta, pobj, "POST"));
                            FimLote = false;
                        }
                        if (xRetorno == null)
                        {
                            Retorno = oHttp.sError;
                            Erro = true;
                            FimLote = false;
                        }
                    }
                    catch (Exception)
                    {
                        Retorno = oHttp.sError;
                        Erro = true;
                        FimLote = false;
                    }
                    jsonRequest = oHttp.jsonRequest;
                    jsonResponse = oHttp.jsonResponse;

                    try
                    {
                        if (xRetorno != null && xRetorno.Retorno_Compactado != null)
                        {

                            // obtem o xml descompactado em uma string.
                            var xxml = oUtil.Descompacta(xRetorno.Retorno_Compactado.ToString());
                            xRetorno.Retorno_Descompactado = xxml;
                            // Each page is a JSON array. Its outer brackets are removed so the pages
                            // can be joined with commas and wrapped once at the end. For example,
                            // pages "[a,b]" and "[c]" give "[a,b,c]".
                            xRetorno.Retorno_Descompactado = xRetorno.Retorno_Descompactado.Trim();
                            // A payload shorter than two characters makes Substring throw; the
                            // catch records it and ends the loop.
                            xRetorno.Retorno_Descompactado = xRetorno.Retorno_Descompactado.Substring(1, xRetorno.Retorno_Descompactado.Length - 2);

                            // Parses the untrimmed text, so the list comes from the full array,
                            // brackets included.
                            xRetorno.ChavesDestinacaoList = JsonConvert.DeserializeObject<List<ChavesDestinacao>>(xxml);

                            xRetorno.ChavesDestinacaoQtde = xRetorno.ChavesDestinacaoList.Count;
                            // A page with no keys, for example "[]", ends the loop and is not
                            // appended, so no empty entry appears between commas.
                            if(xRetorno.ChavesDestinacaoList.Count > 0)
                            {
                                foreach (ChavesDestinacao objChaveDesti in xRetorno.ChavesDestinacaoList)
                                {
                                    oRetorno.ChavesDestinacaoList.Add(objChaveDesti);
                                }
                                oRetorno.NSU = xRetorno.NSU ;
                                // The NSU is stored in three places: the result, the shared
                                // settings, and the request object, which the next pass posts
                                // again.
                                oParametros.UltimoNSU = xRetorno.NSU;
                                oMConsultar.UltimoNSU = xRetorno.NSU;
                                if (oRetorno.Retorno_Descompactado.Length == 0)
                                    oRetorno.Retorno_Descompactado = xRetorno.Retorno_Descompactado;
                                else
                                    oRetorno.Retorno_Descompactado = oRetorno.Retorno_Descompactado + "," + xRetorno.Retorno_Descompactado;
                                oRetorno.ChavesDestinacaoQtde = oRetorno.ChavesDestinacaoList.Count;
                            }
                            else
                                FimLote = false;
                        }
                        else
                            FimLote = false;
                    }
                    catch (Exception e)
                    {
                        Retorno = e.Message;

                        Erro = true;
                        FimLote = false;
                    }

                    // Logs inside the loop, so each page gets its own entry.
                    if (bGenerateFile)
                    {

                        GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "CNPJ: "+ oMConsultar.CNPJ);
                    }


                }
                // Wraps the joined pages once; with no page appended, the result is "[]".
                oRetorno.Retorno_Descompactado = "[" + oRetorno.Retorno_Descompactado + "]";

            }
            return oRetorno;
        }

        public GlobalResponse ManifestoConfirma(ManifestoConfirma oMConfirmar)
        {

            GlobalResponse oRetorno = null;
            if (ValidaData(oMConfirmar.dhEvento))
            {
                // The endpoint here is URL_Servico joined with the API path, whereas Cancelar and
                // CartaCorrecao pass their setting unchanged.
                oRetorno = Processar(oMConfirmar, "ManifestoConfirma", oParametros.URL_Servico + oParametros.API_ManifestoConfirma);
            }
            else
            {
                oRetorno = new GlobalResponse();
                oRetorno.MensagemErro = Retorno;
            }
            if (bGenerateFile)
            {
                GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "CNPJ: " + oMConfirmar.CNPJDest + " ChaveNFe : " + oMConfirmar.chNFe);
            }


            return oRetorno;

        }

        /// <summary>
        /// Single POST to URL_Servico plus API_ConsultaCadastro. A null reply is returned as null;
        /// an exception returns the empty CadastroResponse created above. Both cases set Erro and
        /// Retorno.
        /// </summary>
        public CadastroResponse ConsultaCadastro(ConsultaCadastro oCCadastro)
        {
            CadastroResponse oRetorno = new CadastroResponse();
            Erro = false;
            Boolean bAutenticado = true;
            if (!oParametros.UsaClient)
            {
                bAutenticado = Autenticar();
            }

            if (!bAutenticado)
            {
                Erro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")],"
                        + "Checkout: Erro na Autenticação com o Web Service ";
            }
            else
            {
                Http_Controller oHttp = new Http_Controller();
                try
                {
                    oRetorno = JsonConvert.DeserializeObject<CadastroResponse>(oHttp.SendMessage(oParametros, oParametros.URL_Servico + oParametros.API_ConsultaCadastro, oCCadastro, "POST"));
                    if (oRetorno == null)
                    {
                        Retorno = oHttp.sError;
                        Erro = true;
                    }

                }
                catch (Exception)
                {
                    Retorno = oHttp.sError;
                    Erro = true;
                }

                jsonRequest = oHttp.jsonRequest;
                jsonResponse = oHttp.jsonResponse;



                // This sits inside the else branch, so a sign-in failure writes no entry for this
                // operation, though Autenticar may have logged its own.
                if (bGenerateFile)
                {

                    // CNPJ and CPF are concatenated directly; when one of them is empty, the entry
                    // shows only the other.
                    GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "CNPJ/CPF Consultado: " + oCCadastro.CNPJ + oCCadastro.CPF);
                }
            }
            return oRetorno;
        }

        /// <summary>
        /// Does not sign in first. It relies on whatever session values oParametros already holds,
        /// and Erro is cleared before the call.
        /// </summary>
        public UltimaNotaResponse UltimaNota(String cNPJ, String serie)
        {
            UltimaNotaResponse oRetorno = new UltimaNotaResponse();
            Erro = false;
            Http_Controller oHttp = new Http_Controller();
            try
            {
                // cNPJ and serie are placed in the query string as given; with CNPJ "1" and serie
                // "2", the path ends in "?CNPJ=1&Serie=2".
                String path = $"{oParametros.API_UltimaNumeracao}?CNPJ={cNPJ}&Serie={serie}";

                oRetorno = JsonConvert.DeserializeObject<UltimaNotaResponse>(oHttp.SendMessage(oParametros, path, null, "GET"));

                // A null reply is returned as null, with Erro and Retorno set.
                if (oRetorno == null)
                {
                    Retorno = oHttp.sError;
                    Erro = true;
                }

            }
            catch (Exception)
            {
                Retorno = oHttp.sError;
                Erro = true;
            }

            jsonRequest = oHttp.jsonRequest;
            jsonResponse = oHttp.jsonResponse;

            if (bGenerateFile)
            {
                GenerateJsonFile("Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]", "CNPJ/CPF Consultado: " + cNPJ + " Serie : " + serie);
            }

            return oRetorno;
        }
    }
}
