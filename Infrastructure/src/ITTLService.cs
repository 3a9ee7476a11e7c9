/*
 * Declares an output that lists port names, opens one by name and sends integer values.
 */
namespace Infrastructure
{
    public interface ITTLService
    {
        void Send(int i);
        void Open(string port);
        string[] GetPortNames();

    }
}
