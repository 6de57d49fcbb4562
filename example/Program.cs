/*
 * Wraps the file named by the first argument, signs it with the certificate from the PKCS#12 file
 * in the second argument, and saves the result as the same path plus ".esd". A fresh EsdManager
 * then opens that file and prints its header fields and each signature's check results. Returns 1
 * on a usage error or any exception, and 0 on success.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Welridex;

// Пример вызывающей программы: обернуть DOCUMENT, подписать, сохранить DOCUMENT.esd и открыть его снова.
if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- DOCUMENT CERT.pfx [PASSWORD]");

    return 1;
}

try
{
    // With no third argument, null is passed as the password.
    X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(args[1], args.Length > 2 ? args[2] : null);

    EsdManager manager = new EsdManager();

    manager.loadDocument(args[0]);

    manager.sign(certificate);

    manager.saveEsdAs(args[0] + ".esd");

    // A second manager reads the file back, so the output shows what was actually written to disk,
    // not the first manager's in-memory state.
    EsdManager opened = new EsdManager();

    // setFilename reads and parses the container; a missing or bad file throws into the catch
    // below.
    opened.setFilename(args[0] + ".esd");

    Console.WriteLine("File: " + opened.getFilename());
    Console.WriteLine("Name: " + opened.getDocName());
    Console.WriteLine("Extension: " + opened.getDocExtension());
    Console.WriteLine("Modified: " + opened.getDocModified());
    Console.WriteLine("Organization: " + opened.getDocOrganization());
    Console.WriteLine("Number: " + opened.getDocNumber());
    Console.WriteLine("Date: " + opened.getDocDate());
    Console.WriteLine("Author: " + opened.getDocAuthor());
    Console.WriteLine("Note: " + opened.getDocNote());

    foreach (DocSignature signature in opened.getSignatures())
    {
        Console.WriteLine("Signature: " + signature.getSignBy() + ", signed " + signature.getSignDate()
            + ", signature " + signature.getIsSignTrue() + ", certificate " + signature.getIsCertificateTrue()
            + ", signing time " + signature.getIsSignDateTrue());
    }

    return 0;
}
catch (Exception e)
{
    Console.WriteLine("error: " + e.Message);

    return 1;
}
