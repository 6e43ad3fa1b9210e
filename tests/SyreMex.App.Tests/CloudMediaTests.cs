using SyreMex.App.Services;

namespace SyreMex.App.Tests;

public class CloudMediaTests
{
    [Fact]
    public void UploadPlanKeepsAllowedFilesWithinSizeAndQuota()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        string File(string name, int bytes)
        {
            var path = Path.Combine(folder, name);
            System.IO.File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }
        var policy = new CloudMediaPolicy(new CloudMediaSizeLimits(Image: 100, Video: 1000, Audio: 50), PersonalQuotaBytes: 1000);

        var plan = CloudMediaUploadPolicy.CreatePlan(
            [File("a.png", 60), File("b.webm", 900), File("c.mp4", 500), File("big.png", 101), File("empty.mp3", 0),
             File("text.txt", 10), Path.Combine(folder, "missing.png"), File("song.mp3", 40)],
            policy, new HashSet<string> { "image", "video" }, personalBytesInUse: 0, enforcePersonalQuota: true);

        Assert.Equal(["a.png", "b.webm"], plan.Candidates.Select(candidate => Path.GetFileName(candidate.FilePath)));
        Assert.Equal(["a", "b"], plan.Candidates.Select(candidate => candidate.DisplayName));
        Assert.Equal(6, plan.Rejected.Count);
        Assert.Contains(plan.Rejected, reason => reason.StartsWith("c.mp4: la carga superaría la cuota"));
        Assert.Contains(plan.Rejected, reason => reason.StartsWith("big.png:") && reason.Contains("supera el límite"));
        Assert.Contains(plan.Rejected, reason => reason == "song.mp3: el formato no está permitido en este selector.");
    }
}
