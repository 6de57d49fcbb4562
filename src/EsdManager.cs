/*
 * Keeps one signed electronic document in memory and moves it between an XML container file, a raw
 * document file and CMS signatures. setFilename clears state and calls loadEsd, which reads the
 * Header attributes, the Base64 Contents and every DigitalSignature, verifying each one against
 * the content. loadDocument instead wraps a plain file's bytes as new content with no signatures.
 * sign appends a detached signature over the current content, and saveEsdAs writes the same
 * element layout that loadEsd reads. docContent is the shared Base64 string that is verified,
 * signed, saved and exported, and unsaved tracks edits since the last load or save.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace Welridex
{
    public class EsdManager
    {
        /// <summary>
        /// Set by loadDocument, by sign, and by the setters when their value actually changes;
        /// cleared only by clearAll and by a successful saveEsdAs.
        /// </summary>
        private bool unsaved;
        /// <summary>
        /// The three error fields are reset by clearAll, and getErrInfo joins them into one debug
        /// string.
        /// </summary>
        private int errcode;
        private string errdescription;
        private string errmessage;
        /// <summary>
        /// Path of the container file. It is empty after clearAll and loadDocument and is set by
        /// setFilename or saveEsdAs, so saveEsd works only after one of those two.
        /// </summary>
        private string filename;
        /// <summary>
        /// Never null after construction, because clearAll and loadEsd each assign a new list.
        /// </summary>
        private List<DocSignature> signatures;
        private string docName;
        private string docExtension;
        /// <summary>
        /// Dates are plain strings: read verbatim from the Header when loading, or built with the
        /// "O" round-trip format by loadDocument.
        /// </summary>
        private string docModified;
        private string docOrganization;
        private string docNumber;
        private string docDate;
        private string docAuthor;
        private string docNote;
        /// <summary>
        /// Base64 of the raw document bytes; every signature is computed and verified over the
        /// decoded bytes, not over this text.
        /// </summary>
        private string docContent;

        /// <summary>
        /// Expects filename to be set and the fields cleared by setFilename. Throws for unparseable
        /// XML or a wrong Header, leaving cleanup to setFilename.
        /// </summary>
        private void loadEsd()
        {
            Utils.logDebug("Загрузка ESD документа из файла: " + filename + " ...");

            XmlDocument document = new XmlDocument();

            // With no resolver, loading does not fetch DTDs or external entities that the file
            // refers to.
            document.XmlResolver = null;

            document.Load(filename);

            // GetElementsByTagName searches the whole tree at any depth, so exactly one Header
            // element anywhere is required; zero or several end in the exception at the bottom.
            XmlNodeList headerList = document.GetElementsByTagName("Header");

            if (headerList.Count == 1)
            {
                XmlNode headerNode = headerList.Item(0);

                XmlNode headerTypeAttr = headerNode.Attributes.GetNamedItem("Type");

                // Type must equal "Document" exactly, case included; any other value, or a missing
                // attribute, throws below.
                if ((headerTypeAttr != null) && (headerTypeAttr.Value.Equals("Document")))
                {
                    // имя документа
                    XmlNode headerNameAttr = headerNode.Attributes.GetNamedItem("Name");

                    // Each missing Header attribute only logs a warning and leaves its field at
                    // the empty string set by clearAll; Note is optional and is not even warned
                    // about.
                    if (headerNameAttr != null)
                    {
                        docName = headerNameAttr.Value;
                    }
                    else
                    {
                        Utils.logWarn("Неверный формат документа (отсутствует атрибут Header Name)");
                    }

                    // формат документа
                    XmlNode headerExtensionAttr = headerNode.Attributes.GetNamedItem("Extension");

                    if (headerExtensionAttr != null)
                    {
                        docExtension = headerExtensionAttr.Value;
                    }
                    else
                    {
                        Utils.logWarn("Неверный формат документа (отсутствует атрибут Header Extension)");
                    }

                    // дата изменения документа
                    XmlNode headerModifiedAttr = headerNode.Attributes.GetNamedItem("Modified");

                    if (headerModifiedAttr != null)
                    {
                        docModified = headerModifiedAttr.Value;
                    }
                    else
                    {
                        Utils.logWarn("Неверный формат документа (отсутствует атрибут Header Modified)");
                    }

                    // организация
                    XmlNode headerOrganizationAttr = headerNode.Attributes.GetNamedItem("Organization");

                    if (headerOrganizationAttr != null)
                    {
                        docOrganization = headerOrganizationAttr.Value;
                    }
                    else
                    {
                        Utils.logWarn("Неверный формат документа (отсутствует атрибут Header Organization)");
                    }

                    // номер документа
                    XmlNode headerNumberAttr = headerNode.Attributes.GetNamedItem("Number");

                    if (headerNumberAttr != null)
                    {
                        docNumber = headerNumberAttr.Value;
                    }
                    else
                    {
                        Utils.logWarn("Неверный формат документа (отсутствует атрибут Header Number)");
                    }

                    // дата документа
                    XmlNode headerDateAttr = headerNode.Attributes.GetNamedItem("Date");

                    if (headerDateAttr != null)
                    {
                        docDate = headerDateAttr.Value;
                    }
                    else
                    {
                        Utils.logWarn("Неверный формат документа (отсутствует атрибут Header Date)");
                    }

                    // автор
                    XmlNode headerAuthorAttr = headerNode.Attributes.GetNamedItem("Author");

                    if (headerAuthorAttr != null)
                    {
                        docAuthor = headerAuthorAttr.Value;
                    }
                    else
                    {
                        Utils.logWarn("Неверный формат документа (отсутствует атрибут Header Author)");
                    }

                    // примечание
                    XmlNode headerNoteAttr = headerNode.Attributes.GetNamedItem("Note");

                    if (headerNoteAttr != null)
                    {
                        docNote = headerNoteAttr.Value;
                    }

                    // загрузка содержимого документа (Base64)
                    XmlNodeList contentsList = document.GetElementsByTagName("Contents");

                    if (contentsList.Count > 0)
                    {
                        XmlNode contentsNode = contentsList.Item(0);

                        // Takes the first Contents element. InnerText joins text and CDATA, so the
                        // CDATA block written by saveEsdAs comes back as the plain Base64 string.
                        docContent = contentsNode.InnerText;
                    }
                    else
                    {
                        Utils.logWarn("Неверный формат документа (отсутствует элемент Contents)");
                    }

                    // испорт подписей

                    XmlNodeList nodeList = document.GetElementsByTagName("DigitalSignature");

                    // Every DigitalSignature anywhere in the file becomes one DocSignature, in
                    // document order, even when it has no usable data.
                    int signNodeCount = nodeList.Count;

                    signatures = new List<DocSignature>(signNodeCount);

                    for (int nodeId = 0; nodeId < signNodeCount; nodeId++)
                    {
                        DocSignature nextSignature = new DocSignature();

                        XmlNode signNode = nodeList.Item(nodeId);

                        if (signNode.HasChildNodes == true)
                        {
                            int childCount = signNode.ChildNodes.Count;

                            for (int childID = 0; childID < childCount; childID++)
                            {
                                // Only direct children are examined; if there are several Data
                                // children, the last one's text is kept.
                                XmlNode child = signNode.ChildNodes[childID];

                                if (child.LocalName.Equals("Data"))
                                {
                                    nextSignature.setSignData(child.InnerText);
                                }

                                if (child.LocalName.Equals("Attributes"))
                                {
                                    if (child.HasChildNodes == true)
                                    {
                                        for (int i = 0; i < child.ChildNodes.Count; i++)
                                        {
                                            if (child.ChildNodes[i].LocalName.Equals("Comment"))
                                            {
                                                // Takes the first Comment's Value attribute. A
                                                // Comment without Value makes GetNamedItem return
                                                // null and this line throw, which aborts the whole
                                                // load.
                                                nextSignature.setSignComment(child.ChildNodes[i].Attributes.GetNamedItem("Value").Value);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        try
                        {
                            // The Signed and CertificateIssuedTo attributes written by saveEsdAs
                            // are not read; the signer name and signing time come only from
                            // verify. Exceptions from verify, such as bad Base64, are caught so
                            // that one bad signature does not stop the load, and that signature is
                            // still added with all flags false.
                            nextSignature.verify(docContent);
                        }
                        catch (System.Exception e)
                        {
                            Utils.logError("Ошибка проверки подписи " + nextSignature.getSignBy() + " : " + e.ToString());
                        }

                        signatures.Add(nextSignature);
                    }

                    Utils.logDebug("Загрузка ESD документа из файла завершена успешно");
                }
                else
                {
                    Utils.logError("Ошибка загрузки ESD документа: неверный тип ESD документа (атрибут Header Type отличен от значения Document)");

                    throw new System.Exception("Ошибка загрузки ESD документа: неверный формат документа.");
                }
            }
            else
            {
                Utils.logError("Ошибка загрузки ESD документа: неверный формат документа (неверное количество элементов Header)");

                throw new System.Exception("Ошибка загрузки ESD документа: неверный формат документа.");
            }
        }

        /// <summary>
        /// Null is ignored, so the list holds only real signatures.
        /// </summary>
        private void addSignature(DocSignature signature)
        {
            if (null != signature)
            {
                signatures.Add(signature);
            }
        }

        // конструктор
        public EsdManager()
        {
            clearAll();
        }

        // очистка свойств
        public void clearAll()
        {
            // Called by the constructor, before every load, and again after a failed load so that
            // no partly read document remains. It assigns a new signatures list, so a list
            // obtained earlier from getSignatures keeps its old entries.
            errcode = 0;
            errdescription = string.Empty;
            errmessage = string.Empty;
            filename = string.Empty;
            signatures = new List<DocSignature>();
            docName = string.Empty;
            docExtension = string.Empty;
            docModified = string.Empty;
            docOrganization = string.Empty;
            docNumber = string.Empty;
            docDate = string.Empty;
            docAuthor = string.Empty;
            docNote = string.Empty;
            docContent = string.Empty;
            unsaved = false;
        }

        // загрузка нового esd в память, файл просмотренного документа присваивается свойству
        public void setFilename(string in_filename)
        {
            // Loads the container. An empty name, or a file that File.Exists rejects, throws
            // before any state changes; otherwise state is cleared first and the file is parsed.
            if (!string.IsNullOrEmpty(in_filename))
            {
                if (File.Exists(in_filename) == true)
                {
                    clearAll();

                    // filename must be set before loadEsd, which reads it from the field.
                    filename = in_filename;

                    try
                    {
                        loadEsd();
                    }
                    catch (System.Exception e)
                    {
                        Utils.logError("Ошибка загрузки ESD документа: " + e.ToString());

                        // Clears the partial load, filename included, before the exception is
                        // rethrown to the caller.
                        clearAll();

                        throw e;
                    }
                }
                else
                {
                    Utils.logError("Ошибка загрузки ESD документа, файл не найден или недоступен для чтения");

                    throw new System.Exception("Ошибка загрузки ESD документа, файл не найден или недоступен для чтения: " + in_filename);
                }
            }
            else
            {
                Utils.logError("Ошибка загрузки ESD документа, имя файла не задано");

                throw new System.Exception("Ошибка загрузки ESD документа, имя файла не определено " + in_filename);
            }
        }

        /// <summary>
        /// Starts a new, unsigned container around a raw file. The bytes become docContent, the
        /// file name supplies the name and extension, and the last-write time fills both Modified
        /// and Date. filename stays empty, so the result must first be saved with saveEsdAs.
        /// </summary>
        public void loadDocument(string in_filename)
        {
            Utils.logDebug("Создание нового ESD документа, внутренний документ: " + in_filename + " ...");

            if (!string.IsNullOrEmpty(in_filename))
            {
                if (File.Exists(in_filename) == true)
                {
                    clearAll();

                    byte[] document_bytes = File.ReadAllBytes(in_filename);

                    docContent = Convert.ToBase64String(document_bytes);

                    string justFileName = Path.GetFileName(in_filename);

                    // Splits at the last dot. "report.final.pdf" gives name "report.final" and
                    // extension "pdf". "README" gives an empty extension. ".profile" has its dot
                    // at position 0 and gives an empty name with extension "profile".
                    int pointPosition = justFileName.LastIndexOf('.');

                    if (pointPosition >= 0)
                    {
                        docName = justFileName.Substring(0, pointPosition);

                        docExtension = justFileName.Substring(pointPosition + 1);
                    }
                    else
                    {
                        docName = justFileName;

                        docExtension = "";
                    }

                    DateTime basefileModifiedDT = File.GetLastWriteTime(in_filename);

                    // Local time in round-trip form, including the offset; setDocDate can parse
                    // this string again.
                    docModified = basefileModifiedDT.ToString("O");

                    docOrganization = "";

                    docNumber = "";

                    DateTime basefileDocDT = File.GetLastWriteTime(in_filename);

                    docDate = basefileDocDT.ToString("O");

                    docAuthor = "";

                    docNote = "";

                    // Marked unsaved because the document exists only in memory until it is saved.
                    unsaved = true;

                }
                else
                {
                    Utils.logError("Ошибка создания ESD документа, файл документа для загрузки не найден или недоступен для чтения");

                    throw new System.Exception("Ошибка создания ESD документа, файл документа не найден или недоступен для чтения: " + in_filename);
                }
            }
            else
            {
                Utils.logError("Ошибка создания ESD документа, имя внутреннего файла не задано");

                throw new System.Exception("Ошибка загрузки ESD документа, имя внутреннего файла не определено " + in_filename);
            }
        }

        public string getFilename()
        {
            return filename;
        }

        public string getErrDescription()
        {
            return errdescription;
        }

        public string getErrMessage()
        {
            return errmessage;
        }

        /// <summary>
        /// A fixed prefix, then the code and description separated by a comma, then the message on
        /// a new line.
        /// </summary>
        public string getErrInfo()
        {
            return "Отладочная информация: " + errcode + ", " + errdescription + ",\n" + errmessage;
        }

        public int getErrCode()
        {
            return errcode;
        }

        public bool getUnsaved()
        {
            return unsaved;
        }

        public string getDocName()
        {
            return docName;
        }

        public string getDocExtension()
        {
            return docExtension;
        }

        public string getDocModified()
        {
            return docModified;
        }

        public string getDocOrganization()
        {
            return docOrganization;
        }

        public string getDocNumber()
        {
            return docNumber;
        }

        public string getDocDate()
        {
            return docDate;
        }
        public string getDocAuthor()
        {
            return docAuthor;
        }

        public string getDocNote()
        {
            return docNote;
        }

        public string getDocContent()
        {
            return docContent;
        }

        /// <summary>
        /// The value is stored, and unsaved set, only when string.Compare reports a difference, so
        /// writing the same text leaves the document clean; the organization and number setters
        /// follow the same rule.
        /// </summary>
        public void setDocName(string value)
        {
            if (string.Compare(docName, value) != 0)
            {
                docName = value;
                unsaved = true;
            }
        }

        public void setDocOrganization(string value)
        {
            if (string.Compare(docOrganization, value) != 0)
            {
                docOrganization = value;
                unsaved = true;
            }
        }

        public void setDocNumber(string value)
        {
            if (string.Compare(docNumber, value) != 0)
            {
                docNumber = value;
                unsaved = true;
            }
        }

        /// <summary>
        /// Both the new and the current value must parse with DateTime.Parse under the current
        /// culture. If either fails, including when docDate is still empty after clearAll, only a
        /// warning is logged and nothing changes. Values that parse to the same moment count as
        /// equal and are not stored; otherwise the given string is stored as is, not normalised.
        /// </summary>
        public void setDocDate(string value)
        {
            try
            {
                DateTime new_value = DateTime.Parse(value);

                DateTime current_value = DateTime.Parse(docDate);

                if (DateTime.Compare(new_value, current_value) != 0)
                {
                    docDate = value;
                    unsaved = true;
                }
            }
            catch (Exception)
            {
                Utils.logWarn("Обнаружен неверный формат даты, при попытке установить свойство документа: " + value + ", " + docDate);
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes a caller makes show up in what saveEsdAs
        /// writes.
        /// </summary>
        public List<DocSignature> getSignatures()
        {
            return signatures;
        }

        public int getSignaturesCount()
        {
            if (signatures != null)
            {
                return signatures.Count;
            }
            else
            {
                Utils.logDebug("логическая ошибка signatures=null");
                return 0;
            }
        }

        /// <summary>
        /// Decodes docContent back to the original bytes and writes them, replacing any existing
        /// file. An empty name or empty content only logs an error without throwing, while decode
        /// or write errors are logged and rethrown.
        /// </summary>
        public void saveDocumentContentsAs(string in_filename)
        {
            if (!string.IsNullOrEmpty(in_filename) && !string.IsNullOrEmpty(docContent))
            {
                try
                {
                    Utils.logDebug("Выгрузка содержимого документа в файл...");

                    byte[] document_bytes = Convert.FromBase64String(docContent);

                    File.WriteAllBytes(in_filename, document_bytes);

                    Utils.logDebug("Выгрузка содержимого документа в файл завершена успешно");
                }
                catch (System.Exception e)
                {
                    Utils.logError("Ошибка выгрузки документа: " + e.ToString());

                    throw e;
                }
            }
            else
            {
                Utils.logError("Ошибка выгрузки документа - имя файла и/или содержимое документа не определено.");
            }
        }

        // сохранить ESD с новым именем
        public void saveEsdAs(string in_filename)
        {
            // Writes the layout that loadEsd reads: one Header with the document attributes, a
            // Contents CDATA block, and one DigitalSignature per entry. filename and unsaved
            // change only after the whole file is written; any error is logged and rethrown with
            // both left unchanged.
            try
            {
                Utils.logDebug("Сохранение ESD документа в файл: " + in_filename + " ...");

                Utils.logDebug("Подготовка к сохранению...");

                XmlWriterSettings wr_settings = new XmlWriterSettings();

                wr_settings.Indent = true;
                wr_settings.NewLineOnAttributes = true;

                using XmlWriter wr = XmlWriter.Create(in_filename, wr_settings);

                Utils.logDebug("Подготовка к сохранению завершена успешно");

                Utils.logDebug("Сохранение информации о документе...");

                wr.WriteStartDocument();

                wr.WriteStartElement("StructuredElectronicObject");

                // Version, MetadataID and MetadataVersion are fixed values that loadEsd does not
                // read.
                wr.WriteAttributeString("Version", "2.0");
                wr.WriteAttributeString("MetadataID", "");
                wr.WriteAttributeString("MetadataVersion", "");

                wr.WriteStartElement("Header");

                wr.WriteAttributeString("Type", "Document");
                wr.WriteAttributeString("Name", getDocName());
                wr.WriteAttributeString("Extension", getDocExtension());
                wr.WriteAttributeString("Modified", getDocModified());
                wr.WriteAttributeString("Organization", getDocOrganization());
                wr.WriteAttributeString("Number", getDocNumber());
                wr.WriteAttributeString("Date", getDocDate());
                // GlobalID, SourceEDocumentID, SourceEDocumentVersionNumber and
                // CreatedInSenderSystem are written with fixed values and are not part of the
                // in-memory document.
                wr.WriteAttributeString("GlobalID", "");
                wr.WriteAttributeString("Author", getDocAuthor());
                wr.WriteAttributeString("Note", getDocNote());
                wr.WriteAttributeString("SourceEDocumentID", "0");
                wr.WriteAttributeString("SourceEDocumentVersionNumber", "0");
                wr.WriteAttributeString("CreatedInSenderSystem", "false");

                wr.WriteEndElement(); // Header

                // ExtAttributes, AccessRights and Links are always written empty.
                wr.WriteStartElement("ExtAttributes");
                wr.WriteEndElement(); // ExtAttributes

                wr.WriteStartElement("AccessRights");
                wr.WriteEndElement(); // AccessRights

                wr.WriteStartElement("Links");
                wr.WriteEndElement(); // Links

                wr.WriteStartElement("Contents");
                // Base64 text never contains "]]>", so the CDATA section holds docContent
                // unchanged.
                wr.WriteCData(getDocContent());
                wr.WriteEndElement(); // Contents

                wr.WriteStartElement("MetadataScheme");
                wr.WriteCData("");
                wr.WriteEndElement(); // MetadataScheme

                wr.WriteStartElement("DigitalSignatures");

                Utils.logDebug("Сохранение информации о документе завершено успешно");

                //signatures
                List<DocSignature> document_sign = getSignatures();

                for (int i = 0; i < document_sign.Count; i++)
                {
                    Utils.logDebug("Сохранение информации о подписи: " + document_sign[i].getSignBy() + " ...");

                    wr.WriteStartElement("DigitalSignature");

                    // Signed and CertificateIssuedTo come from the last verify; if no signing-time
                    // attribute was found, Signed is written empty. CryptoProvider is a fixed
                    // label.
                    wr.WriteAttributeString("Signed", document_sign[i].getSignDate());
                    wr.WriteAttributeString("CertificateIssuedTo", document_sign[i].getSignBy());
                    wr.WriteAttributeString("CryptoProvider", "Capicom Encryption");

                    wr.WriteStartElement("Attributes");

                    // Comment is written only when it is non-empty, matching loadEsd, which treats
                    // it as optional.
                    if (!string.IsNullOrEmpty(document_sign[i].getSignComment()))
                    {
                        wr.WriteStartElement("Comment");

                        wr.WriteAttributeString("Name", "Comment");
                        wr.WriteAttributeString("Type", "String");
                        wr.WriteAttributeString("IsNull", "false");
                        wr.WriteAttributeString("Value", document_sign[i].getSignComment());

                        wr.WriteEndElement(); //Comment
                    }

                    wr.WriteEndElement(); //Attributes

                    wr.WriteStartElement("Data");

                    // The double-Base64 signature text is written unchanged, so saving never
                    // re-encodes a loaded signature.
                    wr.WriteCData(document_sign[i].getSignData());

                    wr.WriteEndElement(); //Data

                    wr.WriteEndElement(); //DigitalSignature

                    Utils.logDebug("Сохранение информации о подписи завершено успешно");
                }

                wr.WriteEndElement(); // DigitalSignatures

                wr.WriteEndElement(); // StructuredElectronicObject

                wr.WriteEndDocument();

                wr.Close();

                // Reached only when every write succeeded; the new path becomes the target of
                // later saveEsd calls.
                filename = in_filename;

                unsaved = false;

                Utils.logDebug("Сохранение ESD документа в файл завершено успешно");
            }
            catch (System.Exception e)
            {
                Utils.logError("Ошибка сохранения ESD документа: " + e.ToString());

                throw e;
            }

        }

        // сохранить ESD
        public void saveEsd()
        {
            // Without a filename this only logs an error and returns without throwing; after
            // loadDocument the caller must use saveEsdAs first.
            if (!string.IsNullOrEmpty(filename))
            {
                saveEsdAs(filename);
            }
            else
            {
                Utils.logError("Ошибка сохранения ESD документа: вызов функции Сохранить в случае пустого имени файла (предполагается вызов СохранитьКак).");
            }
        }

        // подписать текущий загруженный документ
        public void sign(X509Certificate2 certificate)
        {
            Utils.logDebug("Создание новой подписи...");

            // Requires a certificate and loaded content; otherwise it only logs. Nothing here is
            // in a try block, so a signing failure, such as a certificate without a usable private
            // key, throws to the caller, and unsaved is already true by then.
            if (null != certificate && !string.IsNullOrEmpty(docContent))
            {
                Utils.logDebug("Используется сертификат: " + certificate.Subject);

                unsaved = true;

                Utils.logDebug("Подготовка данных для вычисления подписи...");

                CmsSigner signer = new CmsSigner(certificate);

                // время подписания, его читает verify и пишет saveEsdAs в атрибут Signed
                signer.SignedAttributes.Add(new Pkcs9SigningTime());

                Encoding utf8 = Encoding.UTF8;

                byte[] content_bytes = Convert.FromBase64String(docContent);

                Utils.logDebug("Раскодированные из BASE64 данные для подписи в HEX:");

                ContentInfo content_info = new ContentInfo(content_bytes);

                // A detached signature over the decoded document bytes, the same form verify
                // rebuilds when checking.
                SignedCms signed_cms = new SignedCms(content_info, true);

                Utils.logDebug("Подготовка данных для вычисления подписи завершена успешно");

                Utils.logDebug("Вычисление подписи...");

                // silent is false, so the platform may show a prompt, for example for a PIN, while
                // signing.
                signed_cms.ComputeSignature(signer, false);

                Utils.logDebug("Вычисление подписи завершено успешно");

                Utils.logDebug("Подготовка данных для сохранения...");

                // Encode returns the CMS message without the document, since the signature is
                // detached.
                byte[] sign_bytes = signed_cms.Encode();

                // кодируем в BASE64
                string sign_base64 = Convert.ToBase64String(sign_bytes);

                // преобразуем в массив байт в кодировке UTF-8
                byte[] str_utf8 = utf8.GetBytes(sign_base64);

                // второй раз кодируем в BASE64
                string str_utf8_base64 = Convert.ToBase64String(str_utf8);

                // The three steps above reverse verify's two decodes. For example, a 3000-byte CMS
                // message becomes 4000 Base64 characters, and those 4000 UTF-8 bytes become 5336
                // characters after the second encoding.
                DocSignature nextSignature = new DocSignature();

                nextSignature.setSignData(str_utf8_base64);

                Utils.logDebug("Подготовка данных для сохранения завершена успешно");

                // Verifying at once fills signBy from the certificate and signDate from the
                // signing-time attribute. The result flags are set, but the signature is appended
                // whatever they say.
                nextSignature.verify(docContent);

                addSignature(nextSignature);
            }
            else
            {
                Utils.logError("Ошибка создания подписи - содержимое документа или сертификата для подписи не определено.");
            }
        }
    }
}
