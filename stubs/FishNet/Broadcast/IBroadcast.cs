// Replacement for FishNet's FishNet.Broadcast.IBroadcast (see README): marks a struct sent with
// ServerManager/ClientManager.Broadcast.
namespace FishNet.Broadcast
{
    public interface IBroadcast
    {
    }
}
