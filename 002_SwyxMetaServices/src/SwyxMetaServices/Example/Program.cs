// Does the SwyxIt! host's part: finds the server, runs one search and prints what came back.
// Usage: mono Example.exe "search string" [SearchType, by default ClientFullTextSearch]
using System;
using System.Data;
using IpPbx.CLMgrLib;
using SwyxMetaServices.AddIn;

namespace SwyxMetaServices.Example
{
    public static class Program
    {
        public static void Main(string[] Args)
        {
            // With no arguments the search runs on an empty string.
            string SearchString = Args.Length > 0 ? Args[0] : string.Empty;
            // The name is matched to a SearchType ignoring case; Enum.Parse throws on a name that
            // is not in the enum.
            SearchType SearchType = Args.Length > 1 ? (SearchType)Enum.Parse(typeof(SearchType), Args[1], true) : SearchType.ClientFullTextSearch;

            var SearchParameters = new SearchParameters();
            Console.WriteLine("MetaServices server: " + (SearchParameters.MetaServer ?? "none found"));

            var SearchResultCollection = new NameNumberSearchResultCollection();
            // The collection is passed by ref, so the loop below lists whatever collection the
            // call leaves in the variable; the return value is checked separately as a string or a
            // DataTable.
            object Result = new ResultSearcher().GetSearchResults(SearchParameters, SearchString, SearchType, ref SearchResultCollection);

            // Found totals the collection entries, one for a non-empty string and each table row:
            // 2 entries plus 3 rows gives 5.
            int Found = SearchResultCollection.Count;
            foreach (NameNumberSearchResult SearchResult in SearchResultCollection)
                Console.WriteLine("{0}\t{1}\t{2}", SearchResult.Name, SearchResult.Number, SearchResult.Description);

            if (Result is string Name && Name.Length > 0)
            {
                Console.WriteLine(Name);
                Found++;
            }

            if (Result is DataTable Table)
            {
                foreach (DataRow Row in Table.Rows)
                    Console.WriteLine(string.Join("\t", Row.ItemArray));
                Found += Table.Rows.Count;
            }

            // Only printed when all three sources came back empty.
            if (Found == 0)
                Console.WriteLine("Nothing found");
        }
    }
}
