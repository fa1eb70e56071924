/*
 * Unit tests for the parsers over the server's JSON: ProfitDaysSnapshot gates and labels,
 * TradingContractPresentation.Cards ordering and joining, and AccountOverview.Parse. Json turns
 * every single quote into a double quote before parsing, so fixtures can be written without
 * escaping, but none can hold a literal apostrophe.
 */
using System.Text.Json;
using Lynx.Shared;
using Xunit;

namespace Lynx.Tests.Shared;

/// <summary>The parsers and rules over the server's JSON: Profit Days gates, contract cards, account overview.</summary>
public sealed class PresentationTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text.Replace('\'', '"')).RootElement;

    /// <summary>
    /// This definition is available at terms version 2, so every snapshot below is built against
    /// version 2.
    /// </summary>
    private const string Definition = "{'definitionId':'profit-days','isAvailable':true,'termsVersion':2,'profitDays':{'executionAuthority':'SERVER_SIMULATION','monetaryEligible':false}}";

    /// <summary>
    /// The contract is tc_1 with the given status and allowed operations. The attempt JSON is
    /// passed in whole, with "null" meaning no attempt.
    /// </summary>
    private static ProfitDaysSnapshot Snapshot(string attempt, string status = "ACTIVE", string operations = "'OPEN_MARKET','CLOSE_MARKET','FINISH'") =>
        new(Json($"{{'definitionId':'profit-days','contractId':'tc_1','status':'{status}','termsVersion':2,'allowedOperations':[{operations}]}}"), Json(Definition), Json(attempt));

    [Fact]
    public void Profit_days_gates_follow_the_attempt_state()
    {
        // With no attempt and an AVAILABLE contract, activation is the only gate that opens.
        var offered = Snapshot("null", "AVAILABLE");
        Assert.True(offered.CanActivate);
        Assert.False(offered.CanTrade || offered.CanFinish);
        Assert.Equal("⚡ Начать Profit Days", offered.PrimaryLabel);

        var open = Snapshot("{'attemptId':'a1','contractId':'tc_1','termsVersion':2,'revision':3,'status':'ACTIVE','position':{'positionId':'p1'}}", operations: "'CLOSE_MARKET','FINISH'");
        Assert.True(open.CanTrade && open.CanFinish && !open.CanActivate);
        // The attempt has an open position and allows only OPEN_MARKET, so CanTrade is false.
        Assert.False(Snapshot("{'attemptId':'a1','contractId':'tc_1','termsVersion':2,'revision':3,'status':'ACTIVE','position':{'positionId':'p1'}}", operations: "'OPEN_MARKET'").CanTrade);

        // A final result that is still waiting on funding counts as pending funding, not as a
        // final result, and the attempt cannot be finished.
        var funding = Snapshot("{'attemptId':'a1','contractId':'tc_1','termsVersion':2,'revision':4,'status':'COMPLETED','fundingStatus':'PENDING','finalResult':{'attemptId':'a1','resultId':'r1','status':'COMPLETED'}}");
        Assert.True(funding.PendingFunding);
        Assert.False(funding.HasFinalResult || funding.CanFinish);
        Assert.Equal("Ожидается funding", funding.PrimaryLabel);

        // With settlement FINALIZED the result is final. The balance "-12.50" is shown without its
        // trailing zero, as "-12.5 USDT".
        var final = Snapshot("{'attemptId':'a1','contractId':'tc_1','termsVersion':2,'revision':5,'status':'COMPLETED','settlement':{'state':'FINALIZED'},'finalResult':{'attemptId':'a1','resultId':'r1','status':'COMPLETED','tradingBalance':'-12.50'}}", "COMPLETED");
        Assert.True(final.HasFinalResult);
        Assert.Equal("-12.5 USDT", final.Balance);

        // An attempt whose contractId differs from the contract's is refused. So is a final result
        // naming a different attempt.
        Assert.Throws<InvalidDataException>(() => Snapshot("{'attemptId':'a1','contractId':'tc_2','termsVersion':2}"));
        Assert.Throws<InvalidDataException>(() => Snapshot("{'attemptId':'a1','contractId':'tc_1','termsVersion':2,'finalResult':{'attemptId':'other','resultId':'r1'}}"));
    }

    [Fact]
    public void Contract_cards_join_definitions_with_instances()
    {
        // The definitions arrive in the order capital, profit-days, personal. The expected card
        // order below is personal, profit-days, capital.
        var cards = TradingContractPresentation.Cards(
            Json("{'definitions':[{'definitionId':'capital','isAvailable':false,'termsVersion':1,'contractType':'CAPITAL','name':'Capital','riskPolicy':{}}," +
                 "{'definitionId':'profit-days','isAvailable':false,'termsVersion':1,'contractType':'PROFIT_DAYS','name':'Profit Days','riskPolicy':{'durationSeconds':86400}}," +
                 "{'definitionId':'personal','isAvailable':true,'termsVersion':1,'contractType':'PERSONAL','name':'Personal','riskPolicy':{}}]}"),
            Json("{'contracts':[{'definitionId':'profit-days','contractId':'tc_pd','status':'AVAILABLE','termsVersion':1,'allowedActions':['ACTIVATE','CONTINUE'],'allowedOperations':[]," +
                 "'terms':{'contractType':'PROFIT_DAYS','name':'Profit Days','termsVersion':1,'riskPolicy':{'virtualStartingBalance':'1000','durationSeconds':86400}}}," +
                 "{'definitionId':'personal','contractId':'tc_p','status':'ACTIVE','startedAt':0,'allowedActions':[],'terms':{'contractType':'PERSONAL','name':'Personal','termsVersion':1,'riskPolicy':{}}}]}"));
        Assert.Equal(["personal", "profit-days", "capital"], cards.Select(c => c.Id));
        Assert.Equal(("ACTIVE", "tc_p"), (cards[0].Status, cards[0].ContractId));
        // ACTIVATE from the instance counts only while the definition is available.
        Assert.False(cards[1].CanActivate);
        // CONTINUE still counts while the definition is unavailable.
        Assert.True(cards[1].CanContinue);
        // A definition with no instance becomes a NOT_AVAILABLE card with an empty contract id.
        Assert.Equal(("NOT_AVAILABLE", ""), (cards[2].Status, cards[2].ContractId));
    }

    [Fact]
    public void Account_overview_parses_the_billing_reply()
    {
        // The expected strings drop trailing zeros, so "67.1250" is shown as 67.125 and "7.0" as
        // 7.
        var founding = AccountOverview.Parse(Json("{'lynxCoins':'67.1250','member':{'membershipStatus':'FOUNDING_MEMBER','subscriptionCoins':'22','referralCoins':'10','trackCap':'50','referred':18,'lifetimeAt':0,'subscriptionStatus':'SUBSCRIPTION_ACTIVE'}," +
                                                  "'founding':{'tradingPoints':80,'lifetimeAt':5,'trackCoins':{'TRADING':'7.0'},'badges':['Founding Tester',1]},'subscription':{'currentPeriodEnd':1700000000}}"));
        Assert.True(founding.Loaded && founding.IsFounding && founding.SubscriptionActive);
        Assert.Equal(("67.125", "7", 80, 18, 5L), (founding.Coins, founding.TradingCoins, founding.TradingPoints, founding.Referred, founding.LifetimeAt));
        // The badges array also holds the number 1, but only the string badge appears in the
        // result.
        Assert.Equal("Founding Tester", founding.Badges);
        Assert.Equal(44, founding.SubscriptionProgress);

        // The second argument's planId and a boolean allowed of true make the account founding,
        // even though its membership status is LYNX_MEMBER.
        var licensed = AccountOverview.Parse(Json("{'member':{'membershipStatus':'LYNX_MEMBER'}}"), Json("{'planId':'admin-founding','allowed':true}"));
        Assert.True(licensed.IsFounding);
        // Here allowed is the string 'true' rather than a boolean, and membership is GUEST. The
        // overview is neither loaded nor a member, and its progress label is a dash.
        var unknown = AccountOverview.Parse(Json("{'member':{'membershipStatus':'GUEST'}}"), Json("{'planId':'admin-founding','allowed':'true'}"));
        Assert.False(unknown.Loaded || unknown.IsMember);
        Assert.Equal("—", unknown.ProgressLabel);
    }
}
