/*
 * Immutable records describing an overlay's look, with optional splitting into parts (each given
 * as a count, orientation and per-line limit) and optional blinking.
 */
namespace SyreMex.App.Services;

/// <summary>
/// Record equality compares the Parts list by reference, so two designs whose lists hold equal
/// parts but are different list instances are not equal.
/// </summary>
public sealed record OverlayDesign(
    string Name,
    string BackgroundColor,
    int ItemsPerRow,
    double EntitySize,
    double GiftSize,
    double ItemGap,
    double EntityVerticalOffset = 0,
    double GiftVerticalOffset = 0,
    bool SplitEnabled = false,
    int FirstPartAssignmentCount = 1,
    double CardWidthAdjustment = 0,
    double CardHeightAdjustment = 0,
    bool TransparentBackground = false,
    int PartCount = 2,
    List<OverlayPartDesign>? Parts = null,
    bool BlinkEnabled = false,
    double BlinkSeconds = 1.0);

/// <summary>
/// Two parts with the same Count, Orientation and PerLine compare equal.
/// </summary>
public sealed record OverlayPartDesign(int Count, string Orientation, int PerLine = 7);
