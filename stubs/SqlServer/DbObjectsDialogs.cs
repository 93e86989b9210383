// Stand-in for Microsoft SQL Server: the product's basis documents (a dialog of the document form).
namespace SqlServerStandIn
{
    public static partial class DbObjects
    {
        private static void RegisterDialogs()
        {
            // GET_DOC_BASIS @nLink, @nSchema: основания документа @nLink (объекта @nSchema, -1 - любого)
            Procedures["get_doc_basis"] = (e, a) => e.Output.Add(e.Query(
                "select o.CODE as OBJ_CODE, o.NAME, h.link, h.number, h.DATE, h.SUMMA from doc_basis b " +
                "join doc_hdr h on h.link = b.basis_link join objects o on o.LINK = h.object " +
                "where b.link = @l and (@s = -1 or h.object = @s) order by h.DATE, h.link", "@l", a.Int("@nLink", 0), "@s", a.Int("@nSchema", 1) ?? -1));
        }
    }
}
