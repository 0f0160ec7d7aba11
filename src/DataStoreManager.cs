/*
 * A plain list of DataStoreGroup objects with no members of its own.
 */
namespace TALDAREN.Data.Stressing
{
    using System.Collections.Generic;

    public class DataStoreManager : List<DataStoreGroup>
    {
    }
}
