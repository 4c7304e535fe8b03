using System.Collections.Generic;

namespace ECRData
{
    /// <summary>
    /// A source that hands out its records page by page.
    /// </summary>
    public interface IPageControlContract
    {
        uint GetTotalCount();
        ICollection<object> GetRecordsBy(uint StartingIndex, uint NumberOfRecords, object FilterTag);
    }
}
