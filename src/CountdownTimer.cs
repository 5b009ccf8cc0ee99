using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Counts down the start of a multiplayer match on the countdown panel, in whole seconds of game
/// frames (20 a second), until the frame the host set for the end of the countdown.
/// </summary>
public class CountdownTimer : MonoBehaviour
{
	const float framesPerSecond = GameLogic.serverFPS;

	internal bool isActive;
	/// <summary>
	/// Set when the host's message with the end frame arrived.
	/// </summary>
	internal bool canStartCountDownMessageSent;

	GameObject panel;

	internal void BeginCountDown(GameObject countDownPanel)
	{
		panel = countDownPanel;
		isActive = true;
		panel.SetActive(true);
		StartCoroutine(CountDown());
	}

	IEnumerator CountDown()
	{
		GameLogic logic = MonoBehaviourSingleton<GameLogic>.instance;
		while (Multiplayer.instance.IsMultiplayerGame && !canStartCountDownMessageSent)
		{
			yield return null;
		}
		Text text = panel.GetComponentInChildren<Text>();
		while (logic.frameCount < logic.endCountDownFrame)
		{
			if (text)
			{
				text.text = Mathf.CeilToInt((logic.endCountDownFrame - logic.frameCount) / framesPerSecond).ToString();
			}
			yield return null;
		}
		logic.countDownProecessEnded = true;
		StopCountDownRoutine();
	}

	internal void StopCountDownRoutine()
	{
		StopAllCoroutines();
		isActive = false;
		if (panel)
		{
			panel.SetActive(false);
		}
	}
}
