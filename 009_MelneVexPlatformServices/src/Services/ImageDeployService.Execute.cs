/*
 * Runs one queued DEPLOY_IMAGE_BUILD job for ImageDeployService. A build job unpacks its staged
 * build context, builds the image under its immutable tag and the instance's ":current" tag, and
 * deletes the unpacked context again. A rollback job points ":current" back at the tag it carries.
 * Either way the catalog entry's CurrentImage is stamped and the deploy is recorded in the
 * instance's history. Every step reports a line through onLine; the result says whether the job
 * succeeded.
 */
using System.Text.Json;
using MelneVex.Platform.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public sealed partial class ImageDeployService
{
    public async Task<bool> ExecuteAsync(DeploymentJob job, Action<string> onLine, CancellationToken ct = default)
    {
        DeployJobPayload? payload;
        try { payload = JsonSerializer.Deserialize<DeployJobPayload>(job.PayloadJson); }
        catch (JsonException) { payload = null; }
        if (payload is null || string.IsNullOrWhiteSpace(payload.InstanceId) || string.IsNullOrWhiteSpace(payload.Tag))
        {
            onLine("Deploy job payload is missing the instance or the image tag.");
            return false;
        }

        string root = DeployRoot(_config["MelneVex:DataPath"] ?? "/data", payload.InstanceId);
        Directory.CreateDirectory(root);
        string currentTag = BuildTags(payload.InstanceId, DateTime.UtcNow).CurrentTag;
        string? imageId;

        if (string.Equals(payload.Action, "rollback", StringComparison.OrdinalIgnoreCase))
        {
            onLine($"Rolling back {payload.InstanceId} to {payload.Tag}");
            var image = await _docker.InspectImageAsync(payload.Tag, ct);
            if (image is null)
            {
                onLine($"Image {payload.Tag} no longer exists; cannot roll back.");
                return false;
            }
            int colon = currentTag.LastIndexOf(':');
            if (!await _docker.TagImageAsync(payload.Tag, currentTag[..colon], currentTag[(colon + 1)..], ct))
            {
                onLine($"Tagging {payload.Tag} as {currentTag} failed.");
                return false;
            }
            imageId = image.Id;
        }
        else
        {
            if (string.IsNullOrEmpty(payload.TarballPath) || !File.Exists(payload.TarballPath))
            {
                onLine("Staged build context not found.");
                return false;
            }

            string contextDir = Path.Combine(root, $"build-{job.Id}");
            try
            {
                onLine("Unpacking build context");
                ExtractTarGz(payload.TarballPath, contextDir);
                onLine($"Building {payload.Tag}");
                var result = await _docker.BuildImageAsync(
                    contextDir,
                    string.IsNullOrWhiteSpace(payload.Dockerfile) ? "Dockerfile" : payload.Dockerfile,
                    new[] { payload.Tag, currentTag },
                    p => { if (!string.IsNullOrEmpty(p.Message)) onLine(p.Message); },
                    ct);
                if (!result.Success)
                {
                    onLine($"Build failed: {result.Diagnostic ?? "unknown error"}");
                    return false;
                }
                imageId = result.ImageId;
            }
            finally
            {
                try { if (Directory.Exists(contextDir)) Directory.Delete(contextDir, recursive: true); }
                catch (IOException ex) { _logger.LogWarning(ex, "[Deploy] could not remove {Dir}", contextDir); }
            }
        }

        await StampCurrentImageAsync(payload.InstanceId, payload.Tag);
        AppendHistory(root, new DeployHistoryEntry(payload.Tag, imageId ?? "", job.Id, DateTime.UtcNow), MaxHistoryEntries);
        onLine($"Deployed {payload.Tag} as {currentTag}");
        _logger.LogInformation("[Deploy] job {JobId}: {Instance} now runs {Tag}", job.Id, payload.InstanceId, payload.Tag);
        return true;
    }
}
