using UnityEngine;
using Sony.NP;

/// <summary>
/// Holds one user's parental-control data; the fields stay null until SetParentalData runs.
/// </summary>
public class PS4ParentalInfo {
    // Nullable. will not equal 0, if the response is received
    public int? Age;
    // True if chat is restricted for the user. Also has setters to update user status
    public bool? ChatRestriction;
    // True if User Generated Content is restricted. Also has setters to update user status
    public bool? UGCRestriction;
    public bool ParentalDataReceived;


    private bool shouldSowChatRestrictionMsgDialog = true;

    /// <summary>
    /// UserID is not stored; the instance is not tied to the user after construction.
    /// </summary>
    public PS4ParentalInfo(int UserID) {
        ParentalDataReceived = false;
    }

    public void SetParentalData(NpUtils.GetParentalControlInfoResponse response) {
        this.Age = response.Age;
        this.ChatRestriction = response.ChatRestriction;
        this.UGCRestriction = response.UGCRestriction;
        ParentalDataReceived = true;

        // Throws if the response left ChatRestriction null, since Value is read unguarded.
        if (ChatRestriction.Value) {
            MetaGameSingleton<MetaGame>.instance.chatEnabled = false;
            if(shouldSowChatRestrictionMsgDialog)
                Sony.PS4.Dialog.Common.ShowSystemMessage(Sony.PS4.Dialog.Common.SystemMessageType.PSN_CHAT_RESTRICTION, 0);

        }
        // Cleared on every call, restricted or not, so the system notice can show only on the
        // first response.
        shouldSowChatRestrictionMsgDialog = false;
    }
}
