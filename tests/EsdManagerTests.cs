/*
 * Tests EsdManager and DocSignature end to end against real files in a temporary directory. Plain
 * files are wrapped with loadDocument, signed with throwaway self-signed certificates, saved as
 * XML containers and reopened with setFilename. xUnit builds a new instance for each test, so each
 * test gets its own directory, and Dispose deletes it recursively; the static certificate is
 * shared by all tests. wrapAndSign is the common setup and leaves a manager with one fresh
 * signature and unsaved changes. Several tests also read the saved XML directly, or edit it as
 * text, to check the on-disk form and the handling of tampered files.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Welridex;
using Xunit;

// Одна задача ../shared/JOBS.md — один тест, затем правила, на которых задачи стоят.
public class EsdManagerTests : IDisposable
{
    /// <summary>
    /// Shared RSA certificate; its common name "Иванов Иван" is the value every signer-name
    /// assertion expects.
    /// </summary>
    private static readonly X509Certificate2 certificate = makeCertificate("CN=Иванов Иван, O=Org, C=RU");

    /// <summary>
    /// The field initializer runs once per test instance, so no two tests share a directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("esd").FullName;

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private static X509Certificate2 makeCertificate(string subject)
    {
        // CreateSelfSigned returns a certificate that keeps this private key, so the result can
        // sign as well as be verified.
        CertificateRequest request = new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Valid from one day before to one day after now, so it is current whenever the test runs.
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    private string writeFile(string name, string text)
    {
        string path = Path.Combine(dir, name);

        File.WriteAllText(path, text);

        return path;
    }

    private EsdManager wrapAndSign()
    {
        EsdManager manager = new EsdManager();

        // The two dots in this name test the split at the last dot: after reopening, the name is
        // "report.v2" and the extension is "txt".
        manager.loadDocument(writeFile("report.v2.txt", "Текст документа"));

        manager.sign(certificate);

        return manager;
    }

    // задачи 1, 3 и 5: обёрнутый, подписанный и сохранённый файл открывается с тем же заголовком, содержимым и подписью
    [Fact]
    public void SavedContainerOpensAgainWithSameHeaderContentsAndSigner()
    {
        EsdManager manager = wrapAndSign();

        // These are set before saving, so the reopen below must restore them from the file rather
        // than from memory.
        manager.setDocOrganization("Org");
        manager.setDocNumber("17");
        // getSignatures returns the manager's live objects, so this comment ends up in the saved
        // container.
        manager.getSignatures()[0].setSignComment("Согласовано");

        string path = Path.Combine(dir, "report.esd");

        manager.saveEsdAs(path);

        Assert.Equal(path, manager.getFilename());
        // saveEsdAs both records the new path and clears the unsaved flag.
        Assert.False(manager.getUnsaved());

        XmlDocument xml = new XmlDocument();
        xml.Load(path);
        // The Base64 contents are written as a CDATA section, not as plain element text.
        Assert.Equal(XmlNodeType.CDATA, xml.GetElementsByTagName("Contents")[0].FirstChild.NodeType);
        XmlElement written = (XmlElement)xml.GetElementsByTagName("DigitalSignature")[0];
        Assert.Equal(manager.getSignatures()[0].getSignDate(), written.GetAttribute("Signed"));
        Assert.Equal("Иванов Иван", written.GetAttribute("CertificateIssuedTo"));
        Assert.Equal("Согласовано", ((XmlElement)written.GetElementsByTagName("Comment")[0]).GetAttribute("Value"));
        // The Data element carries the signature data string unchanged, so it round-trips exactly.
        Assert.Equal(manager.getSignatures()[0].getSignData(), written.GetElementsByTagName("Data")[0].InnerText);

        EsdManager opened = new EsdManager();

        opened.setFilename(path);

        Assert.Equal(path, opened.getFilename());
        Assert.Equal("report.v2", opened.getDocName());
        Assert.Equal("txt", opened.getDocExtension());
        Assert.Equal(manager.getDocModified(), opened.getDocModified());
        Assert.Equal("Org", opened.getDocOrganization());
        Assert.Equal("17", opened.getDocNumber());
        Assert.Equal(manager.getDocDate(), opened.getDocDate());
        // Author and note were never set, so they come back as empty strings, not null.
        Assert.Equal("", opened.getDocAuthor());
        Assert.Equal("", opened.getDocNote());
        Assert.Equal(manager.getDocContent(), opened.getDocContent());
        Assert.False(opened.getUnsaved());
        Assert.Equal(1, opened.getSignaturesCount());

        DocSignature signature = opened.getSignatures()[0];

        Assert.Equal("Иванов Иван", signature.getSignBy());
        Assert.Equal("Согласовано", signature.getSignComment());
        Assert.Equal(written.GetAttribute("Signed"), signature.getSignDate());
        // The signature still verifies against the reopened contents, which shows that saving and
        // loading keep the signed bytes intact.
        Assert.True(signature.getIsSignTrue());
        Assert.True(signature.getIsSignDateTrue());

        // saveEsd перезаписывает текущий файл
        opened.setDocNumber("18");
        // With a filename already set, saveEsd overwrites that same file.
        opened.saveEsd();

        EsdManager reopened = new EsdManager();
        reopened.setFilename(path);
        Assert.Equal("18", reopened.getDocNumber());
        // Changing a header field does not break the signature, because the signature covers only
        // the contents.
        Assert.True(reopened.getSignatures()[0].getIsSignTrue());
    }

    [Theory]
    [InlineData("")]
    [InlineData("missing.esd")]
    public void SetFilenameThrowsOnEmptyNameOrMissingFile(string name)
    {
        EsdManager manager = new EsdManager();

        // The empty name is passed as it is, and the other case is a missing path inside the temp
        // directory; in both, the throw leaves the filename empty.
        Assert.ThrowsAny<Exception>(() => manager.setFilename(name == "" ? name : Path.Combine(dir, name)));
        Assert.Equal("", manager.getFilename());
    }

    [Theory]
    [InlineData("это не XML")]
    [InlineData("<StructuredElectronicObject/>")]
    [InlineData("<Root><Header Type=\"Document\"/><Header Type=\"Document\"/></Root>")]
    [InlineData("<Root><Header Type=\"document\" Name=\"a\"/></Root>")]
    [InlineData("<Root><Header Type=\"Document\" Name=\"a\"/><Contents>QQ==</Contents><DigitalSignature><Attributes><Comment/></Attributes></DigitalSignature></Root>")]
    public void SetFilenameThrowsOnBadContainerAndLeavesManagerCleared(string text)
    {
        // Starting from a loaded, signed manager shows that a failed open clears the earlier state
        // instead of keeping it.
        EsdManager manager = wrapAndSign();

        Assert.ThrowsAny<Exception>(() => manager.setFilename(writeFile("bad.esd", text)));

        Assert.Equal("", manager.getFilename());
        Assert.Equal("", manager.getDocName());
        Assert.Equal("", manager.getDocContent());
        Assert.Equal(0, manager.getSignaturesCount());
        Assert.False(manager.getUnsaved());
    }

    [Fact]
    public void OpenListsSignaturesOfChangedContentsAndBadDataWithFalseFlags()
    {
        EsdManager manager = wrapAndSign();

        // An extra signature whose data is not Base64 checks that bad data gives false flags on
        // open rather than an exception.
        manager.getSignatures().Add(new DocSignature());
        manager.getSignatures()[1].setSignData("не Base64");

        string path = Path.Combine(dir, "report.esd");

        manager.saveEsdAs(path);

        string changed = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Другой текст"));

        // Replacing the Base64 contents in the file text with other Base64 simulates tampering;
        // this works because the contents are stored verbatim.
        File.WriteAllText(path, File.ReadAllText(path).Replace(manager.getDocContent(), changed));

        EsdManager opened = new EsdManager();

        opened.setFilename(path);

        Assert.Equal(changed, opened.getDocContent());
        Assert.Equal(2, opened.getSignaturesCount());
        Assert.False(opened.getSignatures()[0].getIsSignTrue());
        // The signer name is still read from the signature data even though the check against the
        // changed contents fails.
        Assert.Equal("Иванов Иван", opened.getSignatures()[0].getSignBy());
        Assert.False(opened.getSignatures()[1].getIsSignTrue());
        Assert.False(opened.getSignatures()[1].getIsSignDateTrue());
    }

    // задача 2: имя и расширение делятся по последней точке
    [Theory]
    [InlineData("report.v2.pdf", "report.v2", "pdf")]
    [InlineData("README", "README", "")]
    [InlineData(".profile", "", "profile")]
    public void LoadDocumentWrapsPlainFile(string name, string docName, string docExtension)
    {
        // The cases cover a split at the last of several dots, no dot (empty extension), and a
        // leading dot (empty name).
        string path = writeFile(name, "Текст");

        EsdManager manager = new EsdManager();

        manager.loadDocument(path);

        Assert.Equal(docName, manager.getDocName());
        Assert.Equal(docExtension, manager.getDocExtension());
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(path)), manager.getDocContent());
        // Modified is the file's local last-write time in round-trip "O" format, and the document
        // date starts equal to it.
        Assert.Equal(File.GetLastWriteTime(path).ToString("O"), manager.getDocModified());
        Assert.Equal(manager.getDocModified(), manager.getDocDate());
        Assert.Equal(0, manager.getSignaturesCount());
        Assert.True(manager.getUnsaved());
        // Wrapping a plain file sets no container filename; one is only set by saveEsdAs or
        // setFilename.
        Assert.Equal("", manager.getFilename());
    }

    // задача 4
    [Fact]
    public void HeaderSettersMarkUnsavedOnlyOnRealChange()
    {
        EsdManager manager = wrapAndSign();

        // Saving first clears the flag, so only a setter that really changes a value can set it
        // again; organization and number are already empty here.
        manager.saveEsdAs(Path.Combine(dir, "report.esd"));

        manager.setDocName(manager.getDocName());
        manager.setDocOrganization("");
        manager.setDocNumber("");
        Assert.False(manager.getUnsaved());

        manager.setDocNumber("5");
        Assert.Equal("5", manager.getDocNumber());
        Assert.True(manager.getUnsaved());
    }

    [Fact]
    public void SetDocDateComparesDates()
    {
        EsdManager empty = new EsdManager();

        // On a manager with no document, setDocDate is ignored.
        empty.setDocDate("2026-01-02");
        Assert.Equal("", empty.getDocDate());

        EsdManager manager = wrapAndSign();

        manager.setDocDate("2026-01-02");
        Assert.Equal("2026-01-02", manager.getDocDate());
        Assert.True(manager.getUnsaved());

        manager.saveEsdAs(Path.Combine(dir, "report.esd"));

        // The same date in another form counts as no change, and the unparsable string is ignored
        // and logged as a warning (see StepsAreLoggedThroughTrace).
        manager.setDocDate("2026-01-02T00:00:00");
        manager.setDocDate("не дата");
        Assert.Equal("2026-01-02", manager.getDocDate());
        Assert.False(manager.getUnsaved());
    }

    [Fact]
    public void SaveEsdWithoutFileNameWritesNothing()
    {
        EsdManager manager = wrapAndSign();

        manager.saveEsd();

        // Only report.v2.txt is in the directory: without a filename nothing is written, and the
        // changes stay unsaved.
        Assert.Single(Directory.GetFiles(dir));
        Assert.True(manager.getUnsaved());
    }

    // задача 6
    [Fact]
    public void SaveDocumentContentsAsWritesDecodedBytes()
    {
        // All 256 byte values, many of them invalid as UTF-8, so any text conversion would corrupt
        // the output.
        byte[] bytes = new byte[256];

        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)i;
        }

        string path = Path.Combine(dir, "data.bin");

        File.WriteAllBytes(path, bytes);

        EsdManager manager = new EsdManager();

        manager.loadDocument(path);

        manager.saveDocumentContentsAs(Path.Combine(dir, "out.bin"));

        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "out.bin")));
    }

    // задача 7, с временем подписания
    [Fact]
    public void SignAddsVerifiedSignatureWithSigningTime()
    {
        EsdManager manager = wrapAndSign();

        Assert.Equal(1, manager.getSignaturesCount());
        Assert.True(manager.getUnsaved());

        DocSignature signature = manager.getSignatures()[0];

        Assert.True(signature.getIsSignTrue());
        Assert.Equal("Иванов Иван", signature.getSignBy());
        Assert.Equal(certificate.Thumbprint, signature.getSignCertificate().Thumbprint);
        Assert.True(signature.getIsSignDateTrue());

        // The signing time must parse as a round-trip "O" string, re-format identically, and lie
        // within a minute of now.
        DateTime signed = DateTime.ParseExact(signature.getSignDate(), "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        Assert.Equal(signed.ToString("O"), signature.getSignDate());
        Assert.True(Math.Abs((DateTime.UtcNow - signed.ToUniversalTime()).TotalMinutes) < 1);
    }

    [Fact]
    public void SignWithoutCertificateOrDocumentOnlyLogs()
    {
        EsdManager empty = new EsdManager();

        // With no document loaded no signature is made; with a null certificate none is added and
        // the existing one stays.
        empty.sign(certificate);
        Assert.Equal(0, empty.getSignaturesCount());

        EsdManager manager = wrapAndSign();

        manager.sign(null);
        Assert.Equal(1, manager.getSignaturesCount());
    }

    // задача 8
    [Fact]
    public void VerifyChecksSignatureAgainstContents()
    {
        EsdManager manager = wrapAndSign();

        DocSignature signature = new DocSignature();

        // Only the data is copied, so verify itself must recover the signer and the certificate
        // from it.
        signature.setSignData(manager.getSignatures()[0].getSignData());

        signature.verify(manager.getDocContent());

        Assert.True(signature.getIsSignTrue());
        // The certificate flag is false for this self-signed test certificate, even though the
        // signature itself checks out.
        Assert.False(signature.getIsCertificateTrue());
        Assert.True(signature.getIsSignDateTrue());
        Assert.Equal("Иванов Иван", signature.getSignBy());
        Assert.Equal(certificate.Thumbprint, signature.getSignCertificate().Thumbprint);

        // Against different contents, both flags drop to false.
        signature.verify(Convert.ToBase64String(new byte[] { 1, 2, 3 }));

        Assert.False(signature.getIsSignTrue());
        Assert.False(signature.getIsCertificateTrue());
    }

    // задача 8: подписант — владелец ключа, а не сертификат издателя, стоящий в сообщении первым
    [Fact]
    public void VerifyTakesSignerCertificateWhenIssuerIsStoredFirst()
    {
        EsdManager manager = new EsdManager();

        manager.loadDocument(writeFile("a.txt", "a"));

        CertificateRequest issuer_request = new CertificateRequest("CN=Издатель", ECDsa.Create(), HashAlgorithmName.SHA256);
        // Marks the issuer as a certificate authority so that it can issue the signer's
        // certificate below.
        issuer_request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        X509Certificate2 issuer = issuer_request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(2));

        RSA key = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=Иванов Иван", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Request.Create returns a certificate without a private key, so CopyWithPrivateKey
        // attaches the RSA key needed for signing; the serial number is one byte, 1.
        X509Certificate2 signer_certificate = request.Create(issuer.SubjectName, X509SignatureGenerator.CreateForECDsa(issuer.GetECDsaPrivateKey()), DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), new byte[] { 1 }).CopyWithPrivateKey(key);

        // сертификаты кодируются как SET OF, более короткий сертификат издателя (ECDSA) идёт первым
        SignedCms signed_cms = new SignedCms(new ContentInfo(Convert.FromBase64String(manager.getDocContent())), true);
        // The content is detached, so the message holds only the signature, and the issuer
        // certificate is included next to the signer's.
        CmsSigner signer = new CmsSigner(signer_certificate);
        signer.Certificates.Add(issuer);
        signed_cms.ComputeSignature(signer, false);

        DocSignature signature = new DocSignature();

        // The signature data format is Base64 of the UTF-8 bytes of the Base64-encoded CMS
        // message, so the encoding is applied twice.
        signature.setSignData(Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(signed_cms.Encode()))));

        signature.verify(manager.getDocContent());

        Assert.True(signature.getIsSignTrue());
        Assert.Equal("Иванов Иван", signature.getSignBy());
        Assert.Equal(signer_certificate.Thumbprint, signature.getSignCertificate().Thumbprint);
    }

    [Theory]
    [InlineData("CN=\"Рога, \"\"Копыта\"\"\", O=Org", "Рога, \"Копыта\"")]
    [InlineData("O=Org, C=RU", "")]
    public void SignerIsCommonNameOfSubject(string subject, string signBy)
    {
        EsdManager manager = new EsdManager();

        manager.loadDocument(writeFile("a.txt", "a"));

        CertificateRequest request = new CertificateRequest(subject, ECDsa.Create(), HashAlgorithmName.SHA256);

        manager.sign(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)));

        Assert.True(manager.getSignatures()[0].getIsSignTrue());
        Assert.Equal(signBy, manager.getSignatures()[0].getSignBy());
    }

    // задача 9
    [Fact]
    public void ClearAllStartsAfresh()
    {
        EsdManager manager = wrapAndSign();

        manager.clearAll();

        Assert.Equal("", manager.getDocName());
        Assert.Equal("", manager.getDocExtension());
        Assert.Equal("", manager.getDocDate());
        Assert.Equal("", manager.getDocContent());
        Assert.Equal(0, manager.getSignaturesCount());
        Assert.False(manager.getUnsaved());
        // clearAll also resets the error code to 0.
        Assert.Equal(0, manager.getErrCode());
    }

    // задача 10
    [Fact]
    public void StepsAreLoggedThroughTrace()
    {
        StringWriter log = new StringWriter();

        TextWriterTraceListener listener = new TextWriterTraceListener(log);

        // Trace.Listeners is global, so the listener is removed in finally to keep this capture
        // from leaking into other tests.
        Trace.Listeners.Add(listener);

        try
        {
            EsdManager manager = wrapAndSign();

            manager.setDocDate("не дата");

            manager.sign(null);
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }

        string text = log.ToString();

        // The "Warning: 0 :" and "Error: 0 :" prefixes are what TextWriterTraceListener adds for
        // trace warnings and errors with event id 0, while "DEBUG:" is part of the message text
        // itself.
        Assert.Contains("DEBUG: Создание новой подписи...", text);
        Assert.Contains("Warning: 0 : Обнаружен неверный формат даты", text);
        Assert.Contains("Error: 0 : Ошибка создания подписи", text);
    }
}
