/*
 * Checks a two-field arm request and, if the confirmation phrase matches the action and the board
 * is ready, asks the execution gate to arm that action; Disarm resets the gate. The action picks
 * both the phrase it needs and the gate method: mower actions are tested first, then catalog
 * zombies, then catalog plants. Every rejection returns 409 with mode validated_only and a status
 * that names the failed check.
 */
using System.Text.Json;
using PvZFusionConnector.Configuration;
using PvZFusionConnector.Runtime;

namespace PvZFusionConnector.Http;

public static class SunflowerArmHandler {
    public const string Confirmation = "ARMAR GIRASOL UNA VEZ";
    public const string CatalogConfirmation = "ARMAR PLANTA DE CATALOGO UNA VEZ";
    public const string ZombieCatalogConfirmation = "ARMAR ZOMBI DE CATALOGO UNA VEZ";
    public const string MowerConfirmation = "ARMAR PODADORAS UNA VEZ";

    public static HandlerResult Arm(ReadOnlySpan<byte> body, ExecutionGate gate, Func<GameReadinessSnapshot> readiness) {
        SunflowerArmRequest? request;
        try {
            // MaxDepth 2 limits how deeply the body may nest; deeper input throws a JsonException,
            // which is reported as invalid_json.
            using var document = JsonDocument.Parse(body.ToArray(), new JsonDocumentOptions {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 2
            });
            var properties = document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.EnumerateObject().ToArray()
                : Array.Empty<JsonProperty>();
            // JsonDocument keeps duplicate keys, so the distinct-name count is what rejects a
            // repeated key. A body with only action, with an extra key, or that is not an object
            // all fail as invalid_arm_contract.
            if (properties.Length != 2 ||
                properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != 2 ||
                properties.Any(p => p.Name is not "action" and not "confirmation")) {
                return Reject("invalid_arm_contract");
            }
            request = JsonSerializer.Deserialize<SunflowerArmRequest>(document.RootElement);
        } catch (JsonException) {
            return Reject("invalid_json");
        }
        if (request is null) {
            return Reject("confirmation_required");
        }
        bool zombieCatalog = ActionCatalog.IsArmedCatalogZombieAllowed(request.Action);
        bool plantCatalog = ActionCatalog.IsArmedCatalogPlantAllowed(request.Action);
        bool mowerCatalog = ActionCatalog.IsMowerAction(request.Action);
        // Mower actions accept only MowerConfirmation and catalog zombies only
        // ZombieCatalogConfirmation; plants accept either the sunflower phrase or the catalog
        // phrase. The zombie test comes before the plant test, so an action that both accept needs
        // the zombie phrase, and an action in no group is never confirmed.
        bool confirmed = mowerCatalog
            ? request.Confirmation == MowerConfirmation
            : zombieCatalog
                ? request.Confirmation == ZombieCatalogConfirmation
                : plantCatalog && (request.Confirmation == Confirmation || request.Confirmation == CatalogConfirmation);
        if (!confirmed) {
            return Reject("confirmation_required");
        }
        // Readiness is checked after the phrase, so a wrong phrase reports confirmation_required
        // even when the board is not ready.
        GameReadinessSnapshot snapshot = readiness();
        if (!snapshot.GameReady || !snapshot.SceneReady) {
            return Reject("board_not_ready");
        }
        bool armed = mowerCatalog
            ? gate.TryArmMower(request.Action!)
            : zombieCatalog
                ? gate.TryArmCatalogZombie(request.Action!)
                : gate.TryArmCatalogPlant(request.Action!);
        // The gate refusing the action is reported as arm_unavailable, which is separate from the
        // readiness failure above.
        if (!armed) {
            return Reject("arm_unavailable");
        }
        return new HandlerResult(200, new ArmResponse(
            true, mowerCatalog ? "armed_mower_test" : zombieCatalog ? "armed_catalog_zombie_test" : "armed_catalog_plant_test", "armed"));
    }

    /// <summary>
    /// Disarm always returns 200, whatever state the gate was in.
    /// </summary>
    public static HandlerResult Disarm(ExecutionGate gate) {
        gate.RestoreValidatedOnly();
        return new HandlerResult(200, new ArmResponse(true, "validated_only", "disarmed"));
    }

    private static HandlerResult Reject(string status) {
        return new HandlerResult(409, new ArmResponse(false, "validated_only", status));
    }
}
