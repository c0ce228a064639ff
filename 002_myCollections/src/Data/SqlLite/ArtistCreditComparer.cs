using System;
using System.Collections.Generic;

namespace myCollections.Data.SqlLite
{
    /// <summary>Two credits of an artist are the same work when their titles match, whatever the case.</summary>
    public class ArtistCreditComparer : IEqualityComparer<ArtistCredits>
    {
        public bool Equals(ArtistCredits x, ArtistCredits y)
        {
            return string.Equals(x?.Title, y?.Title, StringComparison.InvariantCultureIgnoreCase);
        }

        public int GetHashCode(ArtistCredits obj)
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj?.Title ?? string.Empty);
        }
    }
}
