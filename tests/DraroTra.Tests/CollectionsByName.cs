using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("CollectionsByName", "DraroTra.Tests")]

// Runs StartTests (Application_Start, which leaves System.Web state behind under Mono that breaks the
// in-memory API host afterwards) after every other test class, the others in name order.
public class CollectionsByName : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
    {
        return testCollections.OrderBy(c => c.DisplayName.EndsWith("StartTests")).ThenBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}
