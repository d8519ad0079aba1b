// Stand-in for Exchange 2007's transport API: what the agent uses, and a call by which a host
// raises the categorized event.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Exchange.Data.Mime
{
}

namespace Microsoft.Exchange.Data.Transport.Storage
{
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
}

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// Exchange hands agents an SmtpServer that carries server details such as its name, but this
    /// stub has no members.
    /// </summary>
    public class SmtpServer
    {
    }

    public class EmailRecipient
    {
        public string SmtpAddress;
    }

    public class EmailMessage
    {
        public bool IsSystemMessage;
        public bool IsOpaqueMessage;
        public EmailRecipient From = new EmailRecipient();
    }

    public class EnvelopeRecipient
    {
        public string Address;
    }

    public class EnvelopeRecipientCollection : List<EnvelopeRecipient>
    {
    }

    public class MailItem
    {
        public EmailMessage Message = new EmailMessage();
        public EnvelopeRecipientCollection Recipients = new EnvelopeRecipientCollection();
        private MemoryStream m_oMime;

        public MailItem(string sFrom, string[] aTo, byte[] aMime)
        {
            Message.From.SmtpAddress = sFrom;
            foreach (string sTo in aTo)
            {
                EnvelopeRecipient oRecipient = new EnvelopeRecipient();
                oRecipient.Address = sTo;
                Recipients.Add(oRecipient);
            }
            m_oMime = new MemoryStream(aMime);
        }

        public long MimeStreamLength
        {
            get { return m_oMime.ToArray().Length; }
        }

        public Stream GetMimeReadStream()
        {
            return new MemoryStream(m_oMime.ToArray(), false);
        }

        // What the agent writes becomes the item's MIME.
        public Stream GetMimeWriteStream()
        {
            m_oMime = new MemoryStream();
            return m_oMime;
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class CategorizedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs
    {
        public MailItem MailItem;
    }

    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        public event CategorizedMessageEventHandler OnCategorizedMessage;

        public void RaiseCategorizedMessage(MailItem oItem)
        {
            QueuedMessageEventArgs oArgs = new QueuedMessageEventArgs();
            oArgs.MailItem = oItem;
            // Raising the event with no handler attached throws NullReferenceException, because
            // the event is not checked for null.
            OnCategorizedMessage(new CategorizedMessageEventSource(), oArgs);
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }
}
