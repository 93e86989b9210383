// Stand-in for Microsoft SQL Server: the product's metadata objects (objects, fields, tool bars, navigator, dictionaries, values).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    public static partial class DbObjects
    {
        private static void RegisterMetadata()
        {
            ScalarFunctions["obj_id"] = (e, a) => ObjectId(e, SqlType.ToText(a[0]));
            ScalarFunctions["obj_name"] = (e, a) =>
            {
                ResultSet rs = e.Query("select NAME from objects where LINK = @l", "@l", a[0]);
                return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
            };
            TableFunctions["obj_class_id_m"] = (e, a) => e.Query("select CODE, LINK from objects where CLASS = @c order by LINK", "@c", a[0]);
            TableFunctions["corr_user_data"] = (e, a) => e.Query(
                "select ACCOUNT as account, CACCOUNT as caccount, NAME as name from s_pers_account where login = @u order by ACCOUNT", "@u", e.UserName);
            TableFunctions["getrbsaccount"] = (e, a) => e.Query(
                "select ACCOUNT, CACCOUNT, NAME from s_pers_account where login = @u and (@n is null or ACCOUNT = @n) order by ACCOUNT",
                "@u", e.UserName, "@n", a.Count > 0 ? a[0] : null);

            Procedures["get_val_1"] = GetValue;
            Procedures["get_object_fields"] = GetObjectFields;
            Procedures["get_doc_menu"] = GetDocMenu;
            Procedures["get_navigator_tree"] = (e, a) => e.Output.Add(e.Query(
                "select n.LINK, n.NAME, n.OBJ_CODE, case when exists(select 1 from navigator c where c.LINK_SELF = n.SORT) then '1' else '0' end as PARENT, " +
                "n.IMAGE_ID, n.SORT, n.LINK_SELF from navigator n order by n.SORT"));
            Procedures["sync_dict_check_update"] = SyncDictCheckUpdate;
            Procedures["get_doc_list"] = GetDocList;
            Procedures["select_dict_baccount"] = (e, a) =>
            {
                string where = a.Str(null, 6);
                e.Output.Add(e.Query("select a.link as LINK, a.BACCOUNT, a.NAME from s_baccount a" +
                                     (string.IsNullOrWhiteSpace(where) ? "" : " where " + where) + " order by a.BACCOUNT"));
            };
            Procedures["select_dict_ate"] = (e, a) => e.Output.Add(e.Query("select LINK, CODE, NAME from s_ate order by CODE"));
            Procedures["select_dict_corr"] = (e, a) =>
            {
                string column = a.Str(null, 4), types = a.Str(null, 8);
                e.Output.Add(e.Query("select c.LINK, c.CORR_NAME, c.CORR_SNAME, c.CINN, c.CKPP, c.CORR_TYPE" +
                                     (string.IsNullOrWhiteSpace(column) ? "" : ", " + column) + " from s_corr c" +
                                     (string.IsNullOrWhiteSpace(types) ? "" : " where c.CORR_TYPE in (" + types + ")") + " order by c.CORR_NAME"));
            };
        }

        /// <summary>
        /// get_val_1 объект, код, NULL: значение value (для объекта, иначе общее значение SYSTEM)
        /// </summary>
        private static void GetValue(Engine e, ProcArgs a)
        {
            string obj = a.Str("@cObj", 0), code = a.Str("@cVal", 1);
            ResultSet rs = e.Query("select VALUE as value from sys_values where OBJ_CODE = @o and VAL_CODE = @c", "@o", obj, "@c", code);
            if (rs.Rows.Count == 0) rs = e.Query("select VALUE as value from sys_values where OBJ_CODE = 'SYSTEM' and VAL_CODE = @c", "@c", code);
            if (rs.Rows.Count == 0) rs.Rows.Add(new object[] { null });
            e.Output.Add(rs);
        }

        /// <summary>
        /// GET_OBJECT_FIELDS @cObj, @nVisible: 0 - свойства объекта (PROP_CODE, VALUE), 1 - наборы полей по порядку
        /// </summary>
        private static void GetObjectFields(Engine e, ProcArgs a)
        {
            string obj = a.Str("@cObj", 0);
            object id = ObjectId(e, obj);
            if (id == null) throw Fail(string.Format("Объект {0} не найден", obj));
            if ((a.Int("@nVisible", 1) ?? 0) == 0)
            {
                ResultSet props = e.Query("select PROP_CODE, VALUE from object_props where OBJ_CODE = @o", "@o", obj);
                if (!props.Rows.Any(r => "TITLE".Equals(r[0])))
                {
                    props.Rows.Insert(0, new object[] { "TITLE", e.Query("select NAME from objects where CODE = @o", "@o", obj).Rows[0][0] });
                }
                e.Output.Add(props);
                return;
            }
            List<object> sets = e.Query("select distinct FIELD_SET from object_fields where OWNER = @o order by FIELD_SET", "@o", obj).Rows.Select(r => r[0]).ToList();
            while (sets.Count < 2) sets.Add(-1 - sets.Count);
            foreach (object set in sets)
            {
                e.Output.Add(e.Query(
                    "select OBJ_CODE, FIELD_DATA, CONTROLSOURCE_EDIT, TITLE, visible, FIELD_ALIAS, FIELD_KEY, ASPTYPE, CLASS_NAME, ATTRIBUTES, " +
                    "DICTIONARY, DICTIONARY_ADD_PARAMETERS, DICTIONARY_FIELDS_LIST, DICTIONARY_COLUMNS_LIST, NASTR_SHOW_DISABLE, LABEL_ATTRIBUTES, " +
                    "CONTROL_DICT_METHOD, CONTROL_LOST_FOCUS, COPY_METHOD, ORDER_NUMBER from object_fields where OWNER = @o and FIELD_SET = @s order by ORDER_NUMBER",
                    "@o", obj, "@s", set));
            }
        }

        /// <summary>
        /// GET_DOC_MENU код, вид (1 - список, 2 - форма), маска клиента[, вариант шлюза]: кнопки и пункты подменю
        /// </summary>
        private static void GetDocMenu(Engine e, ProcArgs a)
        {
            const string filter = " from doc_menu where OBJ_CODE = @c and VISIBILITY = @v1 and (MASK & @v2) <> 0 and (VARIANT is null or VARIANT = @var)";
            object[] args = { "@c", a.Str("@code", 0), "@v1", a.Int("@visibility1", 1), "@v2", a.Int("@visibility2", 2) ?? 0, "@var", a.Str(null, 3) };
            e.Output.Add(e.Query("select title, execute_smart, icon, style, button, code, access_mask, hotkey" + filter +
                                 " and parent_button is null order by SORT", args));
            e.Output.Add(e.Query("select parent_button, button, title, icon, execute_smart, access_mask, hotkey" + filter +
                                 " and parent_button in (select button" + filter + " and parent_button is null) order by SORT", args));
        }

        /// <summary>
        /// SYNC_DICT_CHECK_UPDATE [версия]: справочники с изменениями после версии и удалённые записи
        /// </summary>
        private static void SyncDictCheckUpdate(Engine e, ProcArgs a)
        {
            object stamp = a.Get(null, 0);
            long since = stamp == null ? 0 : Convert.ToInt64(SqlType.ToClr(stamp, typeof(long)));
            ResultSet dicts = e.Query("select CODE as DICT_CODE, NAME as DICT_TITLE, 0 as [count], convert(bigint, 0) as stamp from objects where SYNC = 1 order by LINK");
            foreach (object[] row in dicts.Rows)
            {
                string source = Prop(e, (string)row[0], "LIST_SOURCE");
                ResultSet changes = e.Query("select count(*), max(stamp) from " + source + " where stamp > @s", "@s", since);
                row[2] = changes.Rows[0][0];
                row[3] = changes.Rows[0][1] ?? since;
            }
            e.Output.Add(dicts);
            e.Output.Add(e.Query("select DICT_CODE, record, stamp from sys_deleted where stamp > @s order by stamp", "@s", since));
        }

        /// <summary>
        /// GET_DOC_LIST @cObjCode[, @cFields, @cFrom, @cWhere, @cDocRefCode, @stamp]: записи справочника или списка документов
        /// </summary>
        private static void GetDocList(Engine e, ProcArgs a)
        {
            string code = a.Str("@cObjCode", 0);
            string source = Prop(e, code, "LIST_SOURCE");
            if (source == null) throw Fail(string.Format("Справочник {0} не найден", code));
            string fields = a.Str("@cFields", 1), from = a.Str("@cFrom", 2), where = a.Str("@cWhere", 3), docRef = a.Str("@cDocRefCode", 4);
            object stamp = a.Get("@stamp", 5);
            ResultSet shape = e.Query("select * from " + source + " where 1 = 0");
            List<string> conditions = new List<string>();
            if (!string.IsNullOrWhiteSpace(where)) conditions.Add("(" + where + ")");
            if (stamp != null && shape.IndexOf("stamp") >= 0) conditions.Add("stamp > @stamp");
            if (shape.IndexOf("object") >= 0) conditions.Add("object = dbo.obj_id(@code)");
            string accTypes = string.IsNullOrWhiteSpace(docRef) ? null : Prop(e, docRef, "used_acc_type");
            if (accTypes != null && shape.IndexOf("ACC_TYPE") >= 0)
            {
                conditions.Add("ACC_TYPE in (" + string.Join(",", accTypes.Split(',').Select(t => "'" + t.Trim().Replace("'", "''") + "'")) + ")");
            }
            string sql = "select " + (string.IsNullOrWhiteSpace(fields) ? "*" : fields) + " from " + (string.IsNullOrWhiteSpace(from) ? source : from) +
                         (conditions.Count == 0 ? "" : " where " + string.Join(" and ", conditions));
            e.Output.Add(e.Query(sql, "@stamp", stamp, "@code", code));
        }
    }
}
