// Stand-in for Microsoft SQL Server: the registry of the product's procedures and functions.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>
    /// Процедуры, табличные и скалярные функции базы данных продукта (имена в нижнем регистре)
    /// </summary>
    public static partial class DbObjects
    {
        public static readonly Dictionary<string, Action<Engine, ProcArgs>> Procedures = new Dictionary<string, Action<Engine, ProcArgs>>();
        public static readonly Dictionary<string, Func<Engine, List<object>, ResultSet>> TableFunctions = new Dictionary<string, Func<Engine, List<object>, ResultSet>>();
        public static readonly Dictionary<string, Func<Engine, List<object>, object>> ScalarFunctions = new Dictionary<string, Func<Engine, List<object>, object>>();
    }
}
