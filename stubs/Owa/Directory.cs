// Stand-in for the OWA host's directory and string types (Microsoft.Exchange.Data,
// Microsoft.Exchange.Data.Directory, Microsoft.Exchange.Clients.Strings): only what the print pages
// read.
namespace Microsoft.Exchange.Data
{
    public struct SmtpAddress
    {
        private readonly string address;

        public SmtpAddress(string address)
        {
            this.address = address;
        }

        public override string ToString()
        {
            return address;
        }
    }
}

namespace Microsoft.Exchange.Data.Directory
{
    public class ADObject
    {
        public string Name { get; protected set; }
    }
}

namespace Microsoft.Exchange.Data.Directory.Recipient
{
    public class ADRecipient : Microsoft.Exchange.Data.Directory.ADObject
    {
        public Microsoft.Exchange.Data.SmtpAddress PrimarySmtpAddress { get; protected set; }
    }

    public class ADUser : ADRecipient
    {
        public ADUser(string name, Microsoft.Exchange.Data.SmtpAddress primarySmtpAddress)
        {
            Name = name;
            PrimarySmtpAddress = primarySmtpAddress;
        }
    }
}

namespace Microsoft.Exchange.Clients
{
    public static class Strings
    {
        /// <summary>
        /// Fixed English text whatever the user's language, where OWA's Strings come from localized
        /// resources.
        /// </summary>
        public static string PreviousPage { get { return "Previous"; } }
        public static string NextPage { get { return "Next"; } }
        public static string Attachment { get { return "Attachment"; } }
        public static string PrivateAppointment { get { return "Private appointment"; } }
        public static string Recurrence { get { return "Recurrence"; } }
        public static string RecurrenceException { get { return "Recurrence exception"; } }
        public static string UntitledAppointment { get { return "(No subject)"; } }
    }
}
