// Stand-in for Microsoft SQL Server: the product's document procedures (values, save, delete, primary files, marks, signatures, modes).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    public static partial class DbObjects
    {
        private static readonly string[] s_lockedStates = { "Исполнен", "Утверждён", "Отправлен" };

        private static void RegisterDocuments()
        {
            Procedures["get_doc_values"] = GetDocValues;
            Procedures["save_document"] = (e, a) =>
            {
                object[] r = SaveDocument(e, a.Str("@cObjCode", 0), (a.Int("@nPassSoftControl", 1) ?? 0) == 1, (a.Int("@nSkipControl", 2) ?? 0) == 1);
                e.Output.Add(e.Query("select convert(int, @link) as link, @state as state, convert(varchar(8000), @error) as error_message, convert(varchar(max), @html) as html",
                    "@link", r[0], "@state", r[1], "@error", r[2], "@html", r[3]));
            };
            Procedures["save_exec_doc"] = SaveExecDoc;
            Procedures["delete_document"] = DeleteDocument;
            Procedures["get_primary_documents"] = (e, a) => e.Output.Add(e.Query(
                "select link, filename, path from doc_primary where doc_link = @l order by link", "@l", a.Int("@nLink", 0)));
            Procedures["remove_primary_documents"] = (e, a) =>
            {
                string filter = " from doc_primary where doc_link = @d and link in " + InList(a.Links("@cLinks", 1));
                e.Output.Add(e.Query("select path" + filter, "@d", a.Int("@nDocLink", 0)));
                e.Execute("delete" + filter, "@d", a.Int("@nDocLink", 0));
            };
            // GET_CORR_ADD_ATTR @nCorrLink: реквизиты корреспондента @nCorrLink для заголовка документа (ИНН, КПП, счёт, банк)
            Procedures["get_corr_add_attr"] = (e, a) => e.Output.Add(e.Query(
                "select top 1 c.CORR_NAME, c.CINN, c.CKPP, a.CACCOUNT as CORR_ACCOUNT, b.CBANK from s_corr c left join s_corr_account a on a.CORR = c.LINK " +
                "left join s_bank b on b.LINK = a.BANK where c.LINK = @l", "@l", a.Int("@nCorrLink", 0)));
            Procedures["web_temp_collection"] = BreakReasons;
            Procedures["execute_service_modes"] = ExecuteServiceModes;
            Procedures["execute_service_doc_modes"] = (e, a) =>
            {
                string source = Prop(e, a.Str("@cModeCode", 1), "LIST_SOURCE");
                if (source == null) throw Fail(string.Format("Сервисный режим {0} не найден", a.Str("@cModeCode", 1)));
                string condition = a.Str("@cValue", 3);
                e.Output.Add(e.Query("select * from " + source + " where (@n is null or LINK = @n)" +
                                     (string.IsNullOrWhiteSpace(condition) ? "" : " and (" + condition + ")"), "@n", a.Get("@nValue", 2)));
            };
            Procedures["select_oper_relation"] = (e, a) => e.Output.Add(e.Query(
                "select r.OPER, r.REL_OPER, o.OPER_SNAME, o.CDEBIT, o.CCREDIT, r.REL_TYPE from oper_relation r left join s_oper o on o.OPER = r.REL_OPER " +
                "where r.OPER = @o or r.REL_OPER = @o order by r.REL_OPER", "@o", a.Str(null, 0)));
        }

        /// <summary>
        /// Таблицы значений объекта (doc_tables) по порядку
        /// </summary>
        private static ResultSet DocTables(Engine e, string objCode)
        {
            ResultSet tables = e.Query("select CHILD_TABLE, PARENT_TABLE, PARENT_FIELD, CHILD_FIELD, KEY_FIELD, TABLE_TYPE, SOURCE_TABLE " +
                                       "from doc_tables where OBJ_CODE = @c order by ORDER_NUMBER", "@c", objCode);
            if (tables.Rows.Count > 0) return tables;
            // Справочник без описания таблиц: одна таблица hdr - источник списка, ключ - CLOSE_CODE
            string source = Prop(e, objCode, "LIST_SOURCE");
            if (source == null) throw Fail(string.Format("Объект {0} не найден или не имеет таблиц значений", objCode));
            string key = Prop(e, objCode, "CLOSE_CODE") ?? "LINK";
            tables.Rows.Add(new object[] { "hdr", null, null, key, key, 0, source });
            return tables;
        }

        /// <summary>
        /// GET_DOC_VALUES: alias, затем таблицы значений документа (пустые при @nLink NULL)
        /// </summary>
        private static void GetDocValues(Engine e, ProcArgs a)
        {
            string code = a.Str("@cObjCode", 0);
            ResultSet tables = DocTables(e, code);
            ResultSet alias = new ResultSet();
            for (int i = 0; i < 6; i++) alias.AddColumn(tables.Names[i], tables.Types[i]);
            alias.Rows.AddRange(tables.Rows.Select(r => r.Take(6).ToArray()));
            e.Output.Add(alias);
            bool initial = (a.Int("@nInitial", 2) ?? 0) == 1;
            string filter = initial ? " in " + InList(a.Links("@cLinks", 3)) : " = @l";
            foreach (object[] t in tables.Rows)
            {
                e.Output.Add(e.Query("select * from " + t[6] + " where " + DocField(tables, t) + filter + " order by " + t[4], "@l", a.Int("@nLink", 1)));
            }
        }

        /// <summary>
        /// Сохраняет документ из временных таблиц сеанса (#hdr, #строки): {link, state, error_message, html}
        /// </summary>
        private static object[] SaveDocument(Engine e, string code, bool passSoft, bool skipControl)
        {
            ResultSet tables = DocTables(e, code);
            object[] hdrDef = tables.Rows[0];
            ResultSet hdr = TempRows(e, "#" + hdrDef[0]);
            if (hdr == null) throw Fail(string.Format("Нет данных документа: временная таблица #{0} не создана", hdrDef[0]));
            DataTable target = e.Store.Table((string)hdrDef[6]);
            if (target == null) throw Fail(string.Format("Записи объекта {0} только для чтения", code));
            string key = (string)hdrDef[4];
            // Форма (быстрый платёж) сохраняет документы объекта SAVE_OBJECT
            object objectId = ObjectId(e, Prop(e, code, "SAVE_OBJECT") ?? code);
            object lastLink = null;
            int state = 0;
            List<string> remarks = new List<string>();

            foreach (object[] row in hdr.Rows)
            {
                Func<string, object> value = n => hdr.IndexOf(n) < 0 ? null : row[hdr.IndexOf(n)];
                // Контроли: обязательные (дата, сумма) и мягкий (сумма расшифровки БК, TABLE_TYPE 11)
                List<string> hard = new List<string>(), soft = new List<string>();
                if (!skipControl)
                {
                    if (hdr.IndexOf("DATE") >= 0 && value("DATE") == null) hard.Add("Не заполнена дата документа");
                    if (hdr.IndexOf("SUMMA") >= 0 && (value("SUMMA") == null || Engine.Compare(value("SUMMA"), 0) <= 0)) hard.Add("Сумма документа должна быть больше нуля");
                    foreach (object[] t in tables.Rows.Skip(1).Where(t => Convert.ToInt32(t[5] ?? 0) == 11))
                    {
                        ResultSet lines = TempRows(e, "#" + t[0]);
                        if (lines == null || lines.IndexOf("SUMMA") < 0 || value("SUMMA") == null) continue;
                        decimal sum = lines.Rows.Sum(l => Convert.ToDecimal(SqlType.ToClr(l[lines.IndexOf("SUMMA")], typeof(decimal)) ?? 0m));
                        if (lines.Rows.Count > 0 && sum != Convert.ToDecimal(value("SUMMA")))
                        {
                            soft.Add(string.Format("Сумма документа {0:0.00} не совпадает с суммой расшифровки {1:0.00}", value("SUMMA"), sum));
                        }
                    }
                }
                remarks.AddRange(hard);
                remarks.AddRange(soft);
                if (hard.Count > 0 || (soft.Count > 0 && !passSoft))
                {
                    state = 2;
                    continue;
                }
                if (soft.Count > 0) state = Math.Max(state, 1);

                // Заголовок: новый документ (состояние и владелец - сервера, не документа, с которого он скопирован) или изменение существующего
                object link = value(key);
                DataRow target_row;
                bool created = link == null || Engine.Compare(link, 0) <= 0;
                if (created)
                {
                    target_row = target.NewRow();
                    target_row[key] = Database.NextLink(target, key);
                    if (target.Columns.Contains("object")) target_row["object"] = objectId;
                    if (target.Columns.Contains("OWNER")) target_row["OWNER"] = e.UserName;
                    if (target.Columns.Contains("STATE")) target_row["STATE"] = code.Contains("_T") ? "Черновик" : "Новый";
                    target.Rows.Add(target_row);
                }
                else
                {
                    target_row = RowsWhere(target, key, link).FirstOrDefault();
                    if (target_row == null) throw Fail(string.Format("Документ {0} не найден", link));
                }
                for (int i = 0; i < hdr.Names.Count; i++)
                {
                    string n = hdr.Names[i];
                    if (target.Columns.Contains(n) && !n.Equals(key, StringComparison.OrdinalIgnoreCase) && !n.Equals("object", StringComparison.OrdinalIgnoreCase) && !(created && (row[i] == null || n.Equals("STATE", StringComparison.OrdinalIgnoreCase) || n.Equals("OWNER", StringComparison.OrdinalIgnoreCase)))) SetValue(target_row, n, row[i]);
                }
                if (target.Columns.Contains("upd")) target_row["upd"] = 1;
                if (target.Columns.Contains("stamp")) target_row["stamp"] = NextStamp(e);
                if (target.Columns.Contains("number") && target_row["number"] is DBNull)
                {
                    int next = RowsWhere(target, "object", objectId).Select(r => { int n; return int.TryParse(r["number"].ToString(), out n) ? n : 0; }).DefaultIfEmpty(0).Max() + 1;
                    target_row["number"] = next.ToString();
                }
                object newLink = target_row[key];

                // Строки: заменяются строками временных таблиц
                Dictionary<string, object> keys = new Dictionary<string, object>();
                foreach (object[] t in tables.Rows.Skip(1))
                {
                    ResultSet lines = TempRows(e, "#" + t[0]);
                    if (lines == null) continue;
                    DataTable detail = e.Store.Table((string)t[6]);
                    string parentField = DocField(tables, t), lineKey = (string)t[4];
                    foreach (DataRow old in RowsWhere(detail, parentField, newLink)) detail.Rows.Remove(old);
                    int li = lines.IndexOf(parentField);
                    if (IsTreeTable(t)) { SaveTreeRows(lines, t, detail, parentField, link, newLink, hdr.Rows.Count > 1, keys); continue; }
                    foreach (object[] line in lines.Rows)
                    {
                        if (hdr.Rows.Count > 1 && li >= 0 && Engine.Compare(line[li], link) != 0) continue;
                        DataRow d = detail.NewRow();
                        for (int i = 0; i < lines.Names.Count; i++) if (detail.Columns.Contains(lines.Names[i])) SetValue(d, lines.Names[i], line[i]);
                        d[lineKey] = Database.NextLink(detail, lineKey);
                        d[parentField] = newLink;
                        detail.Rows.Add(d);
                    }
                }

                // Первичный документ привязывается к документу из #docsdocs
                ResultSet docs = TempRows(e, "#docsdocs");
                if (docs != null && docs.Rows.Count > 0 && target.Columns.Contains("doc_link")) SetValue(target_row, "doc_link", docs.Rows[0][0]);
                lastLink = newLink;
            }
            string message = remarks.Count == 0 ? null : string.Join("; ", remarks);
            string html = remarks.Count == 0 ? null
                : "<html><body><h3>Результаты контроля документа</h3><ul>" + string.Concat(remarks.Select(r => "<li>" + Html(r) + "</li>")) + "</ul></body></html>";
            return new[] { state == 2 ? null : lastLink, state, message, html };
        }

        /// <summary>
        /// Следующая версия справочных данных: больше всех версий записей и удалений
        /// </summary>
        private static long NextStamp(Engine e)
        {
            long max = 0;
            foreach (DataTable t in e.Store.Data.Tables)
            {
                if (!t.Columns.Contains("stamp")) continue;
                foreach (DataRow r in t.Rows) if (!(r["stamp"] is DBNull)) max = Math.Max(max, Convert.ToInt64(r["stamp"]));
            }
            return max + 1;
        }

        /// <summary>
        /// Строки временной таблицы сеанса; null - таблицы нет
        /// </summary>
        private static ResultSet TempRows(Engine e, string table)
        {
            return e.Query("select object_id('tempdb..' + @t)", "@t", table).Rows[0][0] == null ? null : e.Query("select * from " + table);
        }

        /// <summary>
        /// SAVE_EXEC_DOC @cDocCode: сохраняет документ из временных таблиц и исполняет его
        /// </summary>
        private static void SaveExecDoc(Engine e, ProcArgs a)
        {
            string code = a.Str("@cDocCode", 0);
            object[] r = SaveDocument(e, code, true, false);
            string html;
            object result;
            if (r[0] == null)
            {
                result = -1;
                html = (string)r[3] ?? "<html><body>Документ не сохранён</body></html>";
            }
            else
            {
                e.Execute("update doc_hdr set date_exec = getdate(), STATE = 'Исполнен' where link = @l", "@l", r[0]);
                result = r[0];
                html = string.Format("<html><body><p>Документ {0} сохранён и исполнен.</p>{1}</body></html>", r[0], r[2] == null ? "" : "<p>" + Html((string)r[2]) + "</p>");
            }
            e.Output.Add(e.Query("select @r as result, @h as htmlcode", "@r", result, "@h", html));
        }

        /// <summary>
        /// DELETE_DOCUMENT @nObject, @nLink: удаляет документ со строками, признаками, подписями и первичными документами
        /// (запись справочника - с отметкой об удалении для синхронизации)
        /// </summary>
        private static void DeleteDocument(Engine e, ProcArgs a)
        {
            object link = a.Int("@nLink", 1);
            string code = ObjectCode(e, a.Int("@nObject", 0));
            if (code == null) throw Fail(string.Format("Объект {0} не найден", a.Int("@nObject", 0)));
            ResultSet tables = DocTables(e, code);
            DataTable hdr = e.Store.Table((string)tables.Rows[0][6]);
            DataRow row = RowsWhere(hdr, (string)tables.Rows[0][4], link).FirstOrDefault();
            if (row == null) throw Fail(string.Format("Документ {0} не найден", link));
            if (hdr.Columns.Contains("STATE") && s_lockedStates.Contains(row["STATE"].ToString()))
            {
                throw Fail(string.Format("Документ № {0} в состоянии «{1}» не может быть удалён", row["number"], row["STATE"]));
            }
            foreach (object[] t in tables.Rows.Skip(1))
            {
                DataTable detail = e.Store.Table((string)t[6]);
                foreach (DataRow d in RowsWhere(detail, DocField(tables, t), link)) detail.Rows.Remove(d);
            }
            long stamp = NextStamp(e);
            hdr.Rows.Remove(row);
            if (hdr.Columns.Contains("stamp"))
            {
                e.Execute("insert into sys_deleted (DICT_CODE, record, stamp) values (@c, @l, @s)", "@c", code, "@l", link, "@s", stamp);
                return;
            }
            e.Execute("delete from doc_signs where link = @l delete from doc_signatures where link = @l", "@l", link);
            if (hdr.TableName != "doc_primary") e.Execute("delete from doc_primary where doc_link = @l", "@l", link);
        }

        /// <summary>
        /// web_temp_collection @nMode = 3, @cTable: HTML причин отказа документов из временной таблицы (LINK)
        /// </summary>
        private static void BreakReasons(Engine e, ProcArgs a)
        {
            string table = a.Str("@cTable", 1);
            ResultSet docs = e.Query("select h.number, h.DATE, h.STATE, h.REASON from doc_hdr h where h.link in (select LINK from " + table + ") order by h.number");
            StringBuilder sb = new StringBuilder("<html><body><h3>Причины отказа</h3><table border=\"1\"><tr><th>Номер</th><th>Дата</th><th>Состояние</th><th>Причина</th></tr>");
            foreach (object[] r in docs.Rows)
            {
                sb.AppendFormat("<tr><td>{0}</td><td>{1:dd.MM.yyyy}</td><td>{2}</td><td>{3}</td></tr>", Html((string)r[0]), r[1], Html((string)r[2]), Html((string)r[3] ?? "нет"));
            }
            sb.Append("</table></body></html>");
            e.Output.Add(e.Query("select @h as htmlcode", "@h", sb.ToString()));
        }

        /// <summary>
        /// EXECUTE_SERVICE_MODES: переводит документы из временной таблицы (link) по сервисному режиму; result - число обработанных
        /// </summary>
        private static void ExecuteServiceModes(Engine e, ProcArgs a)
        {
            string code = a.Str("@cDocCode", 0), mode = a.Str("@cModeCode", 1), table = a.Str("@cTable", 2);
            ResultSet m = e.Query("select NAME, FROM_STATE, TO_STATE from service_modes where DOC_CODE = @c and MODE_CODE = @m", "@c", code, "@m", mode);
            if (m.Rows.Count == 0)
            {
                e.Output.Add(e.Query("select -1 as result, @h as htmlcode", "@h", string.Format("<html><body>Сервисный режим {0} не найден</body></html>", Html(mode))));
                return;
            }
            ResultSet docs = e.Query("select link, number, STATE from doc_hdr where link in (select link from " + table + ") order by number");
            int done = 0;
            StringBuilder sb = new StringBuilder(string.Format("<html><body><h3>{0}</h3><table border=\"1\"><tr><th>Номер</th><th>Результат</th></tr>", Html((string)m.Rows[0][0])));
            foreach (object[] d in docs.Rows)
            {
                string result;
                if (Engine.Compare(d[2], m.Rows[0][1]) == 0)
                {
                    e.Execute("update doc_hdr set STATE = @s, upd = 1 where link = @l", "@s", m.Rows[0][2], "@l", d[0]);
                    result = "выполнено: " + m.Rows[0][2];
                    done++;
                }
                else
                {
                    result = string.Format("не выполнено: документ в состоянии «{0}»", d[2]);
                }
                sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", Html((string)d[1]), Html(result));
            }
            sb.Append("</table></body></html>");
            e.Output.Add(e.Query("select @r as result, @h as htmlcode", "@r", done, "@h", sb.ToString()));
        }
    }
}
