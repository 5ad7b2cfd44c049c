// Stand-in for Unity.Netcode: a synced value, without the network.
namespace Unity.Netcode;

public class NetworkVariable<T>
{
    public T Value { get; set; }
}
