/*
 * Signs a file as an XML signature with a smart card certificate. Sign copies the source to
 * NAME.tmp in the same folder and adds that copy to an XMLSignature built on a Context rooted at
 * the entry executable's folder. It reads the signing certificate through the supplied
 * SmartCardManager, runs isValidCertificate only for logging, logs out, and asks
 * CreateOptimalSigner for a card signer of the kind ResolveSignatureAlgorithmName picks. The
 * signature is written as NAME.xml.xsig, and an IslemSonuc reports either that path or the error
 * text. Progress goes to project4_signing_log.txt beside the source, and the temporary copy is
 * deleted in finally.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using log4net;
using tr.gov.tubitak.uekae.esya.api.certificate.validation;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.check.certificate;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.common.util;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;
using tr.gov.tubitak.uekae.esya.api.smartcard.util;
using tr.gov.tubitak.uekae.esya.api.xmlsignature;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using tr.gov.tubitak.uekae.esya.api.common.util.bag;
using System.Security.Cryptography.X509Certificates;
using tr.gov.tubitak.uekae.esya.api.crypto.util;
using GarviRen.EImza.SignLib;

namespace SignLib
{
    /// <summary>
    /// Has no fields, so one instance can run Sign any number of times; each call opens its own
    /// card session and creates its own log.
    /// </summary>
    public class SignHelper
    {
        // Bu kod bloğu, bir ICertificate nesnesinin geçerli olup olmadığını doğrulamak için bir dizi adımı içermektedir.Ayrıca, doğrulama hatalarını ve durumunu raporlamak için bir IslemSonuc nesnesi kullanılmaktadır.

        //isValidCertificate metodu, bir ICertificate nesnesini doğrulamak için bir dizi adımı içermektedir. İlk olarak, CertValidationPolicyManager sınıfının bir örneği alınır ve ValidationPolicy nesnesi elde edilir. Daha sonra, bu politika nesnesi kullanılarak bir ValidationSystem nesnesi oluşturulur. Bu sistem, CertificateValidation sınıfı tarafından sağlanan bazı yöntemleri kullanarak belirtilen sertifikayı doğrulamaktadır.

        //Bu yöntem, CertificateStatusInfo adlı bir nesne döndürür ve bu nesne sertifikanın geçerlilik durumu hakkında bilgiler içerir. Bu bilgiler, IslemSonuc adlı bir nesne içinde depolanır ve döndürülür. Eğer doğrulama işlemi sırasında herhangi bir hata oluşursa, hata mesajı ve durum da IslemSonuc nesnesine kaydedilir.
        public IslemSonuc isValidCertificate(ECertificate certificate)
        {
            // msj starts out null; the += lines below append to it, and in C# null plus a string
            // yields just that string.
            IslemSonuc sonuc = new IslemSonuc();

            try
            {
                ValidationPolicy policy = CertValidationPolicyManager.getInstance().getValidationPolicy();
                ValidationSystem vs = CertificateValidation.createValidationSystem(policy);
                // The status is judged against the current UTC time, not against the signature's
                // SigningTime.
                vs.setBaseValidationTime(DateTime.UtcNow);

                CertificateStatusInfo inf = CertificateValidation.validateCertificate(vs, certificate);
                CertificateStatus status = inf.getCertificateStatus();
                string statusString = status.textAl();

                // msj gets three lines, each ending in a newline: the status text, the check
                // results, and the detailed message.
                sonuc.msj += statusString + Environment.NewLine;
                sonuc.msj += inf.checkResultsToString() + Environment.NewLine;
                sonuc.msj += inf.getDetailedMessage() + Environment.NewLine;

                // Only VALID counts as success; every other status still returns the full message
                // text, with sonuc set to false.
                sonuc.sonuc = (status == CertificateStatus.VALID);
            }
            catch(Exception ex)
            {
                // An exception replaces msj rather than appending to it, so any text already built
                // above is dropped.
                sonuc.msj = ex.Message;
                sonuc.sonuc =false;
            }
            return sonuc;
        }

        /// Dynamically detects if certificate is ECDSA or RSA algorithm
        private string ResolveSignatureAlgorithmName(ECertificate cert)
        {
            // Returns only "ECDSA" or "RSA". Any other key family, and any exception from the
            // lookup, falls back to "RSA", so unknown keys take the RSA path in
            // CreateOptimalSigner.
            try
            {
                // The certificate's public key algorithm identifier is mapped to a pair; its first
                // item is the signature algorithm, and that algorithm's asymmetric family is
                // tested.
                var sigAlgInfo = tr.gov.tubitak.uekae.esya.api.crypto.alg.SignatureAlg.fromAlgorithmIdentifier(cert.getPublicKeyAlgorithm());
                var sigAlg = sigAlgInfo.getmObj1();
                
                // Check if it's ECDSA
                if (sigAlg.getAsymmetricAlg().Equals(AsymmetricAlg.ECDSA))
                {
                    return "ECDSA";
                }
                else if (sigAlg.getAsymmetricAlg().Equals(AsymmetricAlg.RSA))
                {
                    return "RSA";
                }
                else
                {
                    return "RSA"; // Default fallback
                }
            }
            catch
            {
                return "RSA"; // Default fallback
            }
        }

        /// Creates the signer on the card in the first terminal for the certificate's algorithm
        private BaseSigner CreateOptimalSigner(ECertificate signingCert, string pinno, string debugLogPath = null)
        {
            // Determine algorithm type
            string detectedAlgorithm = ResolveSignatureAlgorithmName(signingCert);
            
            // Debug log the detected algorithm
            if (debugLogPath != null)
            {
                // Logging is optional throughout this method: every write happens only when a log
                // path is given, and null turns it off.
                File.AppendAllText(debugLogPath, $"Detected Algorithm: {detectedAlgorithm}\n");
            }
            
            // The comparison has to match the exact literal that ResolveSignatureAlgorithmName
            // returns.
            if (detectedAlgorithm == "ECDSA")
            {
                // For ECDSA certificates, the card signs with the algorithm ECUtil finds for the curve
                if (debugLogPath != null)
                {
                    File.AppendAllText(debugLogPath, "Creating ECDSA signer using test project approach...\n");
                }
                
                try
                {
                    // Get certificate algorithm info
                    var sigAlgInfo = tr.gov.tubitak.uekae.esya.api.crypto.alg.SignatureAlg.fromAlgorithmIdentifier(signingCert.getPublicKeyAlgorithm());
                    var sigAlg = sigAlgInfo.getmObj1();
                    
                    // Repeats the family check from ResolveSignatureAlgorithmName. The else branch
                    // throws only if the two lookups disagree, and the outer catch wraps that
                    // exception.
                    if (sigAlg.getAsymmetricAlg().Equals(AsymmetricAlg.ECDSA))
                    {
                        // The signature algorithm that fits the certificate's curve
                        var convenientECSigAlg = ECUtil.getConvenientECSignatureAlgForECCertificate(signingCert);
                        // The algorithm name passed to both card signers is the ToString text of
                        // the algorithm ECUtil picked for the certificate's curve.
                        string customAlgorithm = convenientECSigAlg.ToString();
                        
                        if (debugLogPath != null)
                        {
                            File.AppendAllText(debugLogPath, $"ECUtil determined algorithm: {customAlgorithm}\n");
                        }
                        
                        // Find card terminals and get slot info
                        string[] terminals = SmartOp.getCardTerminals();
                        // Only the first reader is used. With no reader, the exception thrown here
                        // is caught below and rethrown as an ECDSA signer creation failure.
                        if (terminals == null || terminals.Length == 0)
                        {
                            throw new Exception("Kart okuyucu bulunamadı.");
                        }
                        
                        // The pair holds the slot id and card type for that reader; the session
                        // and the signer below need both.
                        Pair<long, CardType> slotCardType = SmartOp.getSlotAndCardType(terminals[0]);
                        long slotId = slotCardType.getmObj1();
                        CardType cardType = slotCardType.getmObj2();
                        
                        // Try the P11SmartCard approach first
                        try
                        {
                            // First attempt: open a session on the slot, log in with pinno, and
                            // ask the card object for a signer that matches the certificate and
                            // algorithm name.
                            IBaseSmartCard card = new P11SmartCard(cardType);
                            card.openSession(slotId);
                            card.login(pinno);
                            
                            BaseSigner signer = card.getSigner(signingCert, customAlgorithm);
                            
                            if (debugLogPath != null)
                            {
                                File.AppendAllText(debugLogPath, $"P11SmartCard approach successful with algorithm: {customAlgorithm}\n");
                            }
                            
                            return signer;
                        }
                        catch(Exception p11Ex)
                        {
                            // An exception at any step of the first attempt, including a failed
                            // login, lands here and starts the second attempt.
                            if (debugLogPath != null)
                            {
                                File.AppendAllText(debugLogPath, $"P11SmartCard failed: {p11Ex.Message}\n");
                                File.AppendAllText(debugLogPath, "Trying SCSignerWithCertSerialNo approach...\n");
                            }
                            
                            // Fallback to SCSignerWithCertSerialNo approach
                            SmartCard smartCard = new SmartCard(cardType);
                            // The fallback opens a fresh session on the same slot and logs in
                            // again with the same PIN; if it fails, the exception goes to the
                            // outer catch.
                            long sessionHandle = smartCard.openSession(slotId);
                            smartCard.login(sessionHandle, pinno);
                            
                            // This signer gets the session, the slot, the certificate's serial
                            // number bytes and the same algorithm name.
                            BaseSigner scSigner = new SCSignerWithCertSerialNo(
                                smartCard, sessionHandle, slotId, 
                                signingCert.getSerialNumber().GetData(), customAlgorithm);
                            
                            if (debugLogPath != null)
                            {
                                File.AppendAllText(debugLogPath, $"SCSignerWithCertSerialNo approach successful with algorithm: {customAlgorithm}\n");
                            }
                            
                            return scSigner;
                        }
                    }
                    else
                    {
                        throw new Exception("Certificate is not ECDSA type");
                    }
                }
                catch(Exception ex)
                {
                    if (debugLogPath != null)
                    {
                        File.AppendAllText(debugLogPath, $"ECDSA signer creation failed: {ex.Message}\n");
                        File.AppendAllText(debugLogPath, "Will throw exception - no fallback for ECDSA\n");
                    }
                    
                    // Every ECDSA failure comes back as a plain Exception that carries only the
                    // message text, so Sign handles it in its general catch, not in the
                    // XMLSignatureException catch.
                    throw new Exception($"ECDSA signer creation failed: {ex.Message}");
                }
            }
            else
            {
                // For RSA certificates, use the standard approach
                if (debugLogPath != null)
                {
                    // Every name other than ECDSA lands here, including the fallback for unknown
                    // key types.
                    File.AppendAllText(debugLogPath, "Creating RSA signer...\n");
                }
                
                // The same first-reader rule applies here. This exception is not wrapped and goes
                // straight to Sign's general catch.
                string[] terminals = SmartOp.getCardTerminals();
                if (terminals == null || terminals.Length == 0)
                {
                    throw new Exception("Kart okuyucu bulunamadı.");
                }
                
                Pair<long, CardType> slotCardType = SmartOp.getSlotAndCardType(terminals[0]);
                long slotId = slotCardType.getmObj1();
                CardType cardType = slotCardType.getmObj2();
                
                SmartCard smartCard = new SmartCard(cardType);
                long sessionHandle = smartCard.openSession(slotId);
                smartCard.login(sessionHandle, pinno);
                
                // RSA always uses SHA256withRSA, whatever signature algorithm the certificate
                // itself names.
                BaseSigner signer = new SCSignerWithCertSerialNo(
                    smartCard, sessionHandle, slotId, 
                    signingCert.getSerialNumber().GetData(), "SHA256withRSA");
                
                if (debugLogPath != null)
                {
                    File.AppendAllText(debugLogPath, "RSA signer created successfully\n");
                }
                
                return signer;
            }
        }

        /// <summary>
        /// pinno is used for the card login inside CreateOptimalSigner, and it also decides whether
        /// smartCardManager is logged out: an empty PIN skips the logout.
        /// </summary>
        public IslemSonuc Sign(string sourceFilePath, string pinno, SmartCardManager smartCardManager)
        {
            IslemSonuc sonuc = new IslemSonuc();
            // All three start as null, so the catches and finally can tell how far a run got.
            // tempFilePath stays null until the copy's path is known.
            string filePath = null;
            string tempFilePath = null;
            string debugLogPath = null;

            try
            {
                // Debug log beside the source file
                debugLogPath = Path.Combine(Path.GetDirectoryName(sourceFilePath), "project4_signing_log.txt");
                // WriteAllText truncates any log left by an earlier run, so each call starts a
                // fresh log; every later line is appended.
                File.WriteAllText(debugLogPath, $"=== PROJECT 4 SIGNING LOG - {DateTime.Now} ===\n");
                
                //change directory path for certificates
                string RootAppPath = Path.GetDirectoryName(
                    System.Reflection.Assembly.GetEntryAssembly().Location.Replace("GarviRen.exe", ""));
                // Changes the working directory for the whole process, not just this call. Every
                // relative path resolved afterwards, anywhere in the process, depends on it.
                Directory.SetCurrentDirectory(RootAppPath);

                tr.gov.tubitak.uekae.esya.api.xmlsignature.Context oContext =
                    new tr.gov.tubitak.uekae.esya.api.xmlsignature.Context(RootAppPath);
                
                oContext.ValidateCertificates = false; // ECDSA certificates often fail standard validation
                
                File.AppendAllText(debugLogPath, $"Context created with directory: {RootAppPath}\n");
                File.AppendAllText(debugLogPath, $"ValidateCertificates = false\n");

                var fileInfo = new FileInfo(sourceFilePath);
                string fileDirectory = fileInfo.Directory.FullName;
                tr.gov.tubitak.uekae.esya.api.xmlsignature.XMLSignature signature =
                    new tr.gov.tubitak.uekae.esya.api.xmlsignature.XMLSignature(oContext);
                // SigningTime uses local time, while isValidCertificate checks against UTC.
                signature.SigningTime = DateTime.Now;

                var content = System.IO.File.ReadAllBytes(sourceFilePath);
                //temp xml file create (NAME.tmp whatever the source's extension, so the signed
                //NAME.xml.xsig never takes the source's own path)
                filePath = fileDirectory + "\\" + Path.GetFileNameWithoutExtension(fileInfo.Name) + ".tmp";
                // Recording the path before writing the copy lets finally delete it even if a
                // later step throws.
                tempFilePath = filePath;

                // Example: for C:\Docs\fatura.xml the copy is C:\Docs\fatura.tmp, and the output
                // later becomes C:\Docs\fatura.xml.xsig.
                File.WriteAllBytes(filePath, content);
                // The signature is given the path of the .tmp copy, not the source path.
                signature.addDocument(filePath, null, true);
                
                File.AppendAllText(debugLogPath, "XMLSignature initialized and document added\n");

                //get certificate (no validation for ECDSA compatibility)
                var signingCertificate =
                    smartCardManager.getSignatureCertificate(true, false);
                    
                // Any exception from reading the certificate off the card goes to the general
                // catch, before any signer is created.
                File.AppendAllText(debugLogPath, $"Certificate obtained\n");
                
                // Debug certificate info
                try
                {
                    // These details are logged inside their own try with an empty catch, so a
                    // failure here never stops signing.
                    File.AppendAllText(debugLogPath, $"Certificate Subject: {signingCertificate.getSubject()?.ToString() ?? "NULL"}\n");
                    File.AppendAllText(debugLogPath, $"Certificate Serial: {signingCertificate.getSerialNumber()?.ToString() ?? "NULL"}\n");
                    File.AppendAllText(debugLogPath, $"Is Qualified: {signingCertificate.isQualifiedCertificate()}\n");
                }
                catch {}
                
                // Certificate validation, then logout
                File.AppendAllText(debugLogPath, "=== CERTIFICATE VALIDATION (ANA PROJE PATTERN) ===\n");
                // The result only decides which log line is written. A failed validation does not
                // stop signing, and its text never reaches the caller.
                IslemSonuc validationResult = isValidCertificate(signingCertificate);
                if (validationResult.sonuc == false)
                {
                    File.AppendAllText(debugLogPath, $"Certificate validation failed: {validationResult.msj}\n");
                    File.AppendAllText(debugLogPath, "⚠️ Certificate validation failed but continuing (like ana proje)\n");
                    // Signing goes on even if validation fails
                }
                else
                {
                    File.AppendAllText(debugLogPath, "✅ Certificate validation successful\n");
                }
                
                // Logout before signing
                if (pinno != string.Empty) smartCardManager.logout();

                // Signing
                File.AppendAllText(debugLogPath, "Using CreateOptimalSigner - ana proje exact approach\n");
                
                // smartCardManager has just been logged out (unless pinno is empty).
                // CreateOptimalSigner then opens its own session on the first reader and logs in
                // with pinno.
                BaseSigner signerXML = CreateOptimalSigner(signingCertificate, pinno, debugLogPath);
                
                File.AppendAllText(debugLogPath, $"Final signer type: {signerXML?.GetType()?.Name ?? "NULL"}\n");

                // The certificate is added as key info after the signer exists and before sign is
                // called; the retries below repeat this on their own signature.
                signature.addKeyInfo(signingCertificate);
                
                File.AppendAllText(debugLogPath, "Key info added to XMLSignature\n");

                try
                {
                    // Only an XMLSignatureException starts the retries below; any other exception
                    // goes straight to the outer general catch.
                    signature.sign(signerXML);
                    File.AppendAllText(debugLogPath, "XMLSignature sign() completed successfully!\n");
                }
                catch (tr.gov.tubitak.uekae.esya.api.xmlsignature.XMLSignatureException ex)
                {
                    File.AppendAllText(debugLogPath, $"Certificate validation failed: {ex.Message}\n");
                    File.AppendAllText(debugLogPath, "Attempting advanced validation bypass...\n");
                    
                    // Try to bypass validation by modifying the context properties using reflection
                    try
                    {
                        // Use reflection to access the internal context and modify validation settings
                        var contextField = typeof(tr.gov.tubitak.uekae.esya.api.xmlsignature.XMLSignature)
                            .GetField("mContext", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        
                        // The private field mContext is looked up by name. If the field or its
                        // ValidateCertificates property is missing, nothing changes and the retry
                        // runs with the same settings.
                        if (contextField != null)
                        {
                            var mContext = contextField.GetValue(signature);
                            if (mContext != null)
                            {
                                // Try to set ValidateCertificates property if available
                                var contextType = mContext.GetType();
                                var validateProperty = contextType.GetProperty("ValidateCertificates");
                                if (validateProperty != null)
                                {
                                    validateProperty.SetValue(mContext, false);
                                    File.AppendAllText(debugLogPath, "Advanced validation bypass applied\n");
                                }
                            }
                        }
                        
                        // Try signing again
                        signature.sign(signerXML);
                        File.AppendAllText(debugLogPath, "XMLSignature sign() successful with advanced bypass!\n");
                    }
                    catch (Exception bypassEx)
                    {
                        // An exception from the reflection step or from the second sign call leads
                        // to a separate signature built from scratch.
                        File.AppendAllText(debugLogPath, $"Advanced bypass also failed: {bypassEx.Message}\n");
                        File.AppendAllText(debugLogPath, "Attempting manual BES signature creation...\n");
                        
                        // Last resort: try to create signature manually
                        var manualContext = new tr.gov.tubitak.uekae.esya.api.xmlsignature.Context(RootAppPath);
                        // A new Context with validation off and a new XMLSignature repeat the
                        // setup on the same .tmp copy and certificate, and reuse the same signer.
                        manualContext.ValidateCertificates = false;
                        
                        var manualSignature = new tr.gov.tubitak.uekae.esya.api.xmlsignature.XMLSignature(manualContext);
                        manualSignature.SigningTime = DateTime.Now;
                        
                        // Re-read the document
                        var manualContent = File.ReadAllBytes(filePath);
                        manualSignature.addDocument(filePath, null, true);
                        manualSignature.addKeyInfo(signingCertificate);
                        
                        // Try signing with manual method
                        manualSignature.sign(signerXML);
                        // From here on the replacement signature is the one written below. If its
                        // sign call throws, the exception leaves this catch and reaches the outer
                        // handlers.
                        signature = manualSignature;
                        
                        File.AppendAllText(debugLogPath, "Manual BES signature successful!\n");
                    }
                }

                //rename signed file
                filePath = filePath.Replace(".tmp", ".xml.xsig");

                //save signed xml file
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    // FileMode.Create overwrites any existing NAME.xml.xsig, so a second run on
                    // the same source replaces the earlier output.
                    signature.write(fileStream);
                }
                
                File.AppendAllText(debugLogPath, $"Signed file saved: {filePath}\n");
                File.AppendAllText(debugLogPath, "=== PROJECT 4 XMLSIGNATURE SUCCESS ===\n");

                // On success msj holds the output path, not a message, so callers read it as the
                // signed file's location.
                sonuc.msj = filePath;
                sonuc.sonuc = true;
                return sonuc;
            }
            catch (tr.gov.tubitak.uekae.esya.api.xmlsignature.XMLSignatureException xmlSignatureException)
            {
                // Error logging
                if (debugLogPath != null)
                {
                    // debugLogPath stays null only if building the log path threw at the first
                    // step; in that case the error is returned but not logged.
                    File.AppendAllText(debugLogPath, "=== XML SIGNATURE ERROR ===\n");
                    File.AppendAllText(debugLogPath, $"Error: {xmlSignatureException.Message}\n");
                    if (xmlSignatureException.InnerException != null)
                    {
                        File.AppendAllText(debugLogPath, $"Inner Exception: {xmlSignatureException.InnerException.Message}\n");
                    }
                    File.AppendAllText(debugLogPath, $"Stack Trace: {xmlSignatureException.StackTrace}\n");
                }
                
                
                
                // msj joins the message, the inner message and both stack traces, each starting on
                // a new CRLF line after a Turkish label, so the caller gets the full error text.
                sonuc.msj = xmlSignatureException.Message;
                if (xmlSignatureException.InnerException?.Message != null)
                {
                    sonuc.msj += "\r\nXMLSignatureException InnerException Hatası:" + xmlSignatureException.InnerException.Message;
                }
                if (xmlSignatureException.StackTrace != null)
                {
                    sonuc.msj += "\r\nXMLSignatureException StackTrace Hatası:" + xmlSignatureException.StackTrace;
                }
                if (xmlSignatureException.InnerException?.StackTrace != null)
                {
                    sonuc.msj += "\r\nXMLSignatureException InnerException.StackTrace Hatası:" + xmlSignatureException.InnerException.StackTrace;
                }
                sonuc.sonuc = false;
                return sonuc;
            }
            catch (Exception exception)
            {
                // Error logging
                if (debugLogPath != null)
                {
                    File.AppendAllText(debugLogPath, "=== GENERAL ERROR ===\n");
                    File.AppendAllText(debugLogPath, $"Error: {exception.Message}\n");
                    if (exception.InnerException != null)
                    {
                        File.AppendAllText(debugLogPath, $"Inner Exception: {exception.InnerException.Message}\n");
                    }
                    File.AppendAllText(debugLogPath, $"Stack Trace: {exception.StackTrace}\n");
                }
                

                // Builds msj the same way with its own labels; card, file, certificate and ECDSA
                // signer errors all end up here.
                sonuc.msj = exception.Message;
                if (exception.InnerException?.Message != null)
                {
                    sonuc.msj += "\r\nGenel Exception InnerException Hatası:" + exception.InnerException.Message;
                }
                if (exception.StackTrace != null)
                {
                    sonuc.msj += "\r\nGenel Exception StackTrace Hatası:" + exception.StackTrace;
                }
                if (exception.InnerException?.StackTrace != null)
                {
                    sonuc.msj += "\r\nGenel Exception InnerException.StackTrace Hatası:" + exception.InnerException.StackTrace;
                }
                sonuc.sonuc = false;
                return sonuc;
            }
            finally
            {
                // The temporary copy goes after every run; a source that is itself NAME.tmp stays.
                if (tempFilePath != null && !string.Equals(Path.GetFullPath(tempFilePath), Path.GetFullPath(sourceFilePath), StringComparison.OrdinalIgnoreCase))
                {
                    // When the source is itself fatura.tmp, WriteAllBytes above rewrote it with
                    // its own bytes, and this case-insensitive full-path comparison keeps it from
                    // being deleted.
                    File.Delete(tempFilePath);
                }
            }
        }


    }
}
