/*
 * Data carried to and from the cloud sync backend by CloudSyncApiClient and shown by the dialogs.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Services
{
    public class CloudProjectDto
    {
    }

    public class CloudProjectSyncStatusDto
    {
    }

    public class CloudPublishResultDto
    {
    }

    public class UploadProgressReport
    {
    }

    public class FieldProgressResponseDto
    {
    }

    public class FieldProgressTaskDto
    {
    }

    public class FieldProgressItemDto
    {
    }

    public class FieldProgressPhotoDto
    {
    }

    public class FieldProgressAttachmentDto
    {
    }

    public class CloudCutoffsResponseDto
    {
    }

    public class CloudCutoffItemDto
    {
    }

    public class CloudCutoffPointDto
    {
    }

    public class DelayAnalyticsResponseDto
    {
    }

    public class DelayParetoCategoryDto
    {
    }

    public class DelayParetoTaskDto
    {
    }

    public class IceConfigResponseDto
    {
    }

    public class IceServerDto
    {
    }

    public class LookupHashResultDto
    {
    }

    public class TaskDiscussionThreadDto
    {
    }

    public class TaskDiscussionMessageDto
    {
    }

    public class TeamMemberDto
    {
    }

    public class ActiveGroupCallEnvelopeDto
    {
    }

    public class ActiveGroupCallResponseDto
    {
    }

    public class ApiRequestOptions
    {
    }
}
