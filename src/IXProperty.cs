/*
 * Declares a property that is read and written as a string, where setting reports success.
 */
namespace ZenraTra
{
    public interface IXProperty
    {
        string GetValue();
        bool SetValue(string val);
    }
}
