/*
 * Wraps an asset that is either already in hand or still loading through an AssetBundleRequest.
 * Loaded turns true once either holds. Asset copies the request's result, cast to T, on its first
 * read after completion and returns null until then, so Loaded can be true while Asset stays null.
 */
using UnityEngine;

internal class AsyncAsset<T> where T : Object
{
    private T asset;
    private AssetBundleRequest loadRequest;

    internal AsyncAsset(T asset)
    {
        this.asset = asset;
    }

    internal AsyncAsset(AssetBundleRequest loadRequest)
    {
        this.loadRequest = loadRequest;
    }

    internal bool Loaded
    {
        get
        {
            if (asset == null && loadRequest == null)
            {
                return false;
            }

            return asset != null ? true : loadRequest.isDone;
        }
    }

    internal T Asset
    {
        get
        {
            if (asset == null && loadRequest != null && loadRequest.isDone)
            {
                asset = loadRequest.asset as T;
            }

            return asset;
        }
    }
}
