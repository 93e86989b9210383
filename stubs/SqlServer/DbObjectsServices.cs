// Stand-in for Microsoft SQL Server: the product's report, exchange and document-settings procedures.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    public static partial class DbObjects
    {
        private static void RegisterServices()
        {
        }
    }
}
