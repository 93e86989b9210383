// Stand-in for Microsoft SQL Server: the product's user settings, analytic marks and signatures of documents.
namespace SqlServerStandIn
{
    public static partial class DbObjects
    {
        private static void RegisterServices()
        {
            Procedures["docs_signs"] = DocsSigns;
            Procedures["get_doc_signatures"] = (e, a) => e.Output.Add(e.Query(
                "select link, signature, user_name, sign_date from doc_signatures where link in " + InList(a.Links("@cLinks", 1)) + " order by link"));
            Procedures["set_doc_signature"] = (e, a) =>
            {
                int? link = a.Int("@nLink", 1);
                if (e.Query("select link from doc_hdr where link = @l and object = dbo.obj_id(@c)", "@l", link, "@c", a.Str("@cDocCode", 0)).Rows.Count == 0)
                {
                    throw Fail(string.Format("Документ {0} не найден, подпись не сохранена", link));
                }
                e.Execute("delete from doc_signatures where link = @l and user_name = @u " +
                          "insert into doc_signatures (link, signature, user_name, sign_date) values (@l, @s, @u, getdate())",
                    "@l", link, "@u", e.UserName, "@s", a.Str("@cSignature", 2));
            };
            Procedures["get_user_setting"] = (e, a) => e.Output.Add(e.Query(
                "select VALUE as value from user_settings where login = @u and CODE = @c", "@u", e.UserName, "@c", a.Str("@cCode", 0)));
            Procedures["set_user_setting"] = (e, a) =>
            {
                e.Execute("delete from user_settings where login = @u and CODE = @c insert into user_settings (login, CODE, VALUE) values (@u, @c, @v)",
                    "@u", e.UserName, "@c", a.Str("@cCode", 0), "@v", a.Str("@cValue", 1));
            };
        }

        /// <summary>
        /// DOCS_SIGNS: 0 - чтение, 1 - установка, 2 - автоматически, 3 - отмена автоматических, 4 - сброс
        /// </summary>
        private static void DocsSigns(Engine e, ProcArgs a)
        {
            string links = InList(a.Links("@cLinks", 2));
            string code = a.Str("@cDocCode", 1), sign = a.Str("@cSign", 3), value = a.Str("@cValue", 4);
            switch (a.Int("@nMode", 0) ?? 0)
            {
                case 0:
                    e.Output.Add(e.Query("select link, sign_code, value from doc_signs where link in " + links + " order by link, sign_code"));
                    e.Output.Add(e.Query("select sign_code, name from sign_types where OBJ_CODE = @c order by sign_code", "@c", code));
                    break;
                case 1:
                    e.Execute("delete from doc_signs where link in " + links + " and sign_code = @s", "@s", sign);
                    if (!string.IsNullOrEmpty(value))
                    {
                        e.Execute("insert into doc_signs (link, sign_code, value, auto) select link, @s, @v, 0 from doc_hdr where link in " + links, "@s", sign, "@v", value);
                    }
                    break;
                case 2:
                    e.Execute("insert into doc_signs (link, sign_code, value, auto) select h.link, t.sign_code, t.auto_value, 1 from doc_hdr h " +
                              "join objects o on o.LINK = h.object join sign_types t on t.OBJ_CODE = o.CODE where h.link in " + links +
                              " and t.auto_value is not null and not exists(select 1 from doc_signs s where s.link = h.link and s.sign_code = t.sign_code)");
                    break;
                case 3:
                    e.Execute("delete from doc_signs where link in " + links + " and auto = 1");
                    break;
                case 4:
                    e.Execute("delete from doc_signs where link in " + links);
                    break;
            }
        }
    }
}
