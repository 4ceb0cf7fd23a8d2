/*
 * Lists the search kinds. ResultSearcher gives client full-text values a null result,
 * ClientNumberResolution a string and Search* values a DataTable, and it posts the value's name as
 * SearchType.
 */
namespace SwyxMetaServices.AddIn
{
    public enum SearchType
    {
        Unknown,
        SearchContact,
        SearchNumber,
        SearchIndividual,
        SearchPhonebook,
        ServerNumberResolution,
        ServerPublicPhonebookResolution,
        ServerNoMatchResolution,
        ClientFullTextSearch,
        ClientFullTextContactSearch,
        ClientFullTextNumberSearch,
        ClientFullTextIndividualSearch,
        ClientFullTextPhonebookSearch,
        ClientNumberResolution,
        ClientPublicPhonebookResolution,
        ClientNoMatchResolution
    }
}
