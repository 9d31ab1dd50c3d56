namespace TelvoBex.Application.Receipts;

/// <summary>Kategoria dhe fazat e plotësimit — Dok 0.30§5–6. Id-të janë fikse; tekstet riemërtohen vetëm në regjistër.</summary>
public sealed record ReceiptTemplateInfo(string Id, string Title, string Description, string Annex, string Phase);
