namespace EVTAREL.Discuss.Models;

public sealed class ChatScrollTracker
{
}
