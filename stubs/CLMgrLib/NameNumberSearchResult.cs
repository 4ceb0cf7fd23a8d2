// Stand-in for IpPbx.CLMgrLib, the SwyxIt! client line manager interop that the host hands in.
// Only the members that the add-in calls; the collection keeps what was added for its owner to read.
using System.Collections.Generic;

namespace IpPbx.CLMgrLib
{
    public class NameNumberSearchResult
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public string Description { get; set; }
    }

    public class NameNumberSearchResultCollection : List<NameNumberSearchResult>
    {
        public void AddItem(NameNumberSearchResult Item) { Add(Item); }
    }
}
