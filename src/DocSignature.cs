/*
 * Holds one detached CMS signature over a document, together with the results of checking it. The
 * loader or signer stores the signature text with setSignData and then calls verify with the
 * document's Base64 content. verify decodes both, checks the signature alone and then with its
 * certificate chain, and fills in the signer's certificate, common name, signing time and three
 * result flags. The other members only read or write single fields, so the results are only as
 * current as the last verify call.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace Welridex
{
    // класс описывает свойства электронной подписи
    public class DocSignature
    {
        /// <summary>
        /// signDate stays empty until verify finds a signing-time attribute, and then holds it in
        /// round-trip "O" format; verify overwrites signBy with the certificate's common name.
        /// </summary>
        private string signDate;
        private string signBy;
        private string signComment;
        /// <summary>
        /// Base64 text of the UTF-8 bytes of another Base64 string, which in turn encodes the CMS
        /// message; verify unwraps both layers.
        /// </summary>
        private string signData;
        private string signErrorMessage;
        private X509Certificate2 signCertificate;
        /// <summary>
        /// isSignTrue means the signature value matched the content; isCertificateTrue means the
        /// check also passed with certificate validation; isSignDateTrue means a signing time was
        /// found.
        /// </summary>
        private bool isSignTrue;
        private bool isCertificateTrue;
        private bool isSignDateTrue;

        public DocSignature()
        {
            signDate = string.Empty;      
            signBy = string.Empty;
            signComment = string.Empty;
            signData = string.Empty;
            signErrorMessage = string.Empty;
            signCertificate = null;
            isSignTrue = false;
            isCertificateTrue = false;
            isSignDateTrue = false;
        }
        // геттеры свойств объекта

        public string getSignDate()
        {
            return signDate;
        }

        public string getSignBy()
        {
            return signBy;
        }

        public string getSignComment()
        {
            return signComment;
        }

        public string getSignData()
        {
            return signData;
        }

        public string getSignErrorMessage()
        {
            return signErrorMessage;
        }

        public X509Certificate2 getSignCertificate()
        {
            return signCertificate;
        }

        public bool getIsSignTrue()
        {
            return isSignTrue;
        }
 
        public bool getIsCertificateTrue()
        {
            return isCertificateTrue;
        }

        public bool getIsSignDateTrue()
        {
            return isSignDateTrue;
        }
 
        // сеттеры свойств объекта

        public void setSignDate(string value)
        {
            signDate = value;
        }

        public void setSignBy(string value)
        {
            signBy = value;
        }

        public void setSignComment(string value)
        {
            signComment = value;
        }

        public void setSignData(string value)
        {
            signData = value;
        }

        public void setSignErrorMessage(string value)
        {
            signErrorMessage = value;
        }

        public void setSignCertificate(X509Certificate2 value)
        {
            signCertificate = value;
        }

        public void setIsSignTrue(bool value)
        {
            isSignTrue = value;
        }

        public void setIsCertificateTrue(bool value)
        {
            isCertificateTrue = value;
        }

        public void setIsSignDateTrue(bool value)
        {
            isSignDateTrue = value;
        }

        /// <summary>
        /// Results go into the fields rather than a return value, and a failed step just leaves its
        /// flag false, so callers read the getters afterwards.
        /// </summary>
        public void verify( string content )
        {
            Utils.logDebug("Проверка подписи: " + getSignBy() + " ...");

            // Clears earlier results so that a repeated call cannot report flags or a certificate
            // from a previous run; signBy and signDate are not cleared here.
            signErrorMessage = string.Empty;
            isSignTrue = false;
            isCertificateTrue = false;
            isSignDateTrue = false;
            signCertificate = null;

            // Only empty strings are refused here. The Base64 decoding below is outside every try
            // block, so malformed Base64 throws out of verify to the caller, and so does null.
            if (signData != string.Empty && content != string.Empty)
            {
                Encoding utf8 = Encoding.UTF8;

                Utils.logDebug("Подготовка данных...");

                byte[] content_bytes = Convert.FromBase64String(content);

                ContentInfo content_info = new ContentInfo(content_bytes);
                // Detached mode: the signature does not carry the document, so the decoded
                // document bytes are supplied here and hashed during the checks.
                SignedCms signed_cms = new SignedCms(content_info, true);

                byte[] sign_data_bytes = Convert.FromBase64String(signData);

                // Unwraps the outer layer, giving the text of the inner Base64 string, which the
                // next line decodes into the encoded CMS message.
                string sign_data_utf8 = utf8.GetString(sign_data_bytes);

                byte[] sign_data_utf8_base64 = Convert.FromBase64String(sign_data_utf8);

                Utils.logDebug("Подготовка данных завершена успешно");

                try
                {
                    Utils.logDebug("Декодирование подписи...");

                    // If decoding fails, the error is only logged. The certificate lookup and both
                    // checks below then throw inside their own try blocks, and every flag stays
                    // false.
                    signed_cms.Decode(sign_data_utf8_base64);

                    Utils.logDebug("Декодирование подписи завершено успешно");
                }
                catch (System.Exception e)
                {
                    Utils.logWarn("Не удалось декодировать подпись. " + e.ToString());
                }

                try
                {
                    Utils.logDebug("Получение сертификата подписи...");

                    // The signer's certificate is the one the first SignerInfo names; the message
                    // may also carry its issuers, in any order. If there is none, signBy keeps its
                    // earlier value.
                    signCertificate = signed_cms.SignerInfos[0].Certificate;
                    setSignBy(Utils.extractCN(signed_cms.SignerInfos[0].Certificate.Subject));

                    Utils.logDebug("Получение сертификата подписи завершено успешно");
                }
                catch (System.Exception e)
                {
                    Utils.logWarn("Не удалось получить сертификат подписи. " + e.ToString());
                }

                Utils.logDebug("Проверка подписи...");

                try
                {
                    // Passing true checks only the signature value against the content, without
                    // building or validating the certificate chain.
                    signed_cms.CheckSignature(true);

                    isSignTrue = true;

                    Utils.logDebug("Подпись прошла проверку успешно.");
                }
                catch (System.Exception e)
                {
                    Utils.logWarn("Подпись не прошла проверку. " + e.ToString());
                }


                Utils.logDebug("Проверка сертификата подписи...");
                try
                {
                    // Passing false repeats the signature check and also validates the signer
                    // certificate and its chain, so this flag is set only when the signature
                    // itself verifies.
                    signed_cms.CheckSignature(false);

                    isCertificateTrue = true;

                    Utils.logDebug("Сертификат подписи прошел проверку успешно.");
                }
                catch (System.Exception e)
                {
                    Utils.logWarn("Сертификат подписи не прошел проверку. " + e.ToString());
                }

                Utils.logDebug("Получение времени подписания...");

                try
                {
                    SignerInfoCollection signers = signed_cms.SignerInfos;                    

                    // Scans every signed attribute of every signer, looking only at the first
                    // value of each; the first signing time found wins, and later ones are logged
                    // and ignored.
                    for (int i = 0; i < signers.Count; ++i)
                    {                       
                        SignerInfo signer = signers[i];

                        CryptographicAttributeObjectCollection attributes = signer.SignedAttributes;

                        for (int j = 0; j < attributes.Count; ++j)
                        {
                            CryptographicAttributeObject attribute = attributes[j];

                            if (attribute.Values.Count > 0)
                            {
                                if (attribute.Values[0] is Pkcs9SigningTime)
                                {
                                    if (isSignDateTrue == false )
                                    {
                                        Pkcs9SigningTime signingTimeAttribute = (Pkcs9SigningTime)attribute.Values[0];

                                        DateTime signingTime = signingTimeAttribute.SigningTime;

                                        // "O" gives the round-trip ISO 8601 form, the same format
                                        // EsdManager uses for its own dates.
                                        setSignDate(signingTime.ToString("O"));

                                        isSignDateTrue = true;
                                        Utils.logDebug("Обнаружен временной штамп подписи.");
                                    }
                                    else
                                    {
                                        Utils.logWarn("Найден повторный временной штамп подписи.");
                                    }
                                }
                            }
                        }
                    }

                    if (isSignDateTrue == true)
                    {
                        Utils.logDebug("Время подписания получено успешно.");
                    }
                    else
                    {
                        Utils.logDebug("Временной штам подписи не найден.");
                    }
                }
                catch (System.Exception e)
                {
                    Utils.logWarn("Время подпиcания не получено, ошибка " + e.ToString());
                }
            }
            else
            {
                // Leaves every flag false and the certificate null, as reset above.
                Utils.logError("Ошибка проверки подписи - содержимое документа или подписи не определено.");
            }
        }
    }
}
