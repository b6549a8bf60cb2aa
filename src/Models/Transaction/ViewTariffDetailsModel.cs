namespace GALREVAN.ZalroLio.Models
{
    public class ViewTariffDetailsModel
    {
    }
}
