/*
 * Each test writes a JSON mailbox to a temp file and points EWS_MAILBOX at it, so the stubbed
 * Exchange classes read their folders, contacts and server data from that file. A datasource is
 * then built, either the COM class or the simple datasource wrapped in
 * ConvertIDatasourceToDelphiComDll, and driven through the same COM interface the host uses.
 * readAll does Initialize, PrepareForRead and the portion loop, and the asserts check the
 * flattened phone records, fields, logs and errors. Because every test rewrites the same file and
 * process-wide variable, parallel test runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BravaLor.Datasources.DelphiComDll;
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.ExchangeWebServices.DelphiComDll;
using BravaLor.Datasources.ExchangeWebServices.RUS2015;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravaLor.Datasources.ExchangeWebServices.Tests
{
    public class DatasourceTests
    {
        private const string EwsUrl = "https://mail.example.com/EWS/Exchange.asmx";
        private const string Settings = "{\"UserName\": \"anna@example.com\", \"Password\": \"secret\", \"Url\": \"" + EwsUrl + "\"}";
        private const string SettingsWithoutUrl = "{\"UserName\": \"anna@example.com\", \"Password\": \"secret\"}";

        /// <summary>
        /// The mailbox has four contacts in its top folder, one of them (Dirk Smit) without phones,
        /// plus a Suppliers subfolder holding a nested Tyres folder. ewsUrl lets a test offer a
        /// plain http endpoint, and majorBuildNumber picks the server build that decides the OWA
        /// link format.
        /// </summary>
        private static void writeMailbox(string ewsUrl = EwsUrl, int majorBuildNumber = 1497)
        {
            var path = Path.Combine(Path.GetTempPath(), "ews-tests-mailbox.json");
            File.WriteAllText(path, $$"""
                { "UserName": "anna@example.com", "Password": "secret", "EwsUrl": "{{ewsUrl}}",
                  "UserDN": "/o=Example/cn=anna", "InternalRpcClientServer": "mail.example.com",
                  "ServerVersion": { "MajorVersion": 15, "MajorBuildNumber": {{majorBuildNumber}}, "MinorBuildNumber": 2 },
                  "Contacts": { "DisplayName": "Contacts",
                    "Contacts": [
                      { "FullName": "Bert Jansen", "PhoneNumbers": { "BusinessPhone": "020 1", "MobilePhone": "06 2" } },
                      { "FullName": "Dirk Smit" },
                      { "FullName": "Eva Bakker", "PhoneNumbers": { "HomePhone": "030 3" } },
                      { "CompanyName": "Garage Oost", "PhoneNumbers": { "CompanyMainPhone": "020 6" } } ],
                    "Folders": [ { "DisplayName": "Suppliers",
                      "Contacts": [ { "CompanyName": "Garage West", "PhoneNumbers": { "CompanyMainPhone": "020 4" } } ],
                      "Folders": [ { "DisplayName": "Tyres", "Contacts": [ { "FullName": "Frank Visser", "PhoneNumbers": { "CarPhone": "06 5" } } ], "Folders": [] } ] } ] } }
                """);
            Environment.SetEnvironmentVariable("EWS_MAILBOX", path);
        }

        /// <summary>
        /// Reads in portions of two records until FinishedReading turns true; each portion is a
        /// JSON array whose elements are appended. Settings carries a Url, so this path never needs
        /// autodiscovery.
        /// </summary>
        private static List<JToken> readAll(IDatasourceDelphiComDll datasource)
        {
            datasource.Initialize(Settings, true);
            datasource.PrepareForRead();
            var records = new List<JToken>();
            while (!datasource.FinishedReading)
                records.AddRange(JArray.Parse(datasource.ReadNextData(2)));
            return records;
        }

        /// <summary>
        /// Lower-case hex of the ASCII bytes, for example "ab" gives "6162"; StoreId embeds its
        /// server name and user DN in this form.
        /// </summary>
        private static string hex(string text)
        {
            return Convert.ToHexString(Encoding.ASCII.GetBytes(text)).ToLower();
        }

        /// <summary>
        /// Only the top Contacts folder is read: Dirk Smit has no phone and gives no record, and
        /// Bert Jansen gives one record per phone.
        /// </summary>
        [Fact]
        public void ComClassReadsEveryPhoneOfTheContactsFolderInPortions()
        {
            writeMailbox();
            var datasource = new ExchangeWebServicesDatasourceDelphiComDll();
            var logs = new List<string>();
            var progress = new List<string>();
            datasource.OnLog += (level, message) => logs.Add(level + " " + message);
            datasource.OnProgressInfo += (message, position, total) => progress.Add($"{message} {position}/{total}");

            var records = readAll(datasource);

            Assert.Equal(new[] { "DisplayName", "StoreId", "EntryId", "OwaUrl", "PhoneLabel", "PhoneNumber" }, JArray.Parse(datasource.AutoCreateFields()).Select(f => (string)f["Identifier"]));
            Assert.Equal(4, datasource.GetTotalRecords());
            Assert.Equal(new[] { "Bert Jansen BusinessPhone 020 1", "Bert Jansen MobilePhone 06 2", "Eva Bakker HomePhone 030 3", "Garage Oost CompanyMainPhone 020 6" }, records.Select(r => $"{r["DisplayName"]} {r["PhoneLabel"]} {r["PhoneNumber"]}"));
            // The fixed hex prefix is followed by the server name and the user DN, each ended by a
            // 00 byte.
            Assert.Equal("0000000038A1BB1005E5101AA1BB08002B2A56C20000454D534D44422E444C4C00000000000000001B55FA20AA6611CD9BC800AA002FC45A0C000000" + hex("mail.example.com") + "00" + hex("/o=Example/cn=anna") + "00", records[0]["StoreId"]);
            // Record 2 belongs to Eva Bakker, the contact at index 2 of the top folder, so its
            // EntryId is the upper-case hex of "Contacts/2".
            Assert.Equal(Convert.ToHexString(Encoding.UTF8.GetBytes("Contacts/2")), records[2]["EntryId"]);
            Assert.True(datasource.FinishedReading);
            Assert.Contains("2 Exchange service endpoint initialized at Url=" + EwsUrl, logs);
            Assert.Contains("Read contact item 4/4", progress);
        }

        /// <summary>
        /// Unlike the COM class, the simple datasource also walks subfolders, Suppliers and then
        /// the nested Tyres, and uses the company name when FullName is missing.
        /// </summary>
        [Fact]
        public void SimpleDatasourceReadsEveryFolderFallsBackToTheCompanyAndSkipsContactsWithoutPhone()
        {
            writeMailbox();

            var records = readAll(new ConvertIDatasourceToDelphiComDll(new ExchangeWebservicesSimpleDatasource()));

            Assert.Equal(new[] { "Contacts Bert Jansen BusinessPhone", "Contacts Bert Jansen MobilePhone", "Contacts Eva Bakker HomePhone", "Contacts Garage Oost CompanyMainPhone", "Suppliers Garage West CompanyMainPhone", "Tyres Frank Visser CarPhone" },
                records.Select(r => $"{r["FolderName"]} {r["DisplayName"]} {r["PhoneLabel"]}"));
        }

        /// <summary>
        /// Both top-level arrays are emptied, so neither datasource has anything to read and the
        /// portion loop must still finish.
        /// </summary>
        [Fact]
        public void AMailboxWithoutContactsGivesNoRecords()
        {
            writeMailbox();
            var path = Environment.GetEnvironmentVariable("EWS_MAILBOX");
            var mailbox = JObject.Parse(File.ReadAllText(path));
            mailbox["Contacts"]["Contacts"] = new JArray();
            mailbox["Contacts"]["Folders"] = new JArray();
            File.WriteAllText(path, mailbox.ToString());

            Assert.Empty(readAll(new ExchangeWebServicesDatasourceDelphiComDll()));
            Assert.Empty(readAll(new ConvertIDatasourceToDelphiComDll(new ExchangeWebservicesSimpleDatasource())));
        }

        /// <summary>
        /// Without a Url in the settings, Initialize autodiscovers it and returns the settings JSON
        /// with Url filled in. An http endpoint found that way is rejected with
        /// AuthenticationFailedException.
        /// </summary>
        [Fact]
        public void AutodiscoverGivesTheEwsUrlOnlyOverHttps()
        {
            foreach (var datasource in new Func<IDatasource>[] { () => new ExchangeWebservicesDatasource(), () => new ExchangeWebservicesSimpleDatasource() })
            {
                // The mailbox is rewritten on each pass because the http case below leaves an http
                // endpoint in the file.
                writeMailbox();
                Assert.Equal(EwsUrl, (string)JObject.Parse(datasource().Initialize(SettingsWithoutUrl, true))["Url"]);
                writeMailbox(EwsUrl.Replace("https:", "http:"));
                Assert.Throws<AuthenticationFailedException>(() => datasource().Initialize(SettingsWithoutUrl, true));
            }
        }

        /// <summary>
        /// An empty settings string gives ArgumentException, and a missing UserName or Password
        /// gives ArgumentNullException, for both datasource classes.
        /// </summary>
        [Theory]
        [InlineData("", typeof(ArgumentException))]
        [InlineData("{\"Password\": \"secret\"}", typeof(ArgumentNullException))]
        [InlineData("{\"UserName\": \"anna@example.com\"}", typeof(ArgumentNullException))]
        public void InvalidSettingsAreRefused(string settings, Type exception)
        {
            // The mailbox is written first, so settings are the only thing that differs from the
            // passing tests.
            writeMailbox();
            Assert.Throws(exception, () => new ExchangeWebservicesDatasource().Initialize(settings, true));
            Assert.Throws(exception, () => new ExchangeWebservicesSimpleDatasource().Initialize(settings, true));
        }

        /// <summary>
        /// Build 774 gives the older link with a hash fragment, and build 1497 gives the
        /// query-string form; the first record, Bert Jansen, has the id Contacts/0, which appears
        /// URL-encoded as Contacts%2f0.
        /// </summary>
        [Theory]
        [InlineData(774, "https://mail.example.com/owa/#viewmodel=_y.$Ep&ItemID=Contacts%2f0")]
        [InlineData(1497, "https://mail.example.com/owa/?ItemID=Contacts%2f0&exvsurl=1&viewmodel=ReadMessageItem")]
        public void OwaUrlFollowsTheServerVersion(int majorBuildNumber, string owaUrl)
        {
            writeMailbox(majorBuildNumber: majorBuildNumber);
            Assert.Equal(owaUrl, (string)readAll(new ExchangeWebServicesDatasourceDelphiComDll())[0]["OwaUrl"]);
        }
    }
}
