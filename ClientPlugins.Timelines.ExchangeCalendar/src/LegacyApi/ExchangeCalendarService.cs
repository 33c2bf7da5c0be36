/*
 * Builds a SOAP FindItem request for one mailbox's calendar between two times, posts it
 * synchronously with basic authentication, and turns each CalendarItem element of the reply into a
 * CalendarItemType. Building, sending, the status check and parsing all happen in order inside one
 * blocking call, and nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.Exchange365WS;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>
    /// Reads the calendar of a mailbox with one EWS FindItem request over a calendar view, sent to the
    /// endpoint that the host setting exchange_ews_url gives.
    /// </summary>
    public static class ExchangeCalendarService
    {
        /// <summary>
        /// Used only when the exchange_ews_url setting is absent.
        /// </summary>
        private const string DefaultEndpoint = "https://outlook.office365.com/EWS/Exchange.asmx";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        /// <summary>
        /// calendarName is the mailbox whose calendar is read; credential is "user:password", sent as
        /// basic authentication.
        /// </summary>
        public static IEnumerable<CalendarItemType> GetCalendarItems(string calendarName, string credential, DateTime from, DateTime to)
        {
            // ToUniversalTime treats an unspecified DateTime as local, so both bounds are shifted
            // by the machine's offset. They are then written with a literal Z. AllProperties asks
            // for every property, though only a few are read below.
            var findItem = new XElement(Messages + "FindItem", new XAttribute("Traversal", "Shallow"),
                new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", "AllProperties")),
                new XElement(Messages + "CalendarView",
                    new XAttribute("StartDate", from.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                    new XAttribute("EndDate", to.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))),
                new XElement(Messages + "ParentFolderIds",
                    new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", "calendar"),
                        new XElement(Types + "Mailbox", new XElement(Types + "EmailAddress", calendarName)))));
            var envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "t", Types),
                new XAttribute(XNamespace.Xmlns + "m", Messages),
                new XElement(Soap + "Body", findItem));

            // A new client is created and disposed on each call, so no connection is shared
            // between calls.
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, Config.Get("exchange_ews_url", DefaultEndpoint))
            {
                Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
            };
            // The credential is encoded exactly as given, so it must already be in user:password
            // form; nothing is escaped.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credential)));
            using var response = client.Send(request);
            // Any non-success status throws HttpRequestException before the body is parsed.
            response.EnsureSuccessStatusCode();

            // Items are found at any depth of the reply. A missing Subject, Location or ItemId
            // gives null, missing Categories gives a null array and a missing IsAllDayEvent gives
            // false. A missing Start or End makes the explicit DateTime cast throw, which fails
            // the whole call. ToArray builds every item before the response is disposed.
            return XDocument.Load(response.Content.ReadAsStream())
                .Descendants(Types + "CalendarItem")
                .Select(item => new CalendarItemType
                {
                    ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                    Subject = (string)item.Element(Types + "Subject"),
                    Location = (string)item.Element(Types + "Location"),
                    Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray(),
                    IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false,
                    Start = (DateTime)item.Element(Types + "Start"),
                    End = (DateTime)item.Element(Types + "End")
                })
                .ToArray();
        }
    }
}
