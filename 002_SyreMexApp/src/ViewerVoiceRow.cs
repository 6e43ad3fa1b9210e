/*
 * Pairs a viewer handle with a voice and shows it @-prefixed.
 */
namespace SyreMex.App;

public sealed record ViewerVoiceRow(string Handle, string VoiceLabel, string VoiceId)
{
    public string DisplayHandle => "@" + Handle;
}
