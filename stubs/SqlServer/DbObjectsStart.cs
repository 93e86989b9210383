// Stand-in for Microsoft SQL Server: the product's state procedures that the client's main menu calls.
namespace SqlServerStandIn
{
    public static partial class DbObjects
    {
        private static void RegisterStart()
        {
            // ACC_STATE: состояние лицевых счетов текущего пользователя - документы и суммы по состояниям
            Procedures["acc_state"] = (e, a) => e.Output.Add(e.Query(
                "select u.caccount as [Лицевой счет], h.STATE as [Состояние], count(*) as [Документов], sum(h.SUMMA) as [Сумма] " +
                "from corr_user_data() u join doc_hdr h on h.ACCOUNT = u.account " +
                "group by u.caccount, h.STATE order by u.caccount, h.STATE"));
        }
    }
}
