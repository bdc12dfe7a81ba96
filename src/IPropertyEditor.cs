/*
 * Declares an editor that gives back its value as bytes and as text.
 */
namespace ZenraTra
{
    public interface IPropertyEditor
    {
        byte[] GetByteArray ();
        string GetString ();
    }
}
