using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using MimeKit;
using MimeKit.Cryptography;
using Xunit;

namespace EAExchSmime2007.Tests
{
    public class AgentTests : IDisposable
    {
        private static readonly byte[] m_aMime = Encoding.ASCII.GetBytes("From: alice@example.com\r\nSubject: Hi\r\n\r\nHello Bob\r\n");
        private X509Certificate2 m_oCert;

        public AgentTests()
        {
            RSA oKey = RSA.Create(2048);
            // The E= attribute gives the certificate the email name the sender lookup matches, and
            // CreateSelfSigned returns it with its private key attached.
            CertificateRequest oReq = new CertificateRequest("CN=Alice, E=alice@example.com", oKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            m_oCert = oReq.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            OpenStore().Add(m_oCert);
        }

        public void Dispose()
        {
            OpenStore().Remove(m_oCert);
        }

        private static X509Store OpenStore()
        {
            X509Store oStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            oStore.Open(OpenFlags.ReadWrite);
            return oStore;
        }

        private static byte[] Route(string sFrom, bool bOpaque)
        {
            MailItem oItem = new MailItem(sFrom, new string[] { "bob@example.com" }, m_aMime);
            oItem.Message.IsOpaqueMessage = bOpaque;
            new SmimeSignerFactory().CreateAgent(new SmtpServer()).RaiseCategorizedMessage(oItem);
            MemoryStream oOut = new MemoryStream();
            oItem.GetMimeReadStream().CopyTo(oOut);
            return oOut.ToArray();
        }

        [Fact]
        public void SignsMessageOfSenderWithCertificate()
        {
            // The sender's mixed case still has to match the lower-case email name.
            MimeMessage oMsg = MimeMessage.Load(new MemoryStream(Route("Alice@Example.com", false)));
            MultipartSigned oSigned = Assert.IsType<MultipartSigned>(oMsg.Body);
            Assert.Equal("Hi", oMsg.Subject);
            Assert.Equal("Hello Bob", ((TextPart)oSigned[0]).Text.TrimEnd());
            IDigitalSignature oSig = Assert.Single(oSigned.Verify(new TemporarySecureMimeContext()));
            // Passing true checks only the signature, not the certificate chain, which a
            // self-signed certificate could not satisfy.
            Assert.True(oSig.Verify(true));
        }

        [Fact]
        public void PassesMessageThroughUntouched()
        {
            // Both a sender with no certificate and an opaque message from Alice must come back
            // unchanged, byte for byte.
            Assert.Equal(m_aMime, Route("dave@example.com", false));
            Assert.Equal(m_aMime, Route("alice@example.com", true));
        }
    }
}
