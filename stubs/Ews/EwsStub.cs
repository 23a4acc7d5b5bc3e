// Stand-in for the Exchange server's Web Services (exchange.asmx), which is not to be had here: a
// small SOAP server that answers FindItem (a calendar folder, the CalendarView window, the body when
// the 0x1000 property is asked) and ConvertId (EwsId and StoreId forms, computed both ways) from the
// calendar file named on its command line, with EWS error responses for what it can't find.
//   mono EwsStub.exe http://127.0.0.1:8083/EWS/ calendar.xml
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace EwsStub
{
    public static class Program
    {
        static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
        static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        static XElement calendars;

        public static void Main(string[] args)
        {
            calendars = XElement.Load(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("EWS stand-in at {0}", args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XElement answer;
                try
                {
                    XElement request = XElement.Load(context.Request.InputStream).Element(S + "Body").Elements().First();
                    Console.WriteLine("{0} {1}", request.Name.LocalName, request.Descendants(T + "EmailAddress").Select(e => e.Value).FirstOrDefault());
                    // Every other operation gets a SOAP fault, whereas Exchange serves the whole
                    // EWS operation set.
                    answer = request.Name == M + "FindItem" ? FindItem(request)
                        : request.Name == M + "ConvertId" ? ConvertId(request)
                        : Fault("The stand-in answers FindItem and ConvertId only: " + request.Name.LocalName);
                }
                catch (Exception e)
                {
                    answer = Fault(e.Message);
                }
                byte[] body = Encoding.UTF8.GetBytes(new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S), new XElement(S + "Body", answer)).ToString(SaveOptions.DisableFormatting));
                context.Response.StatusCode = answer.Name == S + "Fault" ? 500 : 200;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static XElement Fault(string message)
        {
            return new XElement(S + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", message));
        }

        static XElement Response(string operation, params XElement[] messages)
        {
            return new XElement(M + (operation + "Response"), new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                new XElement(M + "ResponseMessages", messages));
        }

        static XElement Message(string operation, string code, string text, params object[] content)
        {
            return new XElement(M + (operation + "ResponseMessage"), new XAttribute("ResponseClass", code == "NoError" ? "Success" : "Error"),
                text == null ? null : new XElement(M + "MessageText", text), new XElement(M + "ResponseCode", code), content);
        }

        /// <summary>An id of either form: its kind, mailbox and local id in base64.</summary>
        static string MakeId(string format, string mailbox, string localId)
        {
            // Unlike Exchange's opaque ids, these are readable base64 of a kind letter, the
            // mailbox and the local id joined by bars, which ReadId splits back apart.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes((format == "StoreId" ? "S" : "E") + "|" + mailbox + "|" + localId));
        }

        static string[] ReadId(string format, string id)
        {
            try
            {
                string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(id)).Split('|');
                if (parts.Length == 3 && parts[0] == (format == "StoreId" ? "S" : "E"))
                {
                    return parts;
                }
            }
            catch (FormatException)
            {
            }
            return null;
        }

        static XElement Mailbox(string smtp)
        {
            return calendars.Elements("mailbox").FirstOrDefault(m => String.Equals((string)m.Attribute("smtp"), smtp, StringComparison.OrdinalIgnoreCase));
        }

        static XElement ConvertId(XElement request)
        {
            string destination = (string)request.Attribute("DestinationFormat");
            return Response("ConvertId", request.Element(M + "SourceIds").Elements(T + "AlternateId").Select(source =>
            {
                string[] id = ReadId((string)source.Attribute("Format"), (string)source.Attribute("Id"));
                if (id == null)
                {
                    return Message("ConvertId", "ErrorInvalidIdMalformed", "Id is malformed.");
                }
                if (Mailbox(id[1]) == null)
                {
                    return Message("ConvertId", "ErrorNonExistentMailbox", "No mailbox with this SMTP address exists: " + id[1]);
                }
                return Message("ConvertId", "NoError", null, new XElement(M + "AlternateId", new XAttribute(Xsi + "type", "t:AlternateIdType"),
                    new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XAttribute("Format", destination),
                    new XAttribute("Id", MakeId(destination, id[1], id[2])), new XAttribute("Mailbox", id[1])));
            }).ToArray());
        }

        static XElement FindItem(XElement request)
        {
            XElement folderIds = request.Element(M + "ParentFolderIds");
            XElement folderId = folderIds.Element(T + "FolderId");
            XElement mailbox;
            if (folderId != null)
            {
                string[] id = ReadId("EwsId", (string)folderId.Attribute("Id"));
                if (id == null)
                {
                    return Response("FindItem", Message("FindItem", "ErrorInvalidIdMalformed", "Id is malformed."));
                }
                mailbox = Mailbox(id[1]);
                if (mailbox == null || (string)mailbox.Attribute("folder") != id[2])
                {
                    return Response("FindItem", Message("FindItem", "ErrorFolderNotFound", "The specified folder could not be found in the store."));
                }
            }
            else
            {
                // A distinguished folder is found by mailbox address alone and its folder name is
                // ignored, where Exchange opens the named folder.
                string smtp = (string)folderIds.Descendants(T + "EmailAddress").FirstOrDefault();
                mailbox = Mailbox(smtp);
                if (mailbox == null)
                {
                    return Response("FindItem", Message("FindItem", "ErrorNonExistentMailbox", "No mailbox with this SMTP address exists: " + smtp));
                }
            }
            XElement view = request.Element(M + "CalendarView");
            DateTime start = Time((string)view.Attribute("StartDate"));
            DateTime end = Time((string)view.Attribute("EndDate"));
            bool withBody = request.Descendants(T + "ExtendedFieldURI").Any(p => String.Equals((string)p.Attribute("PropertyTag"), "0x1000", StringComparison.OrdinalIgnoreCase));
            // MaxEntriesReturned and the requested item shape are ignored: every item overlapping
            // the window comes back at once with the same fields, unlike Exchange, which caps the
            // view and returns the properties asked for.
            XElement[] items = mailbox.Elements("item")
                .Where(i => Time((string)i.Attribute("start")) < end && Time((string)i.Attribute("end")) > start)
                .OrderBy(i => Time((string)i.Attribute("start")))
                .Select(i => CalendarItem((string)mailbox.Attribute("smtp"), i, withBody)).ToArray();
            // IncludesLastItemInRange is always true here, since no item is ever held back.
            return Response("FindItem", Message("FindItem", "NoError", null, new XElement(M + "RootFolder",
                new XAttribute("TotalItemsInView", items.Length), new XAttribute("IncludesLastItemInRange", true), new XElement(T + "Items", items))));
        }

        static XElement CalendarItem(string smtp, XElement item, bool withBody)
        {
            Func<string, string, XElement> field = (name, fallback) => new XElement(T + name, (string)item.Attribute(name.Substring(0, 1).ToLower() + name.Substring(1)) ?? fallback);
            string organizer = (string)item.Attribute("organizer");
            return new XElement(T + "CalendarItem",
                new XElement(T + "ItemId", new XAttribute("Id", MakeId("EwsId", smtp, (string)item.Attribute("id"))), new XAttribute("ChangeKey", "CK")),
                item.Attribute("subject") == null ? null : field("Subject", null),
                field("Sensitivity", "Normal"),
                field("HasAttachments", "false"),
                withBody ? new XElement(T + "ExtendedProperty", new XElement(T + "ExtendedFieldURI", new XAttribute("PropertyTag", "0x1000"), new XAttribute("PropertyType", "String")),
                    new XElement(T + "Value", (string)item.Element("body") ?? "")) : null,
                new XElement(T + "Start", Time((string)item.Attribute("start")).ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(T + "End", Time((string)item.Attribute("end")).ToString("yyyy-MM-ddTHH:mm:ssZ")),
                field("IsAllDayEvent", "false"),
                field("LegacyFreeBusyStatus", "Busy"),
                field("Location", ""),
                new XElement(T + "IsMeeting", organizer != null),
                new XElement(T + "IsRecurring", (string)item.Attribute("calendarItemType") == "Occurrence" || (string)item.Attribute("calendarItemType") == "Exception"),
                field("CalendarItemType", "Single"),
                organizer == null ? null : new XElement(T + "Organizer", new XElement(T + "Mailbox", new XElement(T + "Name", organizer))));
        }

        static DateTime Time(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
