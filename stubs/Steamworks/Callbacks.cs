// Stand-in for Steamworks.NET's Callback<T> and CallResult<T>: handlers registered here are run by
// SteamAPI.RunCallbacks when a result or broadcast for them has been queued.
using System.Collections.Generic;

namespace Steamworks
{
	public class Callback<T>
	{
		public delegate void DispatchDelegate(T param);

		/// <summary>
		/// Each created callback stays here for the run; Steamworks.NET's Callback can be
		/// unregistered or disposed, but this stub offers no way to remove one.
		/// </summary>
		private static readonly List<Callback<T>> registered = new List<Callback<T>>();
		private readonly DispatchDelegate handler;

		private Callback(DispatchDelegate handler)
		{
			this.handler = handler;
		}

		public static Callback<T> Create(DispatchDelegate func)
		{
			Callback<T> callback = new Callback<T>(func);
			registered.Add(callback);
			return callback;
		}

		internal static void Dispatch(T data)
		{
			foreach (Callback<T> callback in registered.ToArray())
				callback.handler(data);
		}
	}

	public class CallResult<T>
	{
		public delegate void APIDispatchDelegate(T param, bool bIOFailure);

		private static readonly List<CallResult<T>> waiting = new List<CallResult<T>>();
		private APIDispatchDelegate handler;
		private SteamAPICall_t call;

		public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
		{
			if (func != null)
				handler = func;
			call = hAPICall;
			if (!waiting.Contains(this))
				waiting.Add(this);
		}

		public void Cancel()
		{
			waiting.Remove(this);
		}

		internal static void Dispatch(SteamAPICall_t handle, T result, bool ioFailure)
		{
			foreach (CallResult<T> callResult in waiting.ToArray())
			{
				if (callResult.call.m_SteamAPICall != handle.m_SteamAPICall)
					continue;
				waiting.Remove(callResult);
				callResult.handler?.Invoke(result, ioFailure);
			}
		}
	}
}
