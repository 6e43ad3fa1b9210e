/*
 * Pairs an enabled flag with a speech template; Normalize keeps the flag and trims the template,
 * or takes the fallback's template when it is blank.
 */
using System;

namespace SyreMex.App.Services;

public sealed record TtsEventRule(bool Enabled, string Template)
{
    public TtsEventRule Normalize(TtsEventRule fallback) =>
        new(Enabled, string.IsNullOrWhiteSpace(Template) ? fallback.Template : Template.Trim());
}
