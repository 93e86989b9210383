// Stand-in for Microsoft SQL Server: the product's report, payment-order register and exchange-file procedures.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    public static partial class DbObjects
    {
        private static readonly CultureInfo s_ru = CultureInfo.GetCultureInfo("ru-RU");

        private static void RegisterReports()
        {
            Procedures["get_doc_report"] = (e, a) =>
            {
                string doc = a.Str("@cDocCode", 0);
                ResultSet rs = e.Query("select link, title as name, code as squery_code, doc_codes from rep_reports order by link");
                rs.Rows.RemoveAll(r => r[3] == null || !((string)r[3]).Split(',').Any(c => c.Trim().Equals(doc, StringComparison.OrdinalIgnoreCase)));
                ResultSet first = new ResultSet();
                first.Names.AddRange(rs.Names.Take(3));
                first.Types.AddRange(rs.Types.Take(3));
                first.Rows.AddRange(rs.Rows.Take(1).Select(r => r.Take(3).ToArray()));
                e.Output.Add(first);
            };
            Procedures["get_user_squery_access"] = (e, a) => e.Output.Add(e.Query(
                "select case when exists(select 1 from rep_access where code = @c and (login = @u or login is null) and access = 1) " +
                "and not exists(select 1 from rep_access where code = @c and login = @u and access = 0) then 1 else 0 end as access",
                "@c", a.Str("@cCode", 0), "@u", a.Str("@cUser", 1) ?? e.UserName));
            Procedures["get_report_settings"] = GetReportSettings;
            Procedures["get_report_variant"] = (e, a) =>
            {
                object[] rep = Report(e, a.Int("@nLink", 0), null);
                // Клиент передаёт пользователя его линком (таблица user настроек отчёта)
                string user = a.Str("@cUser", 2) ?? e.UserName;
                object[] byLink = IntOrNull(user) == null ? null : e.Query("select login from sys_users where user_id = @i", "@i", IntOrNull(user)).Rows.FirstOrDefault();
                e.Output.Add(e.Query("select v.code, v.value from rep_variant_values v join rep_variants r on r.link = v.variant " +
                                     "where v.variant = @v and r.rep_code = @r and (r.login is null or r.login = @u)",
                    "@v", IntOrNull(a.Str("@cVariant", 1)), "@r", rep[1], "@u", byLink == null ? user : byLink[0]));
            };
            Procedures["get_report_group"] = (e, a) =>
            {
                string code = a.Int("@nLink", 0) == null ? a.Str("@cRepNum", 1) : (string)Report(e, a.Int("@nLink", 0), a.Str("@cRepNum", 1))[1];
                int? parent = a.Int("@nParent", 2);
                e.Output.Add(e.Query("select link, code, name, parent from rep_groups where rep_code = @r and " +
                                     (parent == null ? "parent is null" : "parent = @p") + " order by link", "@r", code, "@p", parent));
            };
            Procedures["get_report_data"] = GetReportData;
            Procedures["get_reestr_data"] = (e, a) => e.Output.Add(e.Query(
                "select h.link, o.CODE as obj_code, h.number, h.DATE as date, a.NAME as payer, h.CACCOUNT as payer_account, h.CORR_NAME as recipient, " +
                "h.CORR_ACCOUNT as recipient_account, h.SUMMA as summa, h.NOTE1 as purpose from doc_hdr h " +
                "join objects o on o.LINK = h.object left join s_pers_account a on a.ACCOUNT = h.ACCOUNT " +
                "where o.CODE in ('DOCUMENTS_0401002', 'DOCUMENTS_T0401002') and h.link in " + InList(a.Links("@cLinks", 0)) +
                " order by len(h.number), h.number, h.DATE"));
            Procedures["get_eod_data"] = (e, a) =>
            {
                string code = a.Str("@cDocCode", 0);
                string columns = string.Join(", ", ExchangeFields(e).Select(f => "h.[" + f + "] as [" + f + "]"));
                e.Output.Add(e.Query("select " + columns + " from " + DocSource(e, code) + " h where h.object = dbo.obj_id(@c) and h.link in " +
                                     InList(a.Links("@cLinks", 1)) + " order by h.DATE, len(h.number), h.number", "@c", code));
            };
            Procedures["ede_get_document_list"] = (e, a) =>
            {
                string code = a.Str("@cObjCode", 0);
                ResultSet docs = ExchangeDocs(e);
                ResultSet list = new ResultSet();
                list.Names.AddRange(docs.Names);
                list.Types.AddRange(docs.Types);
                list.AddColumn("STATE", SqlType.Parse("int", 0, 0, 0));
                list.AddColumn("MESSAGE", SqlType.Parse("varchar", 255, 0, 0));
                foreach (object[] row in docs.Rows)
                {
                    object existing;
                    string message;
                    int state = CheckExchangeDoc(e, code, docs, row, out existing, out message);
                    list.Rows.Add(row.Concat(new object[] { state, message }).ToArray());
                }
                e.Output.Add(list);
            };
            Procedures["ede_save_documents"] = EdeSaveDocuments;
            RegisterDocSettings();
        }

        #region Отчёты

        /// <summary>
        /// Отчёт по линку шлюза или коду: {link, code, title, use_variant, templ_name, link_field, data_sql, order_by}
        /// </summary>
        private static object[] Report(Engine e, int? link, string code)
        {
            ResultSet rs = e.Query("select link, code, title, use_variant, templ_name, link_field, data_sql, order_by from rep_reports " +
                                   "where link = @l or (@l is null and code = @c)", "@l", link, "@c", code);
            if (rs.Rows.Count == 0 && code != null) rs = e.Query("select link, code, title, use_variant, templ_name, link_field, data_sql, order_by from rep_reports where code = @c", "@c", code);
            if (rs.Rows.Count == 0) throw Fail(string.Format("Отчёт {0} не найден", link?.ToString() ?? code));
            return rs.Rows[0];
        }

        /// <summary>
        /// GET_REPORT_SETTINGS: report, controls, otbors, trees, variants, user
        /// </summary>
        private static void GetReportSettings(Engine e, ProcArgs a)
        {
            object[] rep = Report(e, a.Int("@nLink", 0), a.Str("@cRepCode", 1));
            string user = a.Str("@cUser", 3) ?? e.UserName;
            int? variant = IntOrNull(a.Str("@cVariant", 2));
            object[] args = { "@r", rep[1], "@u", user, "@v", variant };
            e.Output.Add(e.Query("select link, code, title, use_variant from rep_reports where code = @r", args));
            e.Output.Add(e.Query("select code, title, type, source, value, required, ord from rep_controls where rep_code = @r order by ord", args));
            e.Output.Add(e.Query("select code, title, dict_code, required, ord from rep_otbors where rep_code = @r order by ord", args));
            e.Output.Add(e.Query("select code, title, dict_code, ord from rep_trees where rep_code = @r order by ord", args));
            e.Output.Add(e.Query("select link, name, case when @v is null then active when link = @v then convert(bit, 1) else convert(bit, 0) end as active " +
                                 "from rep_variants where rep_code = @r and (login = @u or login is null) order by link", args));
            e.Output.Add(e.Query("select user_id as link, login as name from sys_users where login = @u", args));
        }

        /// <summary>
        /// GET_REPORT_DATA: данные отчёта по параметрам, отборам, деревьям и группировкам; последним - c_nastr
        /// </summary>
        private static void GetReportData(Engine e, ProcArgs a)
        {
            object[] rep = Report(e, a.Int("@nGateLink", 7), a.Str("@cRepCode", 0));
            string code = (string)rep[1];
            Dictionary<string, string> nastr = Pairs(a.Str("@cNastr", 3)), otbors = Pairs(a.Str("@cOtbors", 4)), trees = Pairs(a.Str("@cTree", 5));
            List<string> conditions = new List<string>();
            List<object> variables = new List<object>();
            ResultSet cNastr = new ResultSet();
            cNastr.AddColumn("nastr", SqlType.Parse("varchar", 64, 0, 0));
            cNastr.AddColumn("value", SqlType.Parse("varchar", 255, 0, 0));
            cNastr.Rows.Add(new object[] { "repName", rep[2] });

            // Параметры: значение переменной @код в условии параметра
            foreach (object[] c in e.Query("select code, title, type, source, required, cond from rep_controls where rep_code = @r order by ord", "@r", code).Rows)
            {
                string raw;
                nastr.TryGetValue((string)c[0], out raw);
                object value = ControlValue((string)c[2], (string)c[3], raw);
                if (value == null && true.Equals(c[4])) throw Fail(string.Format("Не заполнен параметр отчёта «{0}»", c[1]));
                variables.Add("@" + c[0]);
                variables.Add(value);
                if (c[5] != null) conditions.Add((string)c[5]);
                cNastr.Rows.Add(new object[] { c[0], value is DateTime ? ((DateTime)value).ToString("dd.MM.yyyy") : SqlType.ToText(value) });
            }
            // Отборы: список линков в условии отбора
            foreach (object[] o in e.Query("select code, title, required, cond from rep_otbors where rep_code = @r order by ord", "@r", code).Rows)
            {
                string raw;
                otbors.TryGetValue((string)o[0], out raw);
                List<int> links = ParseLinks(raw);
                if (links.Count == 0 && true.Equals(o[2])) throw Fail(string.Format("Не выбраны элементы отбора «{0}»", o[1]));
                if (links.Count > 0) conditions.Add(string.Format((string)o[3], InList(links)));
            }
            // Деревья: выбранный узел - переменная @код
            foreach (object[] t in e.Query("select code, cond from rep_trees where rep_code = @r order by ord", "@r", code).Rows)
            {
                string raw;
                trees.TryGetValue((string)t[0], out raw);
                variables.Add("@" + t[0]);
                variables.Add(IntOrNull(raw));
                conditions.Add((string)t[1]);
            }
            List<int> docs = a.Links("@cLinks", 2);
            if (docs.Count > 0) conditions.Add(rep[5] + " in " + InList(docs));

            // Группировки: поля упорядочения в порядке выбора
            List<string> order = new List<string>();
            string group = a.Str("@cGroup", 6);
            if (!string.IsNullOrWhiteSpace(group))
            {
                ResultSet groups = e.Query("select link, code, field from rep_groups where rep_code = @r and field is not null", "@r", code);
                foreach (string g in group.Split(',').Select(s => s.Trim()))
                {
                    object[] found = groups.Rows.FirstOrDefault(r => g.Equals(r[1] as string, StringComparison.OrdinalIgnoreCase) || g == r[0].ToString());
                    if (found != null && !order.Contains((string)found[2])) order.Add((string)found[2]);
                }
            }
            if (rep[7] != null) order.Add((string)rep[7]);
            string sql = (string)rep[6] + string.Concat(conditions.Select(c => " and " + c)) + (order.Count == 0 ? "" : " order by " + string.Join(", ", order));
            e.Output.Add(e.Query(sql, variables.ToArray()));
            cNastr.Rows.Add(new object[] { "templName", rep[4] });
            e.Output.Add(cNastr);
        }

        /// <summary>
        /// Значение параметра из строки клиента: дата, пункт списка по номеру, флажок 0/1, текст
        /// </summary>
        private static object ControlValue(string type, string source, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim();
            switch (type.ToLowerInvariant())
            {
                case "datebox":
                    DateTime d;
                    if (DateTime.TryParse(raw, s_ru, DateTimeStyles.None, out d) || DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
                    throw Fail(string.Format("Неверная дата «{0}» в параметрах отчёта", raw));
                case "combobox":
                case "optiongroup":
                    string[] items = (source ?? "").Split(',');
                    int? n = IntOrNull(raw);
                    return n >= 1 && n <= items.Length ? items[n.Value - 1] : null;
                case "checkbox":
                    return raw == "1" ? 1 : 0;
                default:
                    if (raw.StartsWith("''") && raw.EndsWith("''") && raw.Length >= 4) raw = raw.Substring(2, raw.Length - 4);
                    raw = raw.Replace("''", "'");
                    return raw.Length == 0 ? null : raw;
            }
        }

        /// <summary>
        /// Пары "код=значение;" строки клиента
        /// </summary>
        private static Dictionary<string, string> Pairs(string text)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) pairs[part.Substring(0, eq).Trim()] = part.Substring(eq + 1);
            }
            return pairs;
        }

        private static List<int> ParseLinks(string text)
        {
            List<int> links = new List<int>();
            foreach (string s in (text ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) links.Add(n);
            }
            return links;
        }

        private static int? IntOrNull(string text)
        {
            int n;
            return text != null && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : (int?)null;
        }

        #endregion

        #region Файлы обмена

        /// <summary>
        /// Поля формата обмена (вид объекта EDE_FORMAT) по порядку
        /// </summary>
        private static List<string> ExchangeFields(Engine e)
        {
            ResultSet rs = e.Query("select FIELD_SET, FIELD_DATA from object_fields where OWNER = 'EDE_FORMAT' order by FIELD_SET, ORDER_NUMBER");
            if (rs.Rows.Count == 0) throw Fail("Формат файла обмена (EDE_FORMAT) не задан");
            return rs.Rows.Where(r => Engine.Compare(r[0], rs.Rows[0][0]) == 0).Select(r => (string)r[1]).ToList();
        }

        /// <summary>
        /// Таблица документов объекта
        /// </summary>
        private static string DocSource(Engine e, string code)
        {
            string source = Prop(e, code, "LIST_SOURCE");
            if (source == null) throw Fail(string.Format("Документ {0} не найден", code));
            return source;
        }

        /// <summary>
        /// Документы файла из временной таблицы #EDE_DOCS
        /// </summary>
        private static ResultSet ExchangeDocs(Engine e)
        {
            ResultSet docs = TempRows(e, "#EDE_DOCS");
            if (docs == null) throw Fail("Нет данных файла обмена: временная таблица #EDE_DOCS не создана");
            return docs;
        }

        /// <summary>
        /// Проверка документа файла: 0 - новый, 1 - уже есть в базе (existing - его линк), 2 - неверный
        /// </summary>
        private static int CheckExchangeDoc(Engine e, string code, ResultSet docs, object[] row, out object existing, out string message)
        {
            Func<string, string> field = n => docs.IndexOf(n) < 0 ? null : SqlType.ToText(row[docs.IndexOf(n)])?.Trim();
            existing = null;
            DateTime date;
            decimal sum;
            string number = field("NUMBER"), account = field("CACCOUNT");
            if (string.IsNullOrEmpty(number)) message = "Не указан номер документа";
            else if (!DateTime.TryParseExact(field("DATE") ?? "", new[] { "dd.MM.yyyy", "yyyyMMdd", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                message = string.Format("Неверная дата «{0}»", field("DATE"));
            else if (!decimal.TryParse((field("SUMMA") ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out sum) || sum <= 0)
                message = string.Format("Неверная сумма «{0}»", field("SUMMA"));
            else if (e.Query("select ACCOUNT from s_pers_account where CACCOUNT = @a", "@a", account).Rows.Count == 0)
                message = string.Format("Лицевой счёт «{0}» не найден", account);
            else
            {
                ResultSet found = e.Query("select link from " + DocSource(e, code) + " where object = dbo.obj_id(@c) and number = @n and DATE = @d and CACCOUNT = @a",
                    "@c", code, "@n", number, "@d", date, "@a", account);
                if (found.Rows.Count == 0)
                {
                    message = "Новый документ";
                    return 0;
                }
                existing = found.Rows[0][0];
                message = string.Format("Документ № {0} от {1:dd.MM.yyyy} уже есть в базе", number, date);
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// EDE_SAVE_DOCUMENTS: создаёт документы из верных строк #EDE_DOCS (имеющиеся заменяет, если EDE_REPLACE = 1)
        /// </summary>
        private static void EdeSaveDocuments(Engine e, ProcArgs a)
        {
            string code = a.Str("@cObjCode", 0);
            ResultSet docs = ExchangeDocs(e);
            bool replace = e.Query("select VALUE from sys_values where OBJ_CODE = 'EDE' and VAL_CODE = 'EDE_REPLACE' and VALUE = '1'").Rows.Count > 0;
            DataTable target = e.WritableTable(DocSource(e, code));
            object objectId = ObjectId(e, code);
            int saved = 0;
            StringBuilder html = new StringBuilder("<html><body><h3>Загрузка документов из файла обмена</h3><table border=\"1\"><tr><th>Номер</th><th>Дата</th><th>Результат</th></tr>");
            foreach (object[] row in docs.Rows)
            {
                object existing;
                string message;
                int state = CheckExchangeDoc(e, code, docs, row, out existing, out message);
                DataRow doc = null;
                if (state == 0)
                {
                    doc = target.NewRow();
                    doc["link"] = Database.NextLink(target, "link");
                    doc["object"] = objectId;
                    if (target.Columns.Contains("STATE")) doc["STATE"] = code.Contains("_T") ? "Черновик" : "Новый";
                    if (target.Columns.Contains("OWNER")) doc["OWNER"] = e.UserName;
                    if (target.Columns.Contains("INC")) doc["INC"] = 0;
                    target.Rows.Add(doc);
                    message = "загружен";
                }
                else if (state == 1 && replace)
                {
                    doc = RowsWhere(target, "link", existing).First();
                    message = "заменён";
                    if (target.Columns.Contains("STATE") && s_lockedStates.Contains(doc["STATE"].ToString()))
                    {
                        message = string.Format("не заменён: документ в состоянии «{0}»", doc["STATE"]);
                        doc = null;
                    }
                }
                else if (state == 1) message += ", не загружен";
                if (doc != null)
                {
                    for (int i = 0; i < docs.Names.Count; i++)
                    {
                        string n = docs.Names[i];
                        if (!target.Columns.Contains(n)) continue;
                        object v = row[i];
                        if (n.Equals("DATE", StringComparison.OrdinalIgnoreCase)) v = DateTime.ParseExact(SqlType.ToText(v).Trim(), new[] { "dd.MM.yyyy", "yyyyMMdd", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
                        else if (n.Equals("SUMMA", StringComparison.OrdinalIgnoreCase)) v = SqlType.ToText(v).Trim().Replace(',', '.');
                        SetValue(doc, n, v);
                    }
                    ResultSet acc = e.Query("select ACCOUNT from s_pers_account where CACCOUNT = @a", "@a", doc["CACCOUNT"]);
                    if (target.Columns.Contains("ACCOUNT")) SetValue(doc, "ACCOUNT", acc.Rows[0][0]);
                    ResultSet corr = e.Query("select a.CORR, c.CINN from s_corr_account a join s_corr c on c.LINK = a.CORR where a.CACCOUNT = @a",
                        "@a", target.Columns.Contains("CORR_ACCOUNT") ? doc["CORR_ACCOUNT"] : null);
                    if (corr.Rows.Count > 0 && target.Columns.Contains("CORR")) SetValue(doc, "CORR", corr.Rows[0][0]);
                    if (corr.Rows.Count > 0 && target.Columns.Contains("CINN") && doc["CINN"] is DBNull) SetValue(doc, "CINN", corr.Rows[0][1]);
                    if (target.Columns.Contains("upd")) doc["upd"] = 1;
                    saved++;
                }
                Func<string, string> field = n => docs.IndexOf(n) < 0 ? "" : SqlType.ToText(row[docs.IndexOf(n)]);
                html.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", Html(field("NUMBER")), Html(field("DATE")), Html(message));
            }
            html.AppendFormat("</table><p>Загружено документов: {0} из {1}</p></body></html>", saved, docs.Rows.Count);
            e.Output.Add(e.Query("select @r as result, @h as htmlcode", "@r", saved, "@h", html.ToString()));
        }

        #endregion
    }
}
