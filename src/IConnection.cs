/*
 * Declares a device link that opens, closes, sends bytes or text and raises an event when data
 * arrives.
 */
namespace ZenraTra
{
    public interface IConnection
    {
        bool IsOpen{ get; }
        void Send (byte[] msg);
        void Send (string msg);
        bool Open();
        void Close();
        string Name{ get; }
        event EventDefinitions.OnReceive OnReceiveEvent;
    }
}
