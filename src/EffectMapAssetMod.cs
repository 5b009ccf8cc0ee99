/*
 * Editable container for an effect map byte array that copies data in from a game EffectMapAsset
 * and out into a new one, always into a freshly allocated array.
 */
using System;
using UnityEngine;

public class EffectMapAssetMod : ScriptableObject
{
    public byte[] effectMap;

    public EffectMapAssetMod()
    {
    }

    public void CopyFrom(EffectMapAsset source)
    {
        // A new array of equal length receives the bytes, so later edits here never reach the
        // source asset.
        this.effectMap = new byte[source.effectMap.Length];
        source.effectMap.CopyTo(this.effectMap, 0);
    }

    public EffectMapAsset CloneToGame()
    {
        // The returned asset owns its own byte copy, independent of this object.
        EffectMapAsset dest = ScriptableObject.CreateInstance<EffectMapAsset>();
        dest.effectMap = new byte[this.effectMap.Length];
        this.effectMap.CopyTo(dest.effectMap, 0);

        return dest;
    }

}
