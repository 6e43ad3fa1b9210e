/*
 * Both flags must be true before the coordinator queues work.
 */
namespace PvZFusionConnector.Runtime;

public sealed record GameReadinessSnapshot(bool GameReady, bool SceneReady);
