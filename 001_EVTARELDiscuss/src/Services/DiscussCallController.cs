namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussCallController
{
}
