using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using IpPbx.CLMgrLib;
using Microsoft.Win32;
using SharedExtensions;
using SwyxMetaServices.AddIn;
using Xunit;

namespace Tests
{
    // Starts the stand-in server on a free local port and points the add-in's MetaServer setting at it
    public sealed class MetaServer : IDisposable
    {
        /// <summary>
        /// Key under HKEY_CURRENT_USER where the add-in's MetaServer value lives; Dispose deletes
        /// only that value, so the key itself stays behind.
        /// </summary>
        private const string SettingsKey = @"SOFTWARE\valdaNo\Metaservices AddIn for SwyxIt!";
        public readonly string Address;
        public readonly SearchParameters SearchParameters;
        private readonly HttpListener Listener;

        public MetaServer()
        {
            // Binding to port 0 lets the system pick a free port. The probe is stopped right away
            // so that HttpListener can take the same port.
            var Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            Address = "localhost:" + ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();

            // Program.Start returns a listener that already answers on a background thread, so
            // requests can be made as soon as this returns.
            Listener = MetaServices.Program.Start("http://" + Address + "/MetaServices/");
            using (RegistryKey Settings = Registry.CurrentUser.CreateSubKey(SettingsKey))
                Settings.SetValue("MetaServer", Address);
            // Built only after the registry value is written; TheConfiguredServerIsFound expects
            // its MetaServer to equal Address.
            SearchParameters = new SearchParameters();
        }

        public void Dispose()
        {
            // OpenSubKey gives null when the key is missing, hence the ?.; passing false to
            // DeleteValue means an absent value raises no error.
            using (RegistryKey Settings = Registry.CurrentUser.OpenSubKey(SettingsKey, true))
                Settings?.DeleteValue("MetaServer", false);
            Listener.Close();
        }
    }

    public class MetaServicesTests : IClassFixture<MetaServer>
    {
        private readonly MetaServer Server;

        public MetaServicesTests(MetaServer Server) { this.Server = Server; }

        /// <summary>
        /// Returns object because the result type depends on SearchType. Collection is passed by
        /// ref, and Parameters falls back to the fixture's server when null.
        /// </summary>
        private object Search(string SearchString, SearchType SearchType, NameNumberSearchResultCollection Collection = null, SearchParameters Parameters = null)
        {
            return new ResultSearcher().GetSearchResults(Parameters ?? Server.SearchParameters, SearchString, SearchType, ref Collection);
        }

        [Fact]
        public void TheConfiguredServerIsFound()
        {
            Assert.Equal(Server.Address, Server.SearchParameters.MetaServer);
        }

        [Fact]
        public void FullTextSearchFillsTheCollectionAndPrefixesNarrowIt()
        {
            var Collection = new NameNumberSearchResultCollection();
            var Searcher = new ResultSearcher();
            // A full-text search returns null and puts its hits into the collection, with each
            // name followed by the entry's type in parentheses; LastSearchResult still holds the
            // table that was received.
            Assert.Null(Searcher.GetSearchResults(Server.SearchParameters, "anna", SearchType.ClientFullTextSearch, ref Collection));
            Assert.Equal(new[] { "Anna Berger (Contact)", "Anna Schmidt (Individual)" }, Collection.Select(Result => Result.Name));
            Assert.Equal("Sales", Collection[0].Description);
            Assert.Equal(2, Searcher.LastSearchResult.Rows.Count);

            var Contacts = new NameNumberSearchResultCollection();
            // A leading "c " narrows the search to contacts, and the term matches regardless of
            // case, so only one contact is left.
            Search("c ANNA", SearchType.ClientFullTextSearch, Contacts);
            Assert.Equal("+4971112345670", Contacts.Single().Number);

            var Numbers = new NameNumberSearchResultCollection();
            // A leading "n " searches numbers only: "4940" appears in one entry's number.
            Search("n 4940", SearchType.ClientFullTextSearch, Numbers);
            Assert.Equal("Carla Weiss (Phonebook)", Numbers.Single().Name);
        }

        [Fact]
        public void ANumberResolvesToItsName()
        {
            Assert.Equal("Anna Schmidt", Search("+49 89 555123", SearchType.ClientNumberResolution));
        }

        [Fact]
        public void AdvancedSearchesReturnTheirTable()
        {
            var Individuals = (DataTable)Search("example", SearchType.SearchIndividual);
            Assert.Equal("Anna Schmidt", Individuals.Rows.Cast<DataRow>().Single()["Name"]);

            var Contacts = (DataTable)Search("example", SearchType.SearchContact);
            Assert.Equal(new object[] { "Anna Berger", "Bernd Keller" }, Contacts.Rows.Cast<DataRow>().Select(Row => Row["Name"]));
        }

        [Fact]
        public void NoServerTooShortAndNoMatchReturnTheEmptyResultOfTheirType()
        {
            var NoServer = new SearchParameters { MetaServer = null };
            // Three ways to get nothing: no server configured, a one-letter term, and a term no
            // entry holds. Each SearchType must still give its empty form: null with an empty
            // collection, an empty string, and a DataTable with no rows.
            foreach (var (Parameters, SearchString) in new[] { (NoServer, "anna"), (Server.SearchParameters, "a"), (Server.SearchParameters, "zzz") })
            {
                var Collection = new NameNumberSearchResultCollection();
                Assert.Null(Search(SearchString, SearchType.ClientFullTextSearch, Collection, Parameters));
                Assert.Empty(Collection);
                Assert.Equal(string.Empty, Search(SearchString, SearchType.ClientNumberResolution, null, Parameters));
                Assert.Equal(0, ((DataTable)Search(SearchString, SearchType.SearchIndividual, null, Parameters)).Rows.Count);
            }
        }

        [Fact]
        public void ThePostedDictionaryRoundTripsThroughItsXml()
        {
            var Posted = new SerializableDictionary<string, string> { ["SearchKey"] = "anna", ["SearchType"] = "SearchContact" };
            var Read = (SerializableDictionary<string, string>)Posted.ToXML(true).ToObject(typeof(SerializableDictionary<string, string>));
            Assert.Equal(Posted, Read);
            // An empty dictionary must also survive the round trip and come back empty.
            Assert.Empty((SerializableDictionary<string, int>)new SerializableDictionary<string, int>().ToXML(true).ToObject(typeof(SerializableDictionary<string, int>)));
        }
    }
}
