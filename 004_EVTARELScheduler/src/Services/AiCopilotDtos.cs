/*
 * Requests and answers of the AI copilot backend (AiCopilotApiClient) and the photo routes beside it.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Services
{
    public class AiChatbotExecuteRequestDto
    {
    }

    public class AiChatbotExecuteResponseDto
    {
    }

    public class AiChatHistoryResponseDto
    {
    }

    public class AiChatHistoryItemDto
    {
    }

    public class AiChatbotContextTaskDto
    {
    }

    public class AiChatbotContextLinkDto
    {
    }

    public class AiScheduleActionDto
    {
    }

    public class AiUndoRedoResponseDto
    {
    }

    public class TaskPhotosResponseDto
    {
    }

    public class TaskPhotoItemDto
    {
    }

    public class PhotoDownloadResult
    {
    }
}
