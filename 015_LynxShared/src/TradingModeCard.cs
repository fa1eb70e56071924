/*
 * Holds one trading mode card whose fields sit in private backing fields, so a card already shown
 * can be refreshed in place rather than replaced. Id and IsComingSoon are fixed at initialisation.
 * Every other presentation field can later be overwritten from another card through
 * UpdatePresentation, which sends each change through the base Set helper with its property name.
 * Selected is the only state callers set directly.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Cryptography;

namespace Lynx.Shared;

public sealed class TradingModeCard : Observable
{
    /// <summary>
    /// These four are optional at initialisation and default to "", 0, false and false; the
    /// remaining text fields are required.
    /// </summary>
    public string ContractId { get => this.cardContractId; init => this.cardContractId = value; }
    public long TermsVersion { get => this.cardTermsVersion; init => this.cardTermsVersion = value; }
    public bool CanActivate { get => this.cardCanActivate; init => this.cardCanActivate = value; }
    public bool CanContinue { get => this.cardCanContinue; init => this.cardCanContinue = value; }
    public required string Id { get; init; }
    public bool IsComingSoon { get; init; }
    private string cardContractId="";
    private string cardName=""; public required string Name { get => this.cardName; init => this.cardName=value; }
    private string cardStatus=""; public required string Status { get => this.cardStatus; init => this.cardStatus=value; }
    private string cardSummary=""; public required string Summary { get => this.cardSummary; init => this.cardSummary=value; }
    private string cardHighlights=""; public required string Highlights { get => this.cardHighlights; init => this.cardHighlights=value; }
    private string cardSource=""; public required string Source { get => this.cardSource; init => this.cardSource=value; }
    private string cardConditions=""; public required string Conditions { get => this.cardConditions; init => this.cardConditions=value; }
    private string cardNextStep=""; public required string NextStep { get => this.cardNextStep; init => this.cardNextStep=value; }
    private long cardTermsVersion;
    private bool cardCanActivate;
    private bool cardCanContinue;

    /// <summary>Updates an already-selected card without replacing its stable collection identity.</summary>
    public void UpdatePresentation(TradingModeCard incoming)
    {
        // Only a card with the same Id is accepted; any other Id throws and leaves this card
        // unchanged.
        if (incoming.Id != Id) throw new InvalidOperationException("Cannot replace a trading card identity.");
        Set(ref cardContractId, incoming.ContractId, nameof(ContractId));
        Set(ref cardTermsVersion, incoming.TermsVersion, nameof(TermsVersion));
        Set(ref cardCanActivate, incoming.CanActivate, nameof(CanActivate));
        Set(ref cardCanContinue, incoming.CanContinue, nameof(CanContinue));
        // IsComingSoon and Selected are not copied, so a refresh keeps the user's current
        // selection.
        Set(ref cardName, incoming.Name, nameof(Name));
        Set(ref cardStatus, incoming.Status, nameof(Status));
        Set(ref cardSummary, incoming.Summary, nameof(Summary));
        Set(ref cardHighlights, incoming.Highlights, nameof(Highlights));
        Set(ref cardSource, incoming.Source, nameof(Source));
        Set(ref cardConditions, incoming.Conditions, nameof(Conditions));
        Set(ref cardNextStep, incoming.NextStep, nameof(NextStep));
    }
    /// <summary>
    /// Exact, case-sensitive match; "Personal" with a capital letter is not personal.
    /// </summary>
    public bool Personal => Id == "personal";
    private bool selected;
    public bool Selected { get => selected; set => Set(ref selected, value); }
}
