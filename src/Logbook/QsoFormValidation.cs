/*
 * Pairs a logbook entry with the validation error messages found for it.
 */
namespace qrvCAT.Logbook;
public sealed record QsoFormValidation(
    QsoEntry Entry,
    IReadOnlyList<string> Errors);
