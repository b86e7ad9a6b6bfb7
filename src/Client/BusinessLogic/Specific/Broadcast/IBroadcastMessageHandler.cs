namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast
{
    public interface IBroadcastMessageHandler
    {
        bool CanHandle(BroadcastMessage message);

        // The response to send back, or null
        BroadcastMessage Handle(BroadcastMessage message);
    }
}
