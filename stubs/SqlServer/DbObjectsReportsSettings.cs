// Stand-in for Microsoft SQL Server: the product's document-settings procedures (users, properties, automats, note formats).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SqlServerStandIn
{
    public static partial class DbObjects
    {
        /// <summary>
        /// Процедуры настроек документов (регистрируются из RegisterReports)
        /// </summary>
        private static void RegisterDocSettings()
        {
            Procedures["get_user_list"] = (e, a) =>
            {
                ResultSet users = e.Query("select login as NAME, user_id as ID from sys_users order by user_id");
                if ((a.Int("@nSelects", 0) ?? 0) == 1) users.Rows.AddRange(e.Query("select NAME, ID from set_selects order by ID desc").Rows);
                e.Output.Add(users);
            };
            Procedures["doc_settings_get"] = (e, a) => e.Output.Add(e.Query(
                "select UID, PARENT_UID, CODE, NAME, TYPE, DICT_CODE from set_props where DOC_CODE = @d order by UID", "@d", a.Str("@cDocCode", 0)));
            Procedures["doc_settings_get_values"] = DocSettingsGetValues;
            Procedures["doc_settings_set_value"] = (e, a) =>
            {
                object[] key = { "@d", a.Str("@cDocCode", 0), "@p", a.Str("@cPropCode", 1), "@u", a.Int("@nUser", 2) };
                Property(e, key);
                e.Execute("delete from set_values where DOC_CODE = @d and PROP_CODE = @p and (USER_ID = @u or (@u is null and USER_ID is null)) " +
                          "insert into set_values (DOC_CODE, PROP_CODE, USER_ID, VALUE, DISPLAY, DICT_CODE) values (@d, @p, @u, @v, @s, @c)",
                    key.Concat(new object[] { "@v", a.Str("@cValue", 3), "@s", a.Str("@cDisplay", 4), "@c", a.Str("@cDictCode", 5) }).ToArray());
            };
            Procedures["doc_settings_get_refer"] = (e, a) =>
            {
                object[] key = { "@d", a.Str("@cDocCode", 0), "@p", a.Str("@cPropCode", 1), "@u", a.Int("@nUser", 2) };
                object[] prop = Property(e, key);
                string source = prop[1] == null ? null : Prop(e, (string)prop[1], "LIST_SOURCE");
                if (source == null || prop[2] == null || prop[3] == null) throw Fail(string.Format("У настройки {0} нет справочника значений", key[3]));
                ResultSet list = e.Query("select convert(bit, 0) as CHECKED, convert(varchar(255), " + prop[2] + ") as CODE, " + prop[3] + " as NAME from " + source + " order by " + prop[2]);
                string value = (string)OwnOrCommon(e, key)[0];
                HashSet<string> codes = new HashSet<string>((value ?? "").Split(',').Select(s => s.Trim()));
                foreach (object[] r in list.Rows) r[0] = codes.Contains(SqlType.ToText(r[1]));
                e.Output.Add(list);
            };
            Procedures["doc_settings_reset"] = (e, a) => e.Execute(
                "delete from set_values where DOC_CODE = @d and PROP_CODE = @p and USER_ID is not null and (@all = 1 or USER_ID = @u)",
                "@d", a.Str("@cDocCode", 0), "@p", a.Str("@cPropCode", 1), "@u", a.Int("@nUser", 2), "@all", a.Int("@nAll", 3) ?? 0);

            Procedures["automat_get"] = (e, a) => e.Output.Add(e.Query(
                "select LINK, PARENT_LINK, ITEM_TYPE, CODE, NAME, OPERATOR, VALUE, CHECKS from set_automat where DOC_CODE = @d and AUTOMAT = @a order by LINK",
                "@d", a.Str("@cDocCode", 0), "@a", a.Str("@cAutomat", 1)));
            Procedures["automat_item_save"] = AutomatItemSave;
            Procedures["automat_item_delete"] = (e, a) =>
            {
                List<int> links = new List<int> { a.Int("@nLink", 0) ?? 0 };
                for (int i = 0; i < links.Count; i++)
                {
                    links.AddRange(e.Query("select LINK from set_automat where PARENT_LINK = @l", "@l", links[i]).Rows.Select(r => Convert.ToInt32(r[0])));
                }
                e.Execute("delete from set_automat where LINK in " + InList(links));
            };

            Procedures["fmt_prim_get"] = (e, a) =>
            {
                ResultSet rs = e.Query("select PROP_CODE, QUERY_ID, TEMPLATE, FIELDS, TITLE, USER_ID from set_fmt where DOC_CODE = @d " +
                                       "and (@p is null or PROP_CODE = @p) and (USER_ID is null or USER_ID = @u) order by PROP_CODE, USER_ID",
                    "@d", a.Str("@cDocCode", 0), "@p", a.Str("@cPropCode", 1), "@u", a.Int("@nUser", 2));
                // Собственный формат пользователя заменяет общий
                rs.Rows.RemoveAll(r => r[5] == null && rs.Rows.Any(o => o[5] != null && string.Equals(o[0] as string, r[0] as string)));
                rs.Names.RemoveAt(5);
                rs.Types.RemoveAt(5);
                for (int i = 0; i < rs.Rows.Count; i++) rs.Rows[i] = rs.Rows[i].Take(5).ToArray();
                e.Output.Add(rs);
            };
            Procedures["fmt_prim_set"] = (e, a) =>
            {
                object[] key = { "@d", a.Str("@cDocCode", 0), "@p", a.Str("@cPropCode", 1), "@u", a.Int("@nUser", 2) };
                const string match = " where DOC_CODE = @d and (PROP_CODE = @p or (@p is null and PROP_CODE is null)) and (USER_ID = @u or (@u is null and USER_ID is null))";
                if (e.Query("select 1 from set_fmt" + match, key).Rows.Count == 0)
                {
                    e.Execute("insert into set_fmt (DOC_CODE, PROP_CODE, USER_ID) values (@d, @p, @u)", key);
                }
                e.Execute("update set_fmt set QUERY_ID = isnull(@q, QUERY_ID), TEMPLATE = isnull(@t, TEMPLATE), FIELDS = isnull(@f, FIELDS), TITLE = isnull(@n, TITLE)" + match,
                    key.Concat(new object[] { "@q", a.Str("@cQueryId", 3), "@t", a.Str("@cTemplate", 4), "@f", a.Str("@cFields", 5), "@n", a.Str("@cTitle", 6) }).ToArray());
            };
        }

        /// <summary>
        /// Свойство документа {TYPE, DICT_CODE, CODE_FIELD, NAME_FIELD} по ключу (@d, @p, @u)
        /// </summary>
        private static object[] Property(Engine e, object[] key)
        {
            ResultSet rs = e.Query("select TYPE, DICT_CODE, CODE_FIELD, NAME_FIELD from set_props where DOC_CODE = @d and CODE = @p", key);
            if (rs.Rows.Count == 0) throw Fail(string.Format("Настройка {0} документа {1} не найдена", key[3], key[1]));
            return rs.Rows[0];
        }

        /// <summary>
        /// Значение свойства пользователя, иначе общее: {VALUE, DISPLAY, OWN}
        /// </summary>
        private static object[] OwnOrCommon(Engine e, object[] key)
        {
            ResultSet rs = e.Query("select VALUE, isnull(DISPLAY, VALUE), case when USER_ID is null then 0 else 1 end from set_values " +
                                   "where DOC_CODE = @d and PROP_CODE = @p and (USER_ID is null or USER_ID = @u) order by USER_ID desc", key);
            return rs.Rows.Count == 0 ? new object[] { null, null, 0 } : rs.Rows[0];
        }

        /// <summary>
        /// DOC_SETTINGS_GET_VALUES: значения свойств (своё пользователя или общее) и число пользователей со своими значениями
        /// </summary>
        private static void DocSettingsGetValues(Engine e, ProcArgs a)
        {
            string doc = a.Str("@cDocCode", 0);
            int? user = a.Int("@nUser", 2);
            List<int> users = a.Links("@cUsers", 3);
            ResultSet rs = e.Query("select CODE, convert(varchar(max), null) as VALUE, convert(varchar(max), null) as DISPLAY_VALUE, convert(bit, 0) as OWN, 0 as OWN_COUNT, TYPE " +
                                   "from set_props where DOC_CODE = @d and TYPE <> 0 and (@p is null or CODE = @p) order by UID", "@d", doc, "@p", a.Str("@cPropCode", 1));
            foreach (object[] r in rs.Rows)
            {
                object[] key = { "@d", doc, "@p", r[0], "@u", user };
                object[] value = OwnOrCommon(e, key);
                r[1] = value[0];
                r[2] = value[1];
                r[3] = user != null && Convert.ToInt32(value[2]) == 1;
                r[4] = e.Query("select count(*) from set_values where DOC_CODE = @d and PROP_CODE = @p and USER_ID in " + InList(users), key).Rows[0][0];
                // Автомат - число операций, формат примечания - его шаблон
                if (Convert.ToInt32(r[5]) == 3)
                {
                    r[2] = "Операций: " + e.Query("select count(*) from set_automat where DOC_CODE = @d and AUTOMAT = @p and ITEM_TYPE = 'O'", key).Rows[0][0];
                }
                else if (Convert.ToInt32(r[5]) == 4)
                {
                    ResultSet fmt = e.Query("select TEMPLATE, USER_ID from set_fmt where DOC_CODE = @d and PROP_CODE = @p and (USER_ID is null or USER_ID = @u) order by USER_ID desc", key);
                    r[2] = fmt.Rows.Count == 0 ? null : fmt.Rows[0][0];
                    r[3] = fmt.Rows.Count > 0 && fmt.Rows[0][1] != null;
                    r[4] = e.Query("select count(*) from set_fmt where DOC_CODE = @d and PROP_CODE = @p and USER_ID in " + InList(users), key).Rows[0][0];
                }
            }
            rs.Names.RemoveAt(5);
            rs.Types.RemoveAt(5);
            for (int i = 0; i < rs.Rows.Count; i++) rs.Rows[i] = rs.Rows[i].Take(5).ToArray();
            e.Output.Add(rs);
        }

        /// <summary>
        /// AUTOMAT_ITEM_SAVE: новый узел (@nLink NULL) или изменение узла (NULL - прежнее значение); LINK узла
        /// </summary>
        private static void AutomatItemSave(Engine e, ProcArgs a)
        {
            DataTable nodes = e.WritableTable("set_automat");
            int? link = a.Int("@nLink", 0), parent = a.Int("@nParent", 3);
            DataRow parentRow = parent == null ? null : RowsWhere(nodes, "LINK", parent).FirstOrDefault();
            if (parent != null && parentRow == null) throw Fail(string.Format("Элемент автомата {0} не найден", parent));
            DataRow node;
            if (link == null)
            {
                node = nodes.NewRow();
                node["LINK"] = Database.NextLink(nodes, "LINK");
                node["DOC_CODE"] = (object)a.Str("@cDocCode", 1) ?? parentRow?["DOC_CODE"] ?? DBNull.Value;
                node["AUTOMAT"] = (object)a.Str("@cAutomat", 2) ?? parentRow?["AUTOMAT"] ?? DBNull.Value;
                if (node["DOC_CODE"] is DBNull || node["AUTOMAT"] is DBNull) throw Fail("Не указан документ или автомат нового элемента");
                nodes.Rows.Add(node);
            }
            else
            {
                node = RowsWhere(nodes, "LINK", link).FirstOrDefault();
                if (node == null) throw Fail(string.Format("Элемент автомата {0} не найден", link));
            }
            if (parent != null) node["PARENT_LINK"] = parent;
            string[] columns = { "ITEM_TYPE", "CODE", "NAME", "OPERATOR", "VALUE", "CHECKS" };
            for (int i = 0; i < columns.Length; i++)
            {
                string v = a.Str(new[] { "@cType", "@cCode", "@cName", "@cOperator", "@cValue", "@cChecks" }[i], 4 + i);
                if (v != null) SetValue(node, columns[i], v);
            }
            e.Output.Add(e.Query("select @l as LINK", "@l", node["LINK"]));
        }
    }
}
