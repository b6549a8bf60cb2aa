/*
 * Order workflow states, whose default underlying values run 0 to 4 in declaration order.
 */
namespace GALREVAN.ZalroLio.Business.TransactionSummaries
{
    public enum OderWorkflowStateEnum
    {
        DA_TAO,
        DA_GUI_BAO_CHI_TIET,
        DA_GUI_BAO_CAO_TONG_HOP,
        DA_GUI_EMAIL,
        DA_GUI_SMS
    }
}
