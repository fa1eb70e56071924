/*
 * Describes a testing program's state as JSON-serialisable classes: milestones, a community offer,
 * a cash-out and the snapshot that holds them. It also provides helpers that read the snapshot and
 * turn a status code into display text.
 */
using System;
using System.Linq;

namespace TickTerminalBench;

[Serializable]
public sealed class TestingMilestone
{
    public string id,name,description,rewardLc,status,contentKey,feedbackUrl;
    public int sortOrder;
    public bool isRequired;
    public long completedAt;
    /// <summary>
    /// Both APPROVED and COMPLETED count as done; any other status, including null, does not.
    /// </summary>
    public bool Completed => status=="APPROVED"||status=="COMPLETED";
}

[Serializable]
public sealed class TestingOffer
{
    public string id,baseTestingLc,offeredTotalLc,targetLicenseType,status;
    public long expiresAt;
}

[Serializable]
public sealed class TestingCashout
{
    public string id,amountLc,amountUsd,status;
    public long requestedAt,paidAt;
}

[Serializable]
public sealed class TestingSnapshot
{
    public string id,status,earnedTestingLc,pendingTestingLc,availableLc,maxTestingLc;
    /// <summary>
    /// Both snake_case and camelCase fields are declared because JsonUtility fills only fields
    /// whose names match the JSON keys exactly, so whichever spelling the payload uses gets stored.
    /// </summary>
    public string next_action_label,nextActionLabel;
    public long startedAt,expiresAt;
    public TestingMilestone[] milestones;
    public TestingOffer communityOffer;
    public TestingCashout cashout;
    public string[] allowed_actions,allowedActions;

    /// <summary>
    /// Needs a non-empty id; any status other than NOT_ENROLLED, including null, then counts as
    /// enrolled.
    /// </summary>
    public bool Enrolled => !string.IsNullOrEmpty(id)&&status!="NOT_ENROLLED";
    /// <summary>
    /// Reads the snake_case list when it is non-null, otherwise the camelCase one. If both are
    /// null, every action is refused.
    /// </summary>
    public bool Allows(string action)=>(allowed_actions??allowedActions??Array.Empty<string>()).Contains(action);
    /// <summary>
    /// A null milestone array counts as zero completed.
    /// </summary>
    public int Completed => (milestones??Array.Empty<TestingMilestone>()).Count(m=>m.Completed);

    /// <summary>
    /// Unknown codes come back unchanged and null becomes "Unknown status". REJECTED and CASHED_OUT
    /// share one label.
    /// </summary>
    public static string StatusLabel(string state)
    {
        switch(state)
        {
            case "APPROVED":return"Ready to Start";
            case "ACTIVE":return"Testing in Progress";
            case "COMPLETED":return"Testing Completed";
            case "QUALIFIED":return"Final Review Completed";
            case "CASHOUT_REQUESTED":return"Cash-out Requested";
            case "CASHED_OUT":return"Program Completed";
            case "COMMUNITY_OFFERED":return"Trader Offer Available";
            case "COMMUNITY_ACCEPTED":return"Offer Accepted";
            case "CONVERTED":return"Lynx Member";
            case "EXPIRED":return"Access Expired";
            case "REJECTED":return"Program Completed";
            case "CANCELLED":return"Program Closed";
            default:return state??"Unknown status";
        }
    }
}
