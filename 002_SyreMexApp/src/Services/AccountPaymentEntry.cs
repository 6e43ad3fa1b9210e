/*
 * An immutable record of one payment: its USD and PEN cent amounts, exchange rate and access
 * window.
 */
namespace SyreMex.App.Services;

public sealed record AccountPaymentEntry(
    string PaymentReference,
    int AmountUsdCents,
    int AmountPenCents,
    double ExchangeRatePenPerUsd,
    DateTimeOffset PaidAt,
    DateTimeOffset AccessFrom,
    DateTimeOffset AccessUntil,
    DateTimeOffset CreatedAt);
