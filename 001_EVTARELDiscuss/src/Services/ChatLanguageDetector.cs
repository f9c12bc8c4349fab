namespace EVTAREL.Discuss.Services;

public static class ChatLanguageDetector
{
}
