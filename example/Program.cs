/*
 * Runs a MIME file through the categorized-message event of an agent from SmimeSignerFactory and
 * writes the item's resulting MIME to standard output.
 */
using System;
using System.IO;
using Microsoft.Exchange.Data.Transport;
using EAExchSmime2007;

namespace EAExchSmimeExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The arguments are the file path, then the sender, then any recipients; fewer than
            // two arguments throw.
            MailItem oItem = new MailItem(args[1], args[2..], File.ReadAllBytes(args[0]));
            new SmimeSignerFactory().CreateAgent(new SmtpServer()).RaiseCategorizedMessage(oItem);
            oItem.GetMimeReadStream().CopyTo(Console.OpenStandardOutput());
        }
    }
}
