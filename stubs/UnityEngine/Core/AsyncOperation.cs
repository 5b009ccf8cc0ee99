// Stand-in for the Unity engine: UnityEngine.AsyncOperation (a scene or asset load in progress).
using System;

namespace UnityEngine
{
	public class AsyncOperation : YieldInstruction
	{
		bool m_IsDone;
		Action<AsyncOperation> m_Completed;

		public bool isDone => m_IsDone;
		public float progress { get; internal set; }
		public bool allowSceneActivation { get; set; } = true;

		internal void Finish()
		{
			progress = 1f;
			m_IsDone = true;
			m_Completed?.Invoke(this);
			m_Completed = null;
		}
	}
}
