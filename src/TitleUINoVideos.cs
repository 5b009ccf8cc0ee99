using UnityEngine;

/// <summary>
/// The title scene that is loaded after the fonts change: it plays no videos and lets the main
/// menu come up at once.
/// </summary>
public class TitleUINoVideos : MonoBehaviourSingleton<TitleUINoVideos>
{
	protected override void OnAwake()
	{
		TitleUI.TitleUIEnded = true;
	}
}
