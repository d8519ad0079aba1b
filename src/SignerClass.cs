/*
 * Signs raw MIME for a sender who has a certificate with a private key in the current user's
 * personal store whose email name matches, ignoring case. CanBeProc gives 1 when such a
 * certificate exists and 0 otherwise, and Proc expects that check to pass for the same sender.
 * Proc then reparses the message, wraps its body in multipart/signed and returns the reserialized
 * message as a byte array typed as object.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using MimeKit.Cryptography;

namespace EAExchSmimeLib
{
    public class SignerClass
    {
        public int CanBeProc(string sFrom, string sTo)
        {
            return FindCert(sFrom) == null ? 0 : 1;
        }

        public object Proc(string sFrom, string sTo, byte[] message)
        {
            MimeMessage oMsg = MimeMessage.Load(new MemoryStream(message));
            using (TemporarySecureMimeContext oCtx = new TemporarySecureMimeContext())
            {
                // Create computes the signature at once, so the context can be disposed before
                // WriteTo, and the new body keeps the old one as its first part.
                oMsg.Body = MultipartSigned.Create(oCtx, new CmsSigner(FindCert(sFrom)), oMsg.Body);
            }
            MemoryStream oOut = new MemoryStream();
            oMsg.WriteTo(oOut);
            return oOut.ToArray();
        }

        private static X509Certificate2 FindCert(string sFrom)
        {
            using (X509Store oStore = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                oStore.Open(OpenFlags.ReadOnly);
                // When several certificates match, the first one the store enumerates is used.
                foreach (X509Certificate2 oCert in oStore.Certificates)
                {
                    string sEmail = oCert.GetNameInfo(X509NameType.EmailName, false);
                    if (oCert.HasPrivateKey && string.Equals(sEmail, sFrom, StringComparison.OrdinalIgnoreCase))
                    {
                        return oCert;
                    }
                }
            }
            return null;
        }
    }
}
