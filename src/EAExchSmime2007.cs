/*
 * Acts as an Exchange transport routing agent that, once a message is categorized, reads its
 * entire MIME content, asks an EAExchSmimeLib.SignerClass object whether the sender and recipient
 * list qualify, and if so replaces the MIME content with the bytes that object returns. The
 * factory creates one SignerClass and gives that same instance to every agent it creates, so all
 * agents share it. Exceptions raised while handling a message are caught inside the handler.
 */
using System;
using System.Text;

using System.IO;


using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Storage;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Routing;
using EAExchSmimeLib;


namespace EAExchSmime2007
{
    public sealed class SmimeSignerFactory : RoutingAgentFactory
    {
        /// <summary>
        /// A single instance is created per factory and shared by reference with every agent from
        /// CreateAgent.
        /// </summary>
        public EAExchSmimeLib.SignerClass m_oSigner = new EAExchSmimeLib.SignerClass();

        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            SmimeSigner oAgent = new SmimeSigner();
            oAgent.m_oSigner = this.m_oSigner;
            return oAgent;
        }
    }

    public class SmimeSigner : RoutingAgent
    {
        public EAExchSmimeLib.SignerClass m_oSigner;

        public SmimeSigner()
        {
            // Subscribing in the constructor means every agent handles the categorized-message
            // event from the moment it is created.
            this.OnCategorizedMessage += new CategorizedMessageEventHandler(OnCategorizedMessageEvent);
        }

        private void WriteLog(Stream fs, string s)
        {
            lock (this)
            {
                try
                {
                    byte[] bytesArray = Encoding.Default.GetBytes(s);
                    fs.Write(bytesArray, 0, bytesArray.Length);
                }
                catch (Exception)
                {
                }
            }
        }

        public void OnCategorizedMessageEvent(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
        {
            try
            {
                // Without a signer the message passes through unchanged.
                if (m_oSigner == null)
                {
                    return;
                }

                MailItem mailItem = e.MailItem;

                // If this is an opaque message, don't go any further because we won't 
                // receive any message content from calls to GetMimeReadStream.  The 
                // message body is encrypted and we only have access to metadata.
                if (mailItem.Message.IsSystemMessage || mailItem.Message.IsOpaqueMessage)
                {
                    return;
                }

                Stream s = mailItem.GetMimeReadStream();
                // The buffer is sized from MimeStreamLength, and the loop keeps reading until it
                // is full or Read returns zero or less, because one Read may return fewer bytes
                // than requested.
                byte[] bytesArray = new byte[mailItem.MimeStreamLength];
                int totalRead = 0;
                while (totalRead < bytesArray.Length)
                {
                    int read = s.Read(bytesArray, totalRead, bytesArray.Length - totalRead);
                    if (read <= 0)
                    {
                        break;
                    }
                    totalRead += read;
                }
                s.Close();

                string sFrom = e.MailItem.Message.From.SmtpAddress;
                EnvelopeRecipientCollection coll = e.MailItem.Recipients;
                // Envelope recipients are joined with commas and no trailing comma, so two
                // recipients give "a@x,b@y".
                string sTo = "";
                int count = coll.Count;
                for (int i = 0; i < count; i++)
                {
                    EnvelopeRecipient er = coll[i];
                    sTo += er.Address.ToString();
                    if (i < count - 1)
                    {
                        sTo += ",";
                    }
                }

                // A return value of 0 leaves the message untouched.
                if (m_oSigner.CanBeProc(sFrom, sTo) == 0)
                {
                    return;
                }

                byte[] resultArray = (byte[])m_oSigner.Proc(sFrom, sTo, bytesArray);
                // A null result also leaves the original content in place.
                if (resultArray == null)
                {
                    return;
                }

                // It is now safe to overwrite the body content.
                Stream ws = e.MailItem.GetMimeWriteStream();
                // Writing the returned bytes replaces the message's MIME content.
                ws.Write(resultArray, 0, resultArray.Length);

                // Close the stream.
                ws.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
