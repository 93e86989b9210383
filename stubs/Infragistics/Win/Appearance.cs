// Stands in for Infragistics: an appearance object.
namespace Infragistics.Win
{
    /// <summary>Оформление элемента.</summary>
    public class Appearance : AppearanceBase
    {
    }
}
