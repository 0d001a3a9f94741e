/*
 * One deadline row from the search. ScadenzeGrid shows it and derives the still-due amount from
 * its two amounts.
 */
namespace TapPresenza.Models;

public sealed record FirmaListItem(
    string RagioneSociale1,
    decimal ImportoPagatoPrevisionale,
    decimal ImportoScadenzaPrevisionale,
    string CausaleScadenzaPrevisionale,
    int IdScadenzaPrevisionale,
    DateTime? DataScadenzaPrevisionale);
