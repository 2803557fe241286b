/*
 * Declares a loader mapping a T properties value to a T result.
 */
namespace QuaneVex.Interfaces
{
    public interface IPropertiesLoader<T>
    {
        T load(T properties);
    }
}
