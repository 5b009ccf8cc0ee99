/*
 * Plays the mission intro card. ClientStart fills the title and an optional date from localization
 * keys built from the current mission name, then stops cursor updates. It starts the "Start"
 * animation at once unless another player is connected. In that case ClientUpdate waits until the
 * game logic's frame count reaches 6 before starting it. ClientUpdate then re-enables InGameUI
 * updates once the animator leaves the starting state and hides the card after that state passes
 * one full play.
 */
using UnityEngine;
using UnityEngine.UI;

public class IngameIntroUI : MonoBehaviourSingleton<IngameIntroUI>
{
    public GameObject panel;
    public Text title;
    public Text date;
    public Animator panelAnimator;
    internal bool isActive;
    int startingAnimState;
    Image backgroundImage;
    bool animationStarted;

    public float GetAlphaState()
    {
        return backgroundImage.color.a;
    }

    internal void ClientStart()
    {
        animationStarted = false;
        backgroundImage = GetComponent<Image>();
        title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(MetaGameSingleton<MetaGame>.instance.currentMission.ToString() + "_InGameTitle");
        string missionDateKey = MetaGameSingleton<MetaGame>.instance.currentMission.ToString() + "_InGameDate";
        // The date key is optional. Missions without one get an empty date line.
        if (MonoBehaviourSingleton<Localization>.instance.ContainsKey(missionDateKey))
        {
            date.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missionDateKey);
        }
        else
        {
            date.text = string.Empty;
        }

        isActive = true;
        MetaGameSingleton<InGameUI>.instance.DisableCursorUpdate();

        if (!Multiplayer.instance.IsAnotherPlayerConnected)
        {
            StartAnimation();
        }
    }

    private void StartAnimation()
    {
        // The guard lets both ClientStart and every ClientUpdate call this while the animation
        // starts only once.
        if (animationStarted)
        {
            return;
        }
        animationStarted = true;
        panelAnimator.Play("Start");
        gameObject.SetActive(true);
        AnimatorStateInfo info = panelAnimator.GetCurrentAnimatorStateInfo(0);
        // The state hash is recorded right after Play so a later change of state can be detected.
        startingAnimState = info.fullPathHash;
    }

    internal void ClientUpdate()
    {
        if (!isActive)
        {
            return;
        }

        if(Multiplayer.instance.IsAnotherPlayerConnected && MonoBehaviourSingleton<GameLogic>.instance.frameCount < 6)
        {
            return;
        }

        StartAnimation();
        AnimatorStateInfo info = panelAnimator.GetCurrentAnimatorStateInfo(0);

        if (info.fullPathHash != startingAnimState)
        {
            MetaGameSingleton<InGameUI>.instance.isUpdateDisabled = false;
        }

        // normalizedTime is read from whichever state is current. A value above 1 means that state
        // has played through at least once.
        if (info.normalizedTime > 1)
        {
            gameObject.SetActive(false);
            isActive = false;
        }
    }
}
