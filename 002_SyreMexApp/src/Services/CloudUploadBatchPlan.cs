namespace SyreMex.App.Services;

/// <summary>Files of one upload batch that passed the local policy, and the reasons for the rest.</summary>
public sealed record CloudUploadBatchPlan(
    IReadOnlyList<CloudUploadCandidate> Candidates,
    IReadOnlyList<string> Rejected);

/// <summary>One local file ready to upload, with the display name it will get in the library.</summary>
public sealed record CloudUploadCandidate(string FilePath, string DisplayName, string MediaType, long SizeBytes);
