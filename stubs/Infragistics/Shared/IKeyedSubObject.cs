// Stands in for Infragistics: an object with a key.
namespace Infragistics.Shared
{
    /// <summary>Объект, имеющий ключ.</summary>
    public interface IKeyedSubObject
    {
        /// <summary>Ключ.</summary>
        string Key { get; }
    }
}
