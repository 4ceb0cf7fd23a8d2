/*
 * Sends a search to a remote MetaServices HTTP endpoint and turns the reply into the shape each
 * search type needs. GetSearchResults first rewrites client full-text searches that start with a
 * one-letter prefix. It then stops early when SearchParameters found no server or the search is
 * shorter than two characters. Otherwise it posts a serialized dictionary of key, node, culture
 * and type, and reads the reply as a DataTable or a string. Full-text results are copied into
 * LastSearchResult and into the caller's collection, and null is returned; other types return
 * their value directly, and errors are logged and give null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Xml.Serialization;
using Gurock.SmartInspect;
using IpPbx.CLMgrLib;
using SharedExtensions;

namespace SwyxMetaServices.AddIn
{
    public class ResultSearcher
    {
        /// <summary>
        /// Prefix for every log title written by this class.
        /// </summary>
        private const string Bestandteil = "MetaServices::ResultSearcher";

        // Store the last search result
		public DataTable LastSearchResult = new DataTable();

        /// <summary>
        /// Sets up the six string columns that each full-text result row is copied into; the names
        /// must match the ones filled in GetSearchResults.
        /// </summary>
        public ResultSearcher()
        {
            // Initialize the structure of the DataTable (for displaying it in frmDebug)
            this.LastSearchResult.Columns.Add("Name");
            this.LastSearchResult.Columns.Add("DisplayName");
            this.LastSearchResult.Columns.Add("Number");
            this.LastSearchResult.Columns.Add("MailAddress");
            this.LastSearchResult.Columns.Add("Type");
            this.LastSearchResult.Columns.Add("Description");
        }

        // Overload without a search result collection
        public Object GetSearchResults(SearchParameters SearchParameters, string SearchString, SearchType SearchType)
        {
            // The collection is only used for client full-text searches; the other types return
            // their result directly.
            NameNumberSearchResultCollection SearchResultCollection = null;
            return this.GetSearchResults(SearchParameters, SearchString, SearchType, ref SearchResultCollection);
        }

        /// <summary>
        /// Returns null for client full-text types, whose results go into SearchResultCollection, a
        /// string for ClientNumberResolution and a DataTable for the four Search* types; any
        /// exception is logged and gives null.
        /// </summary>
        public Object GetSearchResults(SearchParameters SearchParameters, string SearchString, SearchType SearchType, ref NameNumberSearchResultCollection SearchResultCollection)
        {
            // Always check if SI is used by SiAuto
            SiAuto.Main.EnterThread(Level.Message, Bestandteil + ":GetSearchResults");
            try {
                // Check if the called search is a client full text search with a prefix
                if(SearchType == SearchType.ClientFullTextSearch) {
                    // A prefix letter plus a space, in either case, narrows a full-text search: 'p
                    // ', 'c ', 'n ' and 'i ' pick the phone book, contact, number and individual
                    // variant and are cut off, so 'C ab' becomes a contact search for 'ab'. A null
                    // search string throws here and the catch returns null.
                    if(SearchString.StartsWith("p ", StringComparison.OrdinalIgnoreCase)) {
                        SiAuto.Main.LogMessage(Bestandteil + ":GetSearchResults:Forcing phone book search");
                        SearchType = SearchType.ClientFullTextPhonebookSearch;
                        SearchString = SearchString.Substring(2);
                    } else if(SearchString.StartsWith("c ", StringComparison.OrdinalIgnoreCase)) {
                        SiAuto.Main.LogMessage(Bestandteil + ":GetSearchResults:Forcing contact search");
                        SearchType = SearchType.ClientFullTextContactSearch;
                        SearchString = SearchString.Substring(2);
                    } else if(SearchString.StartsWith("n ", StringComparison.OrdinalIgnoreCase)) {
                        SiAuto.Main.LogMessage(Bestandteil + ":GetSearchResults:Forcing number search");
                        SearchType = SearchType.ClientFullTextNumberSearch;
                        SearchString = SearchString.Substring(2);
                    } else if(SearchString.StartsWith("i ", StringComparison.OrdinalIgnoreCase)) {
                        SiAuto.Main.LogMessage(Bestandteil + ":GetSearchResults:Forcing individual search");
                        SearchType = SearchType.ClientFullTextIndividualSearch;
                        SearchString = SearchString.Substring(2);
                    }
                    // Trimming runs for every full-text search, prefixed or not, so 'c  ab' ends
                    // as 'ab' rather than ' ab'.
                    SearchString = SearchString.Trim();
                }

                // Do not continue if no server is available
                if (SearchParameters.MetaServer == null) {
                    // MetaServer stays null when SearchParameters found no healthy server. Each
                    // listed type gets its usual empty result; types not listed, such as Unknown
                    // or the Server* values, fall through and carry on.
                    SiAuto.Main.LogMessage(Bestandteil + ":GetSearchResults:No servers available");
                    if (SearchType == SearchType.ClientFullTextSearch) return null;
                    if (SearchType == SearchType.ClientFullTextContactSearch) return null;
                    if (SearchType == SearchType.ClientFullTextNumberSearch) return null;
                    if (SearchType == SearchType.ClientFullTextIndividualSearch) return null;
                    if (SearchType == SearchType.ClientFullTextPhonebookSearch) return null;
                    if (SearchType == SearchType.ClientNumberResolution) return string.Empty;
                    if (SearchType == SearchType.SearchContact) return new DataTable();
                    if (SearchType == SearchType.SearchNumber) return new DataTable();
                    if (SearchType == SearchType.SearchIndividual) return new DataTable();
                    if (SearchType == SearchType.SearchPhonebook) return new DataTable();
                }

                // Do not continue if the search is too short or the search string is empty
                if (SearchString.Length < 2)
                {
                    // Checked after prefix removal and trimming, so 'p a' leaves 'a' and stops
                    // here, while a plain two-character search such as 'ab' passes.
                    SiAuto.Main.LogMessage(Bestandteil + ":GetSearchResults:Search is too short or empty");
                    if (SearchType == SearchType.ClientFullTextSearch) return null;
                    if (SearchType == SearchType.ClientFullTextContactSearch) return null;
                    if (SearchType == SearchType.ClientFullTextNumberSearch) return null;
                    if (SearchType == SearchType.ClientFullTextIndividualSearch) return null;
                    if (SearchType == SearchType.ClientFullTextPhonebookSearch) return null;
                    if (SearchType == SearchType.ClientNumberResolution) return string.Empty;
                    if (SearchType == SearchType.SearchContact) return new DataTable();
                    if (SearchType == SearchType.SearchNumber) return new DataTable();
                    if (SearchType == SearchType.SearchIndividual) return new DataTable();
                    if (SearchType == SearchType.SearchPhonebook) return new DataTable();
                }

                SiAuto.Main.LogString(Level.Message, Bestandteil + ":GetSearchResults:Search string", SearchString);

                string webUri = "http://" + SearchParameters.MetaServer + "/MetaServices/GetSearchResults?PostType=Dictionary";

                // Create the dictionary with the search parameters that is posted to the server
                var PostBody = new SerializableDictionary<string, string>();
                PostBody["SearchKey"] = SearchString;
                PostBody["SearchNode"] = SearchParameters.SearchNode;
                PostBody["SearchCulture"] = SearchParameters.SearchCulture;
                // The type is sent by enum name, for example ClientFullTextContactSearch, after
                // any prefix rewrite above.
                PostBody["SearchType"] = SearchType.ToString();

                // Create web request object
                WebRequest WebServiceRequest = WebRequest.Create(webUri);
                // ToXML turns the dictionary into bytes; SerializableDictionary writes it as item
                // elements, each holding a key and a value.
                var PostParameters = PostBody.ToXML(ReturnBytes: true);
                WebServiceRequest.Method = "POST";
                // Timeout is in milliseconds, so the request gets 10 seconds; a timeout throws and
                // ends in the catch, returning null.
                WebServiceRequest.Timeout = 10000;
                // The body has to be written before GetResponse sends the request.
                WebServiceRequest.GetRequestStream().Write(PostParameters, 0, PostParameters.Length);
                SiAuto.Main.LogObject(Level.Verbose, Bestandteil + ":GetSearchResults:Get search result", WebServiceRequest);

                // Get the response from the web request and the stream that comes with it
                WebResponse WebServiceResponse = WebServiceRequest.GetResponse();
                SiAuto.Main.LogObject(Level.Verbose, Bestandteil + ":GetSearchResults:Get search response", WebServiceResponse);

                // A zero Content-Length means the server found nothing; an unknown length (-1)
                // does not count as empty and goes on to parsing.
                if (WebServiceResponse.ContentLength == 0)
                {
                    SiAuto.Main.LogMessage(Bestandteil + ":GetSearchResults:No search result found");
                    WebServiceResponse.Close();

                    // Return empty object if no match was found
                    if (SearchType == SearchType.ClientFullTextSearch) return null;
                    if (SearchType == SearchType.ClientFullTextContactSearch) return null;
                    if (SearchType == SearchType.ClientFullTextNumberSearch) return null;
                    if (SearchType == SearchType.ClientFullTextIndividualSearch) return null;
                    if (SearchType == SearchType.ClientFullTextPhonebookSearch) return null;
                    if (SearchType == SearchType.ClientNumberResolution) return string.Empty;
                    if (SearchType == SearchType.SearchContact) return new DataTable();
                    if (SearchType == SearchType.SearchNumber) return new DataTable();
                    if (SearchType == SearchType.SearchIndividual) return new DataTable();
                    if (SearchType == SearchType.SearchPhonebook) return new DataTable();
                    // Reached only by types with no listed empty result, such as Unknown.
                    return null;
                }

                // Create search result collection
                if (SearchType == SearchType.ClientFullTextSearch || SearchType == SearchType.ClientFullTextContactSearch || SearchType == SearchType.ClientFullTextNumberSearch || SearchType == SearchType.ClientFullTextIndividualSearch || SearchType == SearchType.ClientFullTextPhonebookSearch)
                {
                    SiAuto.Main.LogMessage(Bestandteil + ":GetSearchResults:Creating search result collection for client search");

                    // Convert the web response stream to a DataTable object
                    var PhonebookResultTable = (DataTable)WebServiceResponse.GetResponseStream().ToObject(typeof(DataTable));
                    WebServiceResponse.Close();

                    // Every row is appended to LastSearchResult, which is not cleared here, but
                    // only rows with a number reach the caller's collection.
                    foreach (DataRow PhonebookRow in PhonebookResultTable.Rows)
                    {
                        // Remember all search results for the frmDebug form
                        DataRow NewRow = this.LastSearchResult.NewRow();
                        NewRow["Name"] = PhonebookRow["Name"];
                        NewRow["MailAddress"] = PhonebookRow["MailAddress"].ToString();
                        NewRow["Number"] = PhonebookRow["Number"].ToString();
                        NewRow["Type"] = PhonebookRow["Type"].ToString();
                        NewRow["Description"] = PhonebookRow["Description"].ToString();
                        // A row with Name 'Ann' and Type 'Contact' gets the DisplayName 'Ann
                        // (Contact)', which is also the name placed in the collection.
                        NewRow["DisplayName"] = String.Format("{0} ({1})", PhonebookRow["Name"], PhonebookRow["Type"]);
                        this.LastSearchResult.Rows.Add(NewRow);

                        if (String.IsNullOrEmpty(PhonebookRow["Number"].ToString()))
                        {
                            continue;
                        }

                        NameNumberSearchResult SingleSearchResult = new NameNumberSearchResult();
                        SingleSearchResult.Name = NewRow["DisplayName"].ToString();
                        SingleSearchResult.Number = NewRow["Number"].ToString();

                        // Write contact description
                        SingleSearchResult.Description = NewRow["Description"].ToString();

                        SiAuto.Main.LogString(Level.Message, Bestandteil + ":GetSearchResults:Name", SingleSearchResult.Name);
                        // Results reach the caller only through this by-ref collection; the method
                        // itself returns null below.
                        SearchResultCollection.AddItem(SingleSearchResult);
                    }

                    SiAuto.Main.LogDataTable(Level.Message, Bestandteil + ":GetSearchResults:Full text search result", this.LastSearchResult);

                    return null;
                }
                else if (SearchType == SearchType.ClientNumberResolution)
                {
                    // Convert the web response stream to a string object
                    var NumberResolutionResultString = (string)WebServiceResponse.GetResponseStream().ToObject(typeof(string));
                    WebServiceResponse.Close();
                    SiAuto.Main.LogString(Level.Message, Bestandteil + ":GetSearchResults:Number search result", NumberResolutionResultString);
                    return NumberResolutionResultString;
                }
                else if (SearchType == SearchType.SearchContact || SearchType == SearchType.SearchNumber || SearchType == SearchType.SearchIndividual || SearchType == SearchType.SearchPhonebook)
                {
                    SiAuto.Main.LogMessage(Bestandteil + ":GetSearchResults:Creating search result collection for advanced client search");

                    // Convert the web response stream to a DataTable object
                    var PhonebookResultTable = (DataTable)WebServiceResponse.GetResponseStream().ToObject(typeof(DataTable));
                    WebServiceResponse.Close();
                    return PhonebookResultTable;
                }

            }
            catch (Exception ex)
            {
                // Any failure, from name resolution and timeouts to bad response data, is logged
                // and falls through to the final null.
                SiAuto.Main.LogException(Bestandteil + ":GetSearchResults", ex);
            }
            finally
            {
                // Always check if SI is used by SiAuto
                SiAuto.Main.LeaveThread(Level.Message, Bestandteil + ":GetSearchResults");
            }

            return null;
        }
    }
}
