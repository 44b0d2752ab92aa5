/*
 * Processes request files dropped into a Sorgu folder and answers each one with a file in the
 * matching Cevap folder. Start reads a bracketed, CRLF-separated text file, picks the operation
 * from its first line and hands the file path to one handler per operation. Each handler reads its
 * fields by fixed line index, builds the two SOAP clients through GenerateService if they don't
 * exist yet, and calls the helper or prescription service. ProcessResponse then writes an [OK] or
 * [HATA] answer and deletes the request. Signed operations also write an XML file, have FrmImzala
 * sign it and send the signed bytes.
 */
using System;
using System.Linq;
using System.Text;

namespace draleVio.Business
{
    /// <summary>
    /// Every handler shares the client fields, the credentials and the Test flag held on one
    /// instance, so the first request that builds the clients fixes the endpoints and credentials
    /// used for every later file on this instance.
    /// </summary>
    public class Process
    {

        /// <summary>
        /// Start sets this again from each request's content before dispatching. GenerateService
        /// reads it only while it is building the clients, so it changes the endpoints only for the
        /// request that first builds them.
        /// </summary>
        private bool Test = false;
        /// <summary>
        /// Set only after both clients have been opened. If building or opening throws, it stays
        /// false and the next request tries to build both clients again.
        /// </summary>
        private bool _generated = false;
        /// <summary>
        /// Client for the helper-service operations used by the list and lookup handlers; it stays
        /// null until GenerateService has run.
        /// </summary>
        draleVio.ERecete.YardimciServis.SaglikTesisiYardimciIslemleriClient servis = null;
        /// <summary>
        /// Client for the prescription operations (send, delete, query, add description or
        /// diagnosis, and their signed forms); it stays null until GenerateService has run.
        /// </summary>
        draleVio.ERecete.ReceteServis.SaglikTesisiReceteIslemleriClient servisRecete = null;

        /// <summary>
        /// Builds one CustomBinding and uses it for both clients, with the user name and password
        /// of the current request. The _generated guard means only the first successful call does
        /// any work. Later calls with different credentials or a different Test flag keep the
        /// clients built the first time.
        /// </summary>
        private void GenerateService(string kullaniciAdi, string kullaniciSifre, string tesisKodu)
        {
            if (!_generated)
            {

                // The assignment replaces the whole protocol set for the process, so every
                // ServicePointManager-based HTTP connection in the process is limited to TLS 1.2
                // from here on, not just these clients.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.ServiceModel.Channels.CustomBinding myBinding = new System.ServiceModel.Channels.CustomBinding();
                // The four 30-second limits bound opening, sending, receiving and closing. A
                // service slower than that raises a TimeoutException inside the handler, and Start
                // turns it into a [HATA] answer.
                myBinding.CloseTimeout = new TimeSpan(0, 0, 30);
                myBinding.OpenTimeout = new TimeSpan(0, 0, 30);
                myBinding.ReceiveTimeout = new TimeSpan(0, 0, 30);
                myBinding.SendTimeout = new TimeSpan(0, 0, 30);


                // The user name and password go in a WS-Security header while HTTPS carries the
                // message; the ClientCredentials values set on each client below fill this token.
                System.ServiceModel.Channels.TransportSecurityBindingElement security = System.ServiceModel.Channels.SecurityBindingElement.CreateUserNameOverTransportBindingElement();
                // EnableUnsecuredResponse lets the client accept replies that carry no security
                // header of their own. Lax layout accepts security header elements in any order.
                // Without these, replies that don't mirror the request's security header would be
                // rejected as invalid.
                security.EnableUnsecuredResponse = true;
                security.SecurityHeaderLayout = System.ServiceModel.Channels.SecurityHeaderLayout.Lax;



                // No timestamp is added to the security header. AllowInsecureTransport lets the
                // user name token be sent even if the transport below is not one WCF treats as
                // secure.
                security.IncludeTimestamp = false;
                security.AllowInsecureTransport = true;
                security.KeyEntropyMode = System.ServiceModel.Security.SecurityKeyEntropyMode.CombinedEntropy;
                // Fixes the message security version the security element emits, so the header
                // format stays at WS-Security 1.0 with the Basic Security Profile.
                security.MessageSecurityVersion = System.ServiceModel.MessageSecurityVersion.WSSecurity10WSTrustFebruary2005WSSecureConversationFebruary2005WSSecurityPolicy11BasicSecurityProfile10;
                // WCF requires the elements of a custom binding in the order security, encoding,
                // transport, with transport last. The three Add calls keep that order, and
                // reordering them makes building the channel fail.
                myBinding.Elements.Add(security);

                // Encodes messages as SOAP 1.1 text with WS-Addressing 1.0 headers and writes them
                // in UTF-8.
                System.ServiceModel.Channels.TextMessageEncodingBindingElement encoding = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
                encoding.MaxReadPoolSize = 64;
                encoding.MaxWritePoolSize = 16;
                encoding.MessageVersion = System.ServiceModel.Channels.MessageVersion.Soap11WSAddressing10;
                encoding.WriteEncoding = System.Text.Encoding.UTF8;
                // Reader quotas for replies: string content may reach int.MaxValue characters, but
                // arrays are limited to 16384 items, a single read to 20480 bytes and nesting to
                // depth 32. A reply beyond these fails while being read and comes back as a [HATA]
                // answer.
                encoding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                encoding.ReaderQuotas.MaxArrayLength = 16384;
                encoding.ReaderQuotas.MaxBytesPerRead = 20480;
                encoding.ReaderQuotas.MaxNameTableCharCount = 16384;
                encoding.ReaderQuotas.MaxDepth = 32;
                myBinding.Elements.Add(encoding);

                // Accepts replies up to 999999999 bytes, keeps cookies between calls and accepts
                // compressed responses.
                System.ServiceModel.Channels.HttpsTransportBindingElement transport = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                transport.MaxReceivedMessageSize = 999999999;
                transport.AllowCookies = true;
                transport.DecompressionEnabled = true;
                // A missing Customer setting makes the ?. chain null, and ?? turns that into
                // false. The value is upper-cased before Contains, so the match ignores case. On a
                // match the transport built above is dropped before it is added and replaced by
                // one with the same size, cookie and decompression settings, plus a fixed proxy
                // and keep-alive.
                if (System.Configuration.ConfigurationManager.AppSettings["Customer"]?.ToUpper().Contains("RALDALIX") ?? false)
                {
                    transport = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                    transport.MaxReceivedMessageSize = 999999999;
                    transport.AllowCookies = true;
                    transport.DecompressionEnabled = true;
                    transport.UseDefaultWebProxy = false;
                    transport.BypassProxyOnLocal = false;
                    transport.ProxyAddress = new Uri("http://10.126.254.3:8000/");
                    transport.KeepAliveEnabled = true;

                }

                myBinding.Elements.Add(transport);

                // The setting keys are read as spelled here ("URLYardimici", "URLRecete"). Only a
                // missing key (null) falls back to the built-in address; any other configured
                // value is used as given.
                string URLYardimci = System.Configuration.ConfigurationManager.AppSettings["URLYardimici"] == null ? @"https://medeczane.sgk.gov.tr/medula/eczane/saglikTesisiYardimciIslemleriWS" : System.Configuration.ConfigurationManager.AppSettings["URLYardimici"];
                string URLRecete = System.Configuration.ConfigurationManager.AppSettings["URLRecete"] == null ? @"https://medeczane.sgk.gov.tr/medula/eczane/saglikTesisiReceteIslemleriWS" : System.Configuration.ConfigurationManager.AppSettings["URLRecete"];
                // When Test is set, both test addresses replace whatever the configuration or
                // defaults chose.
                if (Test)
                {
                    URLYardimci = @"https://sgkt.sgk.gov.tr/medula/eczane/saglikTesisiYardimciIslemleriWS";
                    URLRecete = @"https://sgkt.sgk.gov.tr/medula/eczane/saglikTesisiReceteIslemleriWS";
                }



                // ClientCredentials can't be changed once a client has been opened, so the user
                // name and password are set before Open. Opening here makes connection or binding
                // errors surface during the first request rather than at its service call.
                servis = new draleVio.ERecete.YardimciServis.SaglikTesisiYardimciIslemleriClient(myBinding, new System.ServiceModel.EndpointAddress(new Uri(URLYardimci)));
                servis.ClientCredentials.UserName.UserName = kullaniciAdi;
                servis.ClientCredentials.UserName.Password = kullaniciSifre;
                servis.Open();

                // Uses the same binding object as the helper client, so both share the timeouts,
                // security, encoding and proxy settings.
                servisRecete = new draleVio.ERecete.ReceteServis.SaglikTesisiReceteIslemleriClient(myBinding, new System.ServiceModel.EndpointAddress(new Uri(URLRecete)));
                servisRecete.ClientCredentials.UserName.UserName = kullaniciAdi;
                servisRecete.ClientCredentials.UserName.Password = kullaniciSifre;
                servisRecete.Open();

                // Reached only when both Open calls succeeded. If the second Open throws, servis
                // stays assigned but _generated stays false, so the next request builds both
                // clients again.
                _generated = true;
            }
        }

        /// <summary>
        /// Writes a successful reply for the request file. The answer is the line [OK] followed by
        /// the XML serialization of the reply object. It is written under a .tmp name and renamed
        /// to .cvp only when complete, so anything watching for .cvp files never sees a partly
        /// written answer. The request file is deleted last.
        /// </summary>
        private void ProcessResponse<T>(string queryfile, T nesne)
        {
             // Plain text replacement over the whole path. For example, "...\Sorgu\R1.srg" becomes
             // "...\Cevap\R1.tmp" and, after the rename, "...\Cevap\R1.cvp". A path without
             // "\Sorgu\" keeps its folder, and the match is case-sensitive.
             string response = queryfile.Replace(".srg", ".tmp").Replace(@"\Sorgu\", @"\Cevap\");

            // A leftover .tmp from an earlier attempt would otherwise be overwritten in place;
            // removing it first starts the answer from an empty file.
            if (System.IO.File.Exists(response))
            {
                System.IO.File.Delete(response);
            }
            // File.Move throws when the target already exists, so any earlier .cvp answer for the
            // same request is removed before the rename.
            if (System.IO.File.Exists(response.Replace(".tmp", ".cvp")))
            {
                System.IO.File.Delete(response.Replace(".tmp", ".cvp"));
            }
            // XmlSerializer is built for the static type T that the caller names, so the reply's
            // runtime type must be T or a type that T's serializer knows about.
            var s = new System.Xml.Serialization.XmlSerializer(typeof(T));
            System.IO.TextWriter writer = new System.IO.StreamWriter(response);
            // The marker line comes before the XML, so whatever reads the answer must drop the
            // first line before parsing the rest as XML.
            writer.WriteLine("[OK]");
            s.Serialize(writer, nesne);
            // Close flushes and releases the file; the move below would fail while the writer
            // still held it open.
            writer.Close();

            System.IO.File.Move(response, response.Replace(".tmp", ".cvp"));
            if (System.IO.File.Exists(queryfile))
            {
                // A failure to delete the request is ignored, so the answer stays in place even if
                // the request file is locked.
                try
                {
                    System.IO.File.Delete(queryfile);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Error counterpart of the generic overload. The answer is [HATA] followed by the message
        /// text, and it uses the same .tmp-then-rename scheme and request deletion. Handlers call
        /// it when signing fails or the XML couldn't be read.
        /// </summary>
        private void ProcessResponse(string queryfile, string hataMesaji)
        {
            string response = queryfile.Replace(".srg", ".tmp").Replace(@"\Sorgu\", @"\Cevap\");

            if (System.IO.File.Exists(response))
            {
                System.IO.File.Delete(response);
            }
            if (System.IO.File.Exists(response.Replace(".tmp", ".cvp")))
            {
                System.IO.File.Delete(response.Replace(".tmp", ".cvp"));
            }

            // The message may contain CRLF line breaks added by callers, so it can span several
            // lines after the marker.
            System.IO.TextWriter writer = new System.IO.StreamWriter(response);
            writer.WriteLine("[HATA]");
            writer.WriteLine(hataMesaji);
            writer.Close();

            System.IO.File.Move(response, response.Replace(".tmp", ".cvp"));


            if (System.IO.File.Exists(queryfile))
            {
                try
                {
                    System.IO.File.Delete(queryfile);
                }
                catch (Exception) { }
            }

        }



        /// <summary>
        /// Entry point for one request file. Handlers receive only the path and read the file again
        /// themselves. Any exception escaping a handler is caught here and written as an error
        /// answer. A file with fewer than four lines, or with an operation name that matches no
        /// case, produces no answer and stays where it is.
        /// </summary>
        public void Start(string file)
        {
            try
            {
                // Tabs and line feeds are removed from the whole text, including inside values,
                // and the result is split on carriage returns. A CRLF file gives one element per
                // line, plus an empty last element if the file ends with CRLF. A file using only
                // LF breaks collapses into a single element and is ignored by the length check.
                string content = System.IO.File.ReadAllText(file).Replace("\t", "").Replace("\n", "");
                string[] lines = content.Split(new char[] { '\r' });
                if (lines.Length > 3)
                {
                    // The check looks anywhere in the text, not just on a particular line. It
                    // matters only if this request is the one that first builds the clients.
                    Test = content.Contains("[99999999990]");

                    // Spaces and brackets are removed but case is kept, so "[ERECETE GONDER]"
                    // becomes "ERECETEGONDER" while a lower-case "[erecete gonder]" matches no
                    // case below. The "\r" replacement finds nothing, since the split has already
                    // removed carriage returns.
                    string islemTipi = lines[0].Replace(" ", "").Replace("\r", "").Replace("[", "").Replace("]", "").Trim();

                    // Each case passes the same file path on. The handler chosen decides which
                    // later lines are read and which service is called.
                    switch (islemTipi)
                    {
                        case "AKTIFILACLISTESI":
                            this.AktifIlacListesi(file);
                            break;

                        case "YURTDISIILACLISTESISORGULA":
                            this.YurtdisiIlacListesiSorgula(file);
                            break;
                        case "KIRMIZIRECETEILACLISTESISORGULA":
                            this.KirmiziReceteIlacListesiSorgula(file);
                            break;
                        case "KIRMIZIRECETEYURTDISIILACLISTESISORGULA":
                            this.KirmiziReceteYurtdisiIlacListesiSorgula(file);
                            break;

                        case "TURUNCURECETEILACLISTESISORGULA":
                            this.TuruncuReceteIlacListesiSorgula(file);
                            break;

                        case "TURUNCURECETEYURTDISIILACLISTESISORGULA":
                            this.TuruncuReceteYurtdisiIlacListesiSorgula(file);
                            break;

                        case "NORMALRECETEILACSORGULA":
                            this.NormalReceteIlacSorgula(file);
                            break;
                        case "NORMALRECETEYURTDISIILACLISTESISORGULA":
                            this.NormalReceteYurtdisiIlacListesiSorgula(file);
                            break;

                        case "RAPORTESHISSORGULA":
                            this.RaporTeshisSorgula(file);
                            break;

                        case "ETKINMADDELISTESISORGULA":
                            this.EtkinMaddeListesiSorgula(file);
                            break;

                        case "ETKINMADDESUTLISTESISORGULA":
                            this.EtkinMaddeSutListesiSorgula(file);
                            break;

                        case "MORRECETEILACLISTESISORGULA":
                            this.MorReceteIlacListesiSorgula(file);
                            break;

                        case "MORRECETEYURTDISIILACSORGULA":
                            this.MorReceteYurtdisiIlacSorgula(file);
                            break;


                        case "YESILRECETEILACLISTESISORGULA":
                            this.YesilReceteIlacListesiSorgula(file);
                            break;


                        case "PASIFILACLISTESISORGULA":
                            this.PasifIlacListesiSorgula(file);
                            break;


                        case "PASIFYURTDISIILACLISTESISORGULA":
                            this.PasifYurtdisiIlacListesiSorgula(file);
                            break;

                        case "ILACETKINMADDESORGULA":
                            this.IlacEtkinMaddeSorgula(file);
                            break;

                        case "ERECETEGONDER":
                            this.EReceteGonder(file);
                            break;

                        // The unsigned delete operation name is routed to the same signed delete
                        // flow as IMZALIERECETESIL below, so both ask for a signature.
                        case "ERECETESIL":
                            this.ImzaliEReceteSil(file);
                            break;

                        case "ERECETEACIKLAMAEKLE":
                            this.EReceteAciklamaEkle(file);
                            break;

                        case "ERECETEILACACIKLAMAEKLE":
                            this.EReceteIlacAciklamaEkle(file);
                            break;

                        case "ERECETELISTESORGU":
                            this.EReceteListeSorgu(file);
                            break;

                        case "ERECETESORGULA":
                            this.EReceteSorgula(file);
                            break;

                        case "ERECETETANIEKLE":
                            this.EReceteTaniEkle(file);
                            break;

                        //imzalı erecete işlemleri
                        case "IMZALIERECETEGONDER":
                            this.ImzaliEReceteGonder(file);
                            break;



                        case "IMZALIERECETESIL":
                            this.ImzaliEReceteSil(file);
                            break;

                        case "IMZALIERECETETANIEKLE":
                            this.ImzaliEReceteTaniEkle(file);
                            break;



                    }
                }
            }
            catch (Exception ex)
            {

                // The answer lists the [HATA] marker, a fixed message, the exception message and
                // stack trace, then up to two levels of inner exception messages. The surrounding
                // try means that a failure while writing this answer is swallowed, and then no
                // answer is produced.
                try
                {
                    StringBuilder sb = new StringBuilder();

                    sb.AppendLine("[HATA]");
                    sb.AppendLine("İşleminiz gerçekleştirilemedi !");
                    sb.AppendLine(ex.Message);
                    sb.AppendLine(ex.StackTrace);

                    if (ex.InnerException != null)
                    {
                        sb.AppendLine(ex.InnerException.Message);
                        // At the second level the message of the innermost exception is added
                        // together with the stack trace of the first inner exception.
                        if (ex.InnerException.InnerException != null)
                        {
                            sb.AppendLine(ex.InnerException.InnerException.Message);
                            sb.AppendLine(ex.InnerException.StackTrace.ToString());
                        }
                    }


                    // Unlike ProcessResponse, this writes straight to the .cvp name with no .tmp
                    // step. WriteAllText overwrites any existing answer for the same request.
                    string response = file.Replace(".srg", ".cvp").Replace(@"\Sorgu\", @"\Cevap\");

                    System.IO.File.WriteAllText(response, sb.ToString());



                    // The request is removed after the error answer has been written, and a failed
                    // deletion is ignored as in ProcessResponse.
                    if (System.IO.File.Exists(file))
                    {
                        try
                        {
                            System.IO.File.Delete(file);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Line layout for the list queries: 0 operation, 1 user name, 2 password, 3 facility code,
        /// 4 transaction date, 5 doctor ID number. Every '[' and ']' on a line is removed, not just
        /// those at its ends. The file needs at least six lines.
        /// </summary>
        public void AktifIlacListesi(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");



            // Only the first request that reaches this builds the clients, so these credentials
            // are ignored once the clients exist.
            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            // int.Parse and long.Parse throw FormatException on non-numeric text, or
            // OverflowException when the facility code exceeds the int range. Either one ends in
            // Start's error answer. The date goes to the service as the text read from the file.
            var _response = servis.aktifIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });
            // The reply object is serialized as ilacListesiSorguCevapDVO after the [OK] line.
            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        /// <summary>
        /// Reads the same six-line layout and sends the same request shape as AktifIlacListesi, but
        /// calls the service's aktifYurtdisiIlacListesiSorgula operation.
        /// </summary>
        public void YurtdisiIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.aktifYurtdisiIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });

            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }

        /// <summary>
        /// Same six-line layout and request as AktifIlacListesi, sent to the
        /// kirmiziReceteIlacListesiSorgula operation; the reply type is also the same.
        /// </summary>
        public void KirmiziReceteIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });



            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.kirmiziReceteIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });

            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }

        /// <summary>
        /// Same six-line layout and request as AktifIlacListesi, sent to
        /// kirmiziReceteYurtdisiIlacListesiSorgula.
        /// </summary>
        public void KirmiziReceteYurtdisiIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });



            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.kirmiziReceteYurtdisiIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });

            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        /// <summary>
        /// Same six-line layout and request as AktifIlacListesi, sent to
        /// turuncuReceteIlacListesiSorgula.
        /// </summary>
        public void TuruncuReceteIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.turuncuReceteIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });

            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        /// <summary>
        /// Same six-line layout and request as AktifIlacListesi, sent to
        /// turuncuReceteYurtdisiIlacListesiSorgula.
        /// </summary>
        public void TuruncuReceteYurtdisiIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });



            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.turuncuReceteYurtdisiIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });

            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        /// <summary>
        /// Reached through the NORMALRECETEILACSORGULA name. It reads the six-line layout and calls
        /// normalReceteIlacListesiSorgula with the same request as AktifIlacListesi.
        /// </summary>
        public void NormalReceteIlacSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.normalReceteIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });

            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        /// <summary>
        /// Same six-line layout and request as AktifIlacListesi, sent to
        /// normalReceteYurtdisiIlacListesiSorgula.
        /// </summary>
        public void NormalReceteYurtdisiIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.normalReceteYurtdisiIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });

            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        public void RaporTeshisSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });



            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            // Uses the raporTeshisListesiSorgu request and reply types rather than the drug-list
            // ones.
            var _response = servis.raporTeshisListesiSorgula(new draleVio.ERecete.YardimciServis.raporTeshisListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno)
            });
            this.ProcessResponse<draleVio.ERecete.YardimciServis.raporTeshisListesiSorguCevapDVO>(file, _response);
        }

        /// <summary>
        /// Like RaporTeshisSorgula, it reads six lines but sends only the facility code and doctor
        /// ID number, here to etkinMaddeListesiSorgula.
        /// </summary>
        public void EtkinMaddeListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.etkinMaddeListesiSorgula(new draleVio.ERecete.YardimciServis.etkinMaddeListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno)
            });
            this.ProcessResponse<draleVio.ERecete.YardimciServis.etkinMaddeListesiSorguCevapDVO>(file, _response);
        }

        public void EtkinMaddeSutListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");
            string etkinMaddeKodu = lines[6].Replace("[", "").Replace("]", "");
            string raporTarihi = lines[7].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.etkinMaddeSutListesiSorgula(new draleVio.ERecete.YardimciServis.etkinMaddeSutListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                etkinMaddeKodu = etkinMaddeKodu,
                raporTarihi = raporTarihi
            });
            this.ProcessResponse<draleVio.ERecete.YardimciServis.etkinMaddeSutListesiSorguCevapDVO>(file, _response);
        }


        public void MorReceteIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            string hastaTckno = lines[6].Replace("[", "").Replace("]", "");
            string raporTarihi = lines[7].Replace("[", "").Replace("]", "");


            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.morReceteIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });
            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }



        /// <summary>
        /// Same eight-line requirement and request as MorReceteIlacListesiSorgula, sent to
        /// morReceteYurtdisiIlacListesiSorgula.
        /// </summary>
        public void MorReceteYurtdisiIlacSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            string hastaTckno = lines[6].Replace("[", "").Replace("]", "");
            string raporTarihi = lines[7].Replace("[", "").Replace("]", "");


            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.morReceteYurtdisiIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });
            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        public void YesilReceteIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            string hastaTckno = lines[6].Replace("[", "").Replace("]", "");
            string raporTarihi = lines[7].Replace("[", "").Replace("]", "");


            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.yesilReceteIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });
            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        /// <summary>
        /// Eight-line layout as MorReceteIlacListesiSorgula; sends the three-field request to
        /// pasifIlacListesiSorgula.
        /// </summary>
        public void PasifIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            string hastaTckno = lines[6].Replace("[", "").Replace("]", "");
            string raporTarihi = lines[7].Replace("[", "").Replace("]", "");


            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.pasifIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });
            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        /// <summary>
        /// Eight-line layout as MorReceteIlacListesiSorgula; sends the three-field request to
        /// pasifYurtdisiIlacListesiSorgula.
        /// </summary>
        public void PasifYurtdisiIlacListesiSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");

            string hastaTckno = lines[6].Replace("[", "").Replace("]", "");
            string raporTarihi = lines[7].Replace("[", "").Replace("]", "");


            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.pasifYurtdisiIlacListesiSorgula(new draleVio.ERecete.YardimciServis.ilacListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno),
                islemTarihi = islemTarihi
            });
            this.ProcessResponse<draleVio.ERecete.YardimciServis.ilacListesiSorguCevapDVO>(file, _response);
        }


        public void IlacEtkinMaddeSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string islemTarihi = lines[4].Replace("[", "").Replace("]", "");
            string drTckno = lines[5].Replace("[", "").Replace("]", "");
            string barkod = lines[6].Replace("[", "").Replace("]", "");
            string raporTarihi = lines[7].Replace("[", "").Replace("]", "");


            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);
            var _response = servis.etkinMaddeListesiSorgula(new draleVio.ERecete.YardimciServis.etkinMaddeListesiSorguIstekDVO
            {
                tesisKodu = int.Parse(tesisKodu),
                doktorTcKimlikNo = long.Parse(drTckno)
            });
            this.ProcessResponse<draleVio.ERecete.YardimciServis.etkinMaddeListesiSorguCevapDVO>(file, _response);
        }


        public void EReceteGonder(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);

            
            StringBuilder stringBuilder = new StringBuilder();
            // Brackets are not stripped from these lines, so the XML keeps its own text intact.
            // AppendLine puts the line breaks back that the split removed, and a trailing empty
            // element only adds a blank line.
            for (int i = 4; i < lines.Length; i++)
            { // sorgu dosyasında 4. indexten sonraki tüm dataları xml olarak birleştir
                stringBuilder.AppendLine(lines[i]);
            }
            draleVio.Model.EReceteBilgisi e = null;
            // Deserialize throws InvalidOperationException on malformed XML or an unexpected root
            // element, and Start turns that into an error answer.
            var xmlSerialize = new System.Xml.Serialization.XmlSerializer(typeof(draleVio.Model.EReceteBilgisi));
            using (System.IO.TextReader tr = new System.IO.StringReader(stringBuilder.ToString()))
            {
                e = (draleVio.Model.EReceteBilgisi)xmlSerialize.Deserialize(tr);
            }

            // When the result is null, no answer is written and the request file stays in place.
            if (e != null)
            {
                draleVio.ERecete.ReceteServis.ereceteIlacDVO[] EreceteIlacListesi = null;
                // A null array makes ?.Length null and the comparison false, so a missing list and
                // an empty list both leave the service list null.
                if (e.EReceteIlacBilgisi?.Length > 0)
                {
                    EreceteIlacListesi = new ERecete.ReceteServis.ereceteIlacDVO[e.EReceteIlacBilgisi.Length];

                    // The index runs alongside the foreach so each model item fills the slot of
                    // the same position in the service array.
                    int i = 0;
                    foreach (var item in e.EReceteIlacBilgisi)
                    {
                        // Fields are copied one to one. Only a null drug name is replaced with an
                        // empty string; every other value, null or not, is passed on as is.
                        EreceteIlacListesi[i] = new draleVio.ERecete.ReceteServis.ereceteIlacDVO
                        {
                            adet = item.Adet,
                            barkod = item.Barkod,
                            geriOdemeKapsaminda = item.GeriOdemeKapsaminda,
                            ilacAdi = item.IlacAdi ?? "",
                            kullanimDoz1 = item.Doz1,
                            kullanimDoz2 = item.Doz2,
                            kullanimPeriyot = item.Periyodu,
                            kullanimPeriyotBirimi = item.PeriyotBirimi,
                            kullanimSekli = item.KullanimSekli
                        };
                        // The per-drug description list is built only when the item has at least
                        // one entry; otherwise it stays null on the service object.
                        if (item.Aciklama?.Length > 0)
                        {
                            // The inner counter a restarts at zero for each drug, so every drug
                            // gets its own description array sized to its own entries.
                            EreceteIlacListesi[i].ereceteIlacAciklamaListesi = new draleVio.ERecete.ReceteServis.ereceteIlacAciklamaDVO[item.Aciklama.Length];
                            int a = 0;
                            foreach (var aciklama in item.Aciklama)
                            {
                                EreceteIlacListesi[i].ereceteIlacAciklamaListesi[a] = new ERecete.ReceteServis.ereceteIlacAciklamaDVO();
                                EreceteIlacListesi[i].ereceteIlacAciklamaListesi[a].aciklama = aciklama.Aciklama;
                                EreceteIlacListesi[i].ereceteIlacAciklamaListesi[a].aciklamaTuru = aciklama.Turu;
                                a++;
                            }
                        }

                        i++;
                    }
                }

                // Diagnoses are mapped by name and code in the same positional way, with null when
                // there are none.
                draleVio.ERecete.ReceteServis.ereceteTaniDVO[] EreceteTaniListesi = null;
                if (e.EReceteTaniBilgisi?.Length > 0)
                {
                    EreceteTaniListesi = new ERecete.ReceteServis.ereceteTaniDVO[e.EReceteTaniBilgisi.Length];
                    int i = 0;
                    foreach (var item in e.EReceteTaniBilgisi)
                    {
                        EreceteTaniListesi[i] = new ERecete.ReceteServis.ereceteTaniDVO();
                        EreceteTaniListesi[i].taniAdi = item.Adi;
                        EreceteTaniListesi[i].taniKodu = item.Kodu;
                        i++;
                    }
                }
                // Prescription-level descriptions are mapped by text and type, with null when
                // there are none.
                draleVio.ERecete.ReceteServis.ereceteAciklamaDVO[] EreceteAciklamaListesi = null;
                if (e.EReceteAciklamaBilgisi?.Length > 0)
                {
                    EreceteAciklamaListesi = new ERecete.ReceteServis.ereceteAciklamaDVO[e.EReceteAciklamaBilgisi.Length];
                    int i = 0;
                    foreach (var item in e.EReceteAciklamaBilgisi)
                    {
                        EreceteAciklamaListesi[i] = new ERecete.ReceteServis.ereceteAciklamaDVO();
                        EreceteAciklamaListesi[i].aciklama = item.Aciklama;
                        EreceteAciklamaListesi[i].aciklamaTuru = item.Turu;
                        i++;
                    }
                }


                var receteBilgisi = new draleVio.ERecete.ReceteServis.ereceteDVO
                {
                    tesisKodu = e.TesisKodu,
                    doktorBransKodu = e.DoktorBransKodu,
                    doktorSertifikaKodu = e.DoktorSertifikaKodu,
                    tcKimlikNo = e.TcKimlikNo,
                    doktorTcKimlikNo = e.DoktorTcKimlikNo,
                    ereceteNo = e.EReceteNo,
                    protokolNo = e.ProtokolNo,
                    provizyonTipi = e.ProvizyonTipi,
                    receteTarihi = e.ReceteTarihi,
                    receteAltTuru = e.ReceteAltTuru,
                    receteTuru = e.ReceteTuru,
                    takipNo = e.TakipNo,
                    doktorAdi = e.DoktorAdi,
                    doktorSoyadi = e.DoktorSoyadi,
                    seriNo = e.SeriNo,
                    ereceteIlacListesi = EreceteIlacListesi,
                    ereceteTaniListesi = EreceteTaniListesi,
                    ereceteAciklamaListesi = EreceteAciklamaListesi
                };



                // The doctor ID number and facility code are repeated at request level, taken from
                // the same XML fields as inside ereceteDVO.
                var request = new ERecete.ReceteServis.ereceteGirisIstekDVO
                {
                    doktorTcKimlikNo = e.DoktorTcKimlikNo,
                    tesisKodu = e.TesisKodu,
                    ereceteDVO = receteBilgisi
                };

                // Goes through the prescription client, which GenerateService set up above; any
                // fault or timeout here goes to Start's error answer.
                var _response = servisRecete.ereceteGiris(request);

                this.ProcessResponse<draleVio.ERecete.ReceteServis.ereceteGirisCevapDVO>(file, _response);
            }
        }


        /// <summary>
        /// Line layout: 4 doctor ID number, 5 prescription number, after the usual credentials and
        /// facility code. Convert.ToInt64 and Convert.ToInt32 throw on non-numeric text, and the
        /// request is sent unsigned through ereceteSil.
        /// </summary>
        public void EReceteSil(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string drTck = lines[4].Replace("[", "").Replace("]", "");
            string ereceteNo = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);

            var _response = servisRecete.ereceteSil(new draleVio.ERecete.ReceteServis.ereceteSilIstekDVO
            {
                ereceteNo = ereceteNo,
                doktorTcKimlikNo = Convert.ToInt64(drTck),
                tesisKodu = Convert.ToInt32(tesisKodu)
            });

            this.ProcessResponse<draleVio.ERecete.ReceteServis.ereceteSilCevapDVO>(file, _response);
        }

        public void ImzaliEReceteSil(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });


            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string drTck = lines[4].Replace("[", "").Replace("]", "");
            string ereceteNo = lines[5].Replace("[", "").Replace("]", "");

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);



            // The element values in this template are placeholder text that the Replace calls
            // below swap for the request's values.
            string xml = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><imzaliEreceteSilBilgisi>
<tesisKodu>11069904</tesisKodu>
<doktorTcKimlikNo>99999999990</doktorTcKimlikNo>
<ereceteNo>63R</ereceteNo>
</imzaliEreceteSilBilgisi>";


            // String.Replace rewrites every occurrence, in this order, over the whole text. A
            // value that contains a later placeholder's text would be rewritten again. Values are
            // inserted as they are, with no XML escaping, so they must already be valid XML text.
            xml = xml.Replace("11069904", tesisKodu);
            xml = xml.Replace("99999999990", drTck);
            xml = xml.Replace("63R", ereceteNo);

            // The name is built from the milliseconds since midnight, with either decimal
            // separator turned into '_'. For example, 45296123.456 becomes "45296123_456.tmp" in
            // the executable's folder. Two requests in the same millisecond get the same name.
            string xmlUri = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location.Replace("draleVio.exe", "")) + @"\" + System.DateTime.Now.TimeOfDay.TotalMilliseconds.ToString().Replace(",", "_").Replace(".", "_") + ".tmp";

            // Removes a file left under the same name, so the signer reads only this request's
            // XML.
            if (System.IO.File.Exists(xmlUri))
            {
                System.IO.File.Delete(xmlUri);
            }

            System.IO.File.WriteAllText(xmlUri, xml);
            draleVio.EImza.Forms.FrmImzala frmImzala = new draleVio.EImza.Forms.FrmImzala(xmlUri);

            // On OK, SignResult.msj is treated as the path of the signed file; on any other result
            // it is treated as message text.
            if (frmImzala.IslemYap() == System.Windows.Forms.DialogResult.OK)
            {

                // A copy of the signed text goes to GonderilenVeri.xml in the application's base
                // folder, and each signed request overwrites it.
                string gonderilenVeri = System.IO.File.ReadAllText(frmImzala.SignResult.msj);
                string gonderilenDosyaAdi = "GonderilenVeri.xml";
                string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gonderilenDosyaAdi);
                System.IO.File.WriteAllText(filePath, gonderilenVeri);

                // This request takes the doctor ID number and facility code as text and the
                // version as the string "1". The signed file is read again and its text encoded as
                // UTF-8 bytes.
                var _response = servisRecete.imzaliEreceteSil(new draleVio.ERecete.ReceteServis.imzaliEreceteSilIstekDVO
                {
                    doktorTcKimlikNo = drTck,
                    tesisKodu = tesisKodu,
                    imzaliEreceteSil = System.Text.Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(frmImzala.SignResult.msj)),
                    surumNumarasi = "1",
                });

                this.ProcessResponse<draleVio.ERecete.ReceteServis.imzaliEreceteSilCevapDVO>(file, _response);
            }
            else
            {
                // The fixed text is followed, on a new line, by whatever message the signer
                // returned.
                string hataMesaji = "E-Reçete Sil İmzalama işlemi gerçekleştirilemedi !";
                if (!string.IsNullOrEmpty(frmImzala?.SignResult?.msj))
                    hataMesaji += "\r\n" + frmImzala.SignResult.msj;
                this.ProcessResponse(file, hataMesaji);
            }
            // Runs after both branches, but an exception from the service call skips it and the
            // temporary file stays behind.
            if (System.IO.File.Exists(xmlUri))
            {
                System.IO.File.Delete(xmlUri);
            }
        }

        public void EReceteAciklamaEkle(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string drTck = lines[4].Replace("[", "").Replace("]", "");
            string ereceteNo = lines[5].Replace("[", "").Replace("]", "");
            string aciklamaTur = lines[6].Replace("[", "").Replace("]", "");
            string aciklama = lines[7].Replace("[", "").Replace("]", "");
            for (int i = 8; i < lines.Length; i++)
            { // sorgu dosyasında 8. indexten sonraki tüm dataları aciklamaya birleştir
                aciklama += "\r\n" + lines[i];
            }



            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);

            // The description type must be numeric: Convert.ToInt32 throws on other text, and
            // Start reports it.
            var _response = servisRecete.ereceteAciklamaEkle(new draleVio.ERecete.ReceteServis.ereceteAciklamaEkleIstekDVO
            {
                ereceteNo = ereceteNo,
                doktorTcKimlikNo = Convert.ToInt64(drTck),
                tesisKodu = Convert.ToInt32(tesisKodu),
                ereceteAciklamaDVO = new ERecete.ReceteServis.ereceteAciklamaDVO
                {
                    aciklamaTuru = Convert.ToInt32(aciklamaTur),
                    aciklama = aciklama
                }
            });

            this.ProcessResponse<draleVio.ERecete.ReceteServis.ereceteAciklamaEkleCevapDVO>(file, _response);
        }


        public void EReceteIlacAciklamaEkle(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string drTck = lines[4].Replace("[", "").Replace("]", "");
            string ereceteNo = lines[5].Replace("[", "").Replace("]", "");
            string barkod = lines[6].Replace("[", "").Replace("]", "");
            string aciklamaTur = lines[7].Replace("[", "").Replace("]", "");
            string aciklama = lines[8].Replace("[", "").Replace("]", "");

            // Lines from 9 on are joined with CRLF onto the description and keep their brackets,
            // as in EReceteAciklamaEkle.
            for (int i = 9; i < lines.Length; i++)
            { // sorgu dosyasında 9. indexten sonraki tüm dataları aciklamaya birleştir
                aciklama += "\r\n" + lines[i];
            }

            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);

            // The barcode is converted to Int64, so it must be numeric and leading zeros are
            // dropped, for example "0869" becomes 869.
            var _response = servisRecete.ereceteIlacAciklamaEkle(new draleVio.ERecete.ReceteServis.ereceteIlacAciklamaEkleIstekDVO
            {
                ereceteNo = ereceteNo,
                doktorTcKimlikNo = Convert.ToInt64(drTck),
                tesisKodu = Convert.ToInt32(tesisKodu),
                barkod = Convert.ToInt64(barkod),
                ereceteIlacAciklamaDVO = new ERecete.ReceteServis.ereceteIlacAciklamaDVO
                {
                    aciklamaTuru = Convert.ToInt32(aciklamaTur),
                    aciklama = aciklama
                }
            });

            this.ProcessResponse<draleVio.ERecete.ReceteServis.ereceteIlacAciklamaEkleCevapDVO>(file, _response);
        }


        public void EReceteListeSorgu(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string drTck = lines[4].Replace("[", "").Replace("]", "");
            string hastaTc = lines[5].Replace("[", "").Replace("]", "");


            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);

            var _response = servisRecete.ereceteListeSorgu(new draleVio.ERecete.ReceteServis.ereceteListeSorguIstekDVO
            {
                doktorTcKimlikNo = Convert.ToInt64(drTck),
                tesisKodu = Convert.ToInt32(tesisKodu),
                hastaTcKimlikNo = Convert.ToInt64(hastaTc)
            });

            this.ProcessResponse<draleVio.ERecete.ReceteServis.ereceteListeSorguCevapDVO>(file, _response);
        }



        public void EReceteSorgula(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string drTck = lines[4].Replace("[", "").Replace("]", "");
            string ereceteNo = lines[5].Replace("[", "").Replace("]", "");


            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);

            var _response = servisRecete.ereceteSorgula(new draleVio.ERecete.ReceteServis.ereceteSorguIstekDVO
            {
                doktorTcKimlikNo = Convert.ToInt64(drTck),
                tesisKodu = Convert.ToInt32(tesisKodu),
                ereceteNo = ereceteNo
            });

            this.ProcessResponse<draleVio.ERecete.ReceteServis.ereceteSorguCevapDVO>(file, _response);
        }


        public void EReceteTaniEkle(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string drTck = lines[4].Replace("[", "").Replace("]", "");
            string ereceteNo = lines[5].Replace("[", "").Replace("]", "");
            string taniKodu = lines[6].Replace("[", "").Replace("]", "");
            string taniAdi = lines[7].Replace("[", "").Replace("]", "");


            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);

            var _response = servisRecete.ereceteTaniEkle(new draleVio.ERecete.ReceteServis.ereceteTaniEkleIstekDVO
            {
                doktorTcKimlikNo = Convert.ToInt64(drTck),
                tesisKodu = Convert.ToInt32(tesisKodu),
                ereceteNo = ereceteNo,
                ereceteTaniDVO = new draleVio.ERecete.ReceteServis.ereceteTaniDVO
                {
                    taniKodu = taniKodu,
                    taniAdi = taniAdi
                }
            });

            this.ProcessResponse<draleVio.ERecete.ReceteServis.ereceteTaniEkleCevapDVO>(file, _response);
        }

        /// <summary>
        /// Signed send. Lines from 4 on form the prescription XML, which is read into
        /// EReceteBilgisi only to confirm it parses. The unchanged text is written to a temporary
        /// file, signed by FrmImzala, and the signed file's text is sent through
        /// imzaliEreceteGiris.
        /// </summary>
        public void ImzaliEReceteGonder(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);


            StringBuilder xml = new StringBuilder();
            // Same joining as EReceteGonder: brackets stay, and AppendLine puts the line breaks
            // back.
            for (int i = 4; i < lines.Length; i++)
            { // sorgu dosyasında 4. indexten sonraki tüm dataları xml olarak birleştir
                xml.AppendLine(lines[i]);
            }
            draleVio.Model.EReceteBilgisi e = null;
            var xmlSerialize = new System.Xml.Serialization.XmlSerializer(typeof(draleVio.Model.EReceteBilgisi));
            using (System.IO.TextReader tr = new System.IO.StringReader(xml.ToString()))
            {
                // The deserialized object is not used for the request; only the null check below
                // depends on it, and malformed XML throws into Start's error answer.
                e = (draleVio.Model.EReceteBilgisi)xmlSerialize.Deserialize(tr);
            }

            if (e != null)
            {
                // Same millisecond-based name as in ImzaliEReceteSil, for example
                // "45296123_456.tmp" in the executable's folder.
                string xmlUri = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location.Replace("draleVio.exe", "")) + @"\" + System.DateTime.Now.TimeOfDay.TotalMilliseconds.ToString().Replace(",", "_").Replace(".", "_") + ".tmp";

                if (System.IO.File.Exists(xmlUri))
                {
                    System.IO.File.Delete(xmlUri);
                }
                    
                // The text written is the joined request lines, not a re-serialization of the
                // parsed object, so the signed content is exactly what the caller sent.
                System.IO.File.WriteAllText(xmlUri, xml.ToString());
                var frmImzala = new EImza.Forms.FrmImzala(xmlUri);

                // As in ImzaliEReceteSil, OK means SignResult.msj names the signed file; otherwise
                // it holds message text.
                if (frmImzala.IslemYap() == System.Windows.Forms.DialogResult.OK)
                {
                    
                    string gonderilenVeri = System.IO.File.ReadAllText(frmImzala.SignResult.msj);
                    string gonderilenDosyaAdi = "GonderilenVeri.xml";
                    string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gonderilenDosyaAdi);
                    // The signed text is copied to GonderilenVeri.xml in the base folder,
                    // overwriting the previous copy.
                    System.IO.File.WriteAllText(filePath, gonderilenVeri);
                    
                    var _response = servisRecete.imzaliEreceteGiris(new draleVio.ERecete.ReceteServis.imzaliEreceteGirisIstekDVO
                    {
                        tesisKodu = Convert.ToInt32(tesisKodu),
                        doktorTcKimlikNo = Convert.ToInt64(kullaniciAdi),
                        surumNumarasi = 1,
                        imzaliErecete = System.Text.Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(frmImzala.SignResult.msj))
                    });

                    this.ProcessResponse<draleVio.ERecete.ReceteServis.imzaliEreceteGirisCevapDVO>(file, _response);
                }
                else
                {
                    // The signer's message, if any, follows the fixed text on a new line.
                    string hataMesaji = "İmzalama işlemi gerçekleştirilemedi !";
                    if (!string.IsNullOrEmpty(frmImzala?.SignResult?.msj))
                        hataMesaji += "\r\n" +frmImzala.SignResult.msj;
                    this.ProcessResponse(file, hataMesaji);
                }
                // Removed after either branch; an exception from the service call leaves it in
                // place.
                if (System.IO.File.Exists(xmlUri))
                {
                    System.IO.File.Delete(xmlUri);
                }
            }
            else
            {
                // Written only when deserialization returned null; XML that fails to parse throws
                // before this and is reported by Start instead.
                this.ProcessResponse(file, "Gönderdiğiniz XML formatı hatalıdır !");
            }

        }

        /// <summary>
        /// Builds a one-diagnosis ImzaliEreceteTaniBilgisi from lines 4 to 7, has it signed, and
        /// sends it through imzaliEreceteTaniEkle. The request needs at least eight lines.
        /// </summary>
        public void ImzaliEReceteTaniEkle(string file)
        {
            string content = System.IO.File.ReadAllText(file);
            string[] lines = content.Replace("\t", "").Replace("\n", "").Split(new char[] { '\r' });

            string kullaniciAdi = lines[1].Replace("[", "").Replace("]", "");
            string kullaniciSifre = lines[2].Replace("[", "").Replace("]", "");
            string tesisKodu = lines[3].Replace("[", "").Replace("]", "");
            string drTck = lines[4].Replace("[", "").Replace("]", "");
            string ereceteNo = lines[5].Replace("[", "").Replace("]", "");
            string taniKodu = lines[6].Replace("[", "").Replace("]", "");
            string taniAdi = lines[7].Replace("[", "").Replace("]", "");



            this.GenerateService(kullaniciAdi, kullaniciSifre, tesisKodu);

            draleVio.Model.ImzaliEreceteTaniBilgisi imzaliEreceteTaniBilgisi = new Model.ImzaliEreceteTaniBilgisi();
            imzaliEreceteTaniBilgisi.DoktorTcKimlikNo = drTck;
            imzaliEreceteTaniBilgisi.EReceteNo = ereceteNo;
            imzaliEreceteTaniBilgisi.TesisKodu = tesisKodu;
            imzaliEreceteTaniBilgisi.EreceteTaniBilgisi = new Model.EreceteTaniBilgisi[1];
            imzaliEreceteTaniBilgisi.EreceteTaniBilgisi[0] = new Model.EreceteTaniBilgisi { TaniKodu = taniKodu, TaniAdi = taniAdi };



            System.Xml.Serialization.XmlSerializer xmlSerialize = new System.Xml.Serialization.XmlSerializer(typeof(draleVio.Model.ImzaliEreceteTaniBilgisi));
            string xml = "";
            using (System.IO.StringWriter sw = new System.IO.StringWriter())
            {
                // An XmlWriter over a StringWriter would declare UTF-16; the file written below is
                // saved by File.WriteAllText in UTF-8, so the declaration written here says UTF-8.
                using (System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    xmlSerialize.Serialize(xw, imzaliEreceteTaniBilgisi);
                    // Flush pushes the writer's buffered output into the StringWriter; reading sw
                    // before it would give incomplete XML.
                    xw.Flush();
                    xml = @"<?xml version=""1.0"" encoding=""UTF-8""?>" + sw.ToString();
                }
            }



            // GetTempFileName creates a new empty file with a unique name, so concurrent requests
            // don't share a path as the millisecond names elsewhere can. WriteAllText then
            // overwrites that empty file.
            string xmlUri = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(xmlUri, xml);
            
            var frmImzala = new  EImza.Forms.FrmImzala(xmlUri);

            // On OK, SignResult.msj is the path of the signed file; otherwise its text becomes
            // part of the error answer.
            if (frmImzala.IslemYap() == System.Windows.Forms.DialogResult.OK)
            {
                var _response = servisRecete.imzaliEreceteTaniEkle(new draleVio.ERecete.ReceteServis.imzaliEreceteTaniEkleIstekDVO
                {
                    tesisKodu = Convert.ToInt32(tesisKodu),
                    doktorTcKimlikNo = Convert.ToInt64(drTck),
                    surumNumarasi = 1,
                    imzaliEreceteTaniEkle = System.Text.Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(frmImzala.SignResult.msj))
                });

                this.ProcessResponse<draleVio.ERecete.ReceteServis.imzaliEreceteTaniEkleCevapDVO>(file, _response);
            }
            else
            {
                string hataMesaji = "İmzalama işlemi gerçekleştirilemedi !";
                if (!string.IsNullOrEmpty(frmImzala?.SignResult?.msj))
                    hataMesaji += "\r\n" +frmImzala.SignResult.msj;
                this.ProcessResponse(file, hataMesaji);
            }
            // Deletes the file created by GetTempFileName after either branch; an exception from
            // the service call skips this.
            if (System.IO.File.Exists(xmlUri))
            {
                System.IO.File.Delete(xmlUri);
            }
        }
    }
}
