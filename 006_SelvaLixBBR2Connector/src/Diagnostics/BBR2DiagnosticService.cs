/*
 * Exposes diagnostics for the attached game process as anonymous objects that each carry an ok
 * flag. Every public method attaches again through the process service and, if no context comes
 * back, returns the attach status and message unchanged. Incoming address text goes through
 * TryParseAddress, while outgoing addresses are written as 0x-prefixed uppercase hex. Reads, scans
 * and pointer walks go to the context's memory, the scanner and the pointer resolver, and their
 * failures become status strings.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using SelvaLix.BBR2Connector.Memory;

namespace SelvaLix.BBR2Connector.Diagnostics;

public sealed class BBR2DiagnosticService(BBR2ProcessService processes)
{
    /// <summary>
    /// One scanner instance is created per service and reused by every Scan call.
    /// </summary>
    private readonly BBR2PatternScanner _scanner = new();

    public object ProcessInfo()
    {
        BBR2AttachResult attach = processes.Attach();
        BBR2ProcessContext? context = attach.Context;
        // A null Profile still gives ok true, with profile serialized as null.
        return context is null
            ? new { ok = false, status = attach.Status, message = attach.Message }
            : new
            {
                ok = true,
                pid = context.ProcessId,
                architecture = context.Architecture,
                module = context.MainModule.Name,
                base_address = $"0x{context.MainModule.BaseAddress.ToInt64():X}",
                module_size = context.MainModule.Size,
                game_version = context.FileVersion,
                game_sha256 = context.Sha256,
                profile = context.Profile?.ProfileVersion
            };
    }

    public object Modules()
    {
        BBR2AttachResult attach = processes.Attach();
        if (attach.Context is null)
        {
            return new { ok = false, status = attach.Status, message = attach.Message };
        }

        // Base addresses become hex strings, while Size passes through as a number.
        var modules = BBR2ModuleResolver.Enumerate(attach.Context.Process)
            .Select(module => new { module.Name, base_address = $"0x{module.BaseAddress.ToInt64():X}", module.Size });
        return new { ok = true, modules };
    }

    public object Read(DiagnosticReadRequest request)
    {
        BBR2AttachResult attach = processes.Attach();
        if (attach.Context is null)
        {
            return new { ok = false, status = attach.Status, message = attach.Message };
        }

        if (!TryParseAddress(request.Address, out nint address))
        {
            return new { ok = false, status = "invalid_address" };
        }

        try
        {
            // The echoed address is the caller's original text, not the parsed value. An
            // ArgumentOutOfRangeException raised by the read is returned as invalid_type instead
            // of propagating.
            return attach.Context.Memory.TryReadNumber(address, request.ValueType, out double value)
                ? new { ok = true, address = request.Address, request.ValueType, value }
                : new { ok = false, status = "read_failed" };
        }
        catch (ArgumentOutOfRangeException ex)
        {
            return new { ok = false, status = "invalid_type", message = ex.Message };
        }
    }

    public object Scan(DiagnosticAobRequest request)
    {
        BBR2AttachResult attach = processes.Attach();
        if (attach.Context is null)
        {
            return new { ok = false, status = attach.Status, message = attach.Message };
        }

        try
        {
            // Only the main module is scanned, and a FormatException thrown by the scan becomes
            // invalid_pattern.
            string[] matches = _scanner.ScanModule(attach.Context.Memory, attach.Context.MainModule, request.Pattern, 32)
                .Select(address => $"0x{address.ToInt64():X}")
                .ToArray();
            return new { ok = true, count = matches.Length, matches };
        }
        catch (FormatException ex)
        {
            return new { ok = false, status = "invalid_pattern", message = ex.Message };
        }
    }

    public object ResolvePointer(DiagnosticPointerRequest request)
    {
        BBR2AttachResult attach = processes.Attach();
        if (attach.Context is null)
        {
            return new { ok = false, status = attach.Status, message = attach.Message };
        }

        if (!TryParseAddress(request.BaseAddress, out nint baseAddress))
        {
            return new { ok = false, status = "invalid_address" };
        }

        // Offsets go to the resolver unchanged, and a failure at any step of the chain gives the
        // same pointer_not_resolved status.
        return BBR2PointerResolver.TryResolve(attach.Context.Memory, baseAddress, request.Offsets, out nint resolved)
            ? new { ok = true, address = $"0x{resolved.ToInt64():X}" }
            : new { ok = false, status = "pointer_not_resolved" };
    }

    /// <summary>
    /// Accepts hex with or without 0x. For example, " 0x1A2B " trims and strips to "1A2B" and
    /// parses to 6699. Zero, non-hex text and values with the top bit set, which parse as negative
    /// longs, are rejected.
    /// </summary>
    private static bool TryParseAddress(string text, out nint address)
    {
        address = 0;
        // Every 0x occurrence is removed, not just a leading one, ignoring case.
        string trimmed = text.Trim().Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase);
        bool parsed = long.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
            && value > 0;
        if (!parsed)
        {
            return false;
        }

        address = (nint)value;
        return true;
    }
}

public sealed record DiagnosticReadRequest(
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("value_type")] string ValueType);

public sealed record DiagnosticAobRequest([property: JsonPropertyName("pattern")] string Pattern);

public sealed record DiagnosticPointerRequest(
    [property: JsonPropertyName("base_address")] string BaseAddress,
    [property: JsonPropertyName("offsets")] IReadOnlyList<long> Offsets);
