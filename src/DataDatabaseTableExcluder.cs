/*
 * A set of table names compared ordinally and case-insensitively, so Users and USERS count as one
 * entry.
 */
using System;
using System.Collections.Generic;

namespace TALDAREN.Data.Stressing;

public class DataDatabaseTableExcluder:HashSet<string>
{
    public DataDatabaseTableExcluder() : base(StringComparer.OrdinalIgnoreCase)
    {
    }
}
