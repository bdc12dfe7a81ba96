/*
 * Declares a property whose value can be read and written as raw bytes, as text or as an integer,
 * or in part by position and length, and moved to or from a file while a WPF progress bar shows
 * the work.
 */
using System.Windows.Controls;

namespace ZenraTra
{
    public interface IProperty
    {
        object GetIntData ();
        byte[] GetRawData ();
        bool SetRawData (byte[] data);
        bool SetStringData (string data);
        string GetStringData ();
        bool SetIntData (int data);
        int SetPartial (byte[] data, int pos);
        byte[] GetPartial (int pos, int len);
        bool LoadFromFile (string fname, ProgressBar pb);
        bool SaveToFile (string fname, ProgressBar pb);
        bool SetPropertyFromFile (string propertyName, string fname, ProgressBar pb);
        bool SavePropertyToFile (string propertyName, string fname, ProgressBar pb);
    }
        
}
