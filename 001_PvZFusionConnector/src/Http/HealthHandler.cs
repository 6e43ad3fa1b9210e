/*
 * Builds the health response from caller-supplied providers, reporting readiness and runtime
 * details alongside a fixed 200 status, service name and version.
 */
using PvZFusionConnector.Runtime;
using PvZFusionConnector.Configuration;

namespace PvZFusionConnector.Http;

public static class HealthHandler
{
    public static HandlerResult Handle(
        Func<GameReadinessSnapshot> readiness,
        Func<string>? mode = null,
        Func<string>? levelType = null,
        Func<int>? attemptRegistryCount = null,
        Func<int>? attemptRegistryCapacity = null)
    {
        // The snapshot is read once, so game_ready and scene_ready describe the same moment.
        var state = readiness();

        // The receiver answers 200 whether or not the game is already running.
        // The game_ready and scene_ready dimensions tell the caller whether
        // actions can go through yet.
        const int statusCode = 200;
        const bool ok = true;
        const string service = "pvz-fusion-connector";
        const string version = "0.12.21";

        var gameReady = state.GameReady;
        var sceneReady = state.SceneReady;
        // Absent providers fall back to validated_only mode, an unknown level type, zero
        // registered attempts and a capacity of 4096.
        var runtimeMode = mode?.Invoke() ?? "validated_only";
        var runtimeLevelType = levelType?.Invoke() ?? "unknown";
        var registryCount = attemptRegistryCount?.Invoke() ?? 0;
        var registryCapacity = attemptRegistryCapacity?.Invoke() ?? AttemptRegistry.DefaultCapacity;

        return new HandlerResult(statusCode,
            new HealthResponse(ok, service, version, gameReady, sceneReady, runtimeMode, runtimeLevelType, registryCount, registryCapacity));
    }
}
