/*
 * Lists the terrain kinds as an enum and keeps one tuning record per kind, covering track damping,
 * noise, colour, movement flags and sinking, in named asset fields. After deserialization these
 * records are gathered into an array indexed by the enum value. Extension predicates sort kinds
 * into water, ocean, deep, shallow, sailable and light-density groups. A separate effect table
 * finds a prefab by effect group name and terrain kind, using the same enum values as list
 * indices.
 */
using System;
using UnityEngine;

public class SurfaceTypes : ScriptableObject, ISerializationCallbackReceiver {

	/// <summary>
	/// Values double as indices into surfaceTypes and effectPrefabs, and COUNT sizes both, so any
	/// new kind goes before COUNT and needs a field plus an assignment in OnAfterDeserialize.
	/// </summary>
	public enum TerrainType {
		// ground
		Field,						//  0
		WheatField,
		LightVegetation,
		DenseVegetation,
		DirtRoad,					//  4
		SolidRoad,
		Mud,
		Snow,
		Ford,						//  8
		Bridge,
		DestroyedVegetation,
		Riverbed,
		LightRuin,					// 12
		DenseRuin,
		RestrictingRuin,
		InfantryOnlyField,
		ShallowMud,					// 16
		Ice,
		MudWithLightVegetation,
		ShallowMudWithLightVegetation,
		InfantryOnlyFord,			// 20
		Swamp,
		SwampWithLightVegetation,
		InfantryOnlyLightVegetation,
		FordWithLightVegetation,	// 24
		RoughTerrain,
		DeepSand,
		// ocean
		OceanFord,
		OceanDeepWater,
		OceanInfantryOnlyFord,		// 29
		SailableFord,
		SailableDeepWater,
		SailableOceanFord,
		SailableOceanDeepWater,
		COUNT,						// 34
	}

	[Serializable]
	public class SurfaceType {
		public string						name;
		
		/// <summary>
		/// Damping and noise strength are limited to 0 to 1 in the Inspector; noise tiling may
		/// reach 5.
		/// </summary>
		[RangeAttribute( 0, 1 )]
		public float						trackDampingDiffuse	= 1.0f;
		[RangeAttribute(0, 1)]
		public float						trackDampingNormal	= 1.0f;

		[RangeAttribute(0, 1)]
		public float						noiseStrength		= 0.1f;
		[RangeAttribute(0, 5)]
		public float						noiseTiling			= 1;

		public Color32						color;
		public BlockMap.EBlockFlag			movementFlags;
		public TerrainType					terrain;

		// vehicle sinking
		public UnitState.SinkState			sinkMode;

		[Range(-3, 0)]
		public float						vehicleSinkEntryLevel;

		[Range(-3, 0)]
		public float						vehicleSinkLevel;

		public float						vehicleImmerseTime;
		public float						vehicleSinkTime;
		public float						vehicleMaxSinkPerFrame		= 0.1f;

		[Range(-15, 0)]
		public float						vehicleStuckLevel;

		// infantry sinking
		[Range(-3, 0)]
		public float						infantrySinkEntryLevel;
		[Range(-3, 0)]
		public float						infantrySinkLevel;
		public float						infantrySinkTime;
		public float						infantryMaxSinkPerFrame		= 0.1f;
	};

	/// <summary>
	/// Not serialized itself; rebuilt on every deserialization from the named fields, so it is
	/// empty until the asset has been loaded once.
	/// </summary>
	[NonSerialized]
	public SurfaceType[]		surfaceTypes;

	public SurfaceType			field;
	public SurfaceType			wheatField;
	public SurfaceType			lightVegetation;
	public SurfaceType			denseVegetation;
	public SurfaceType			dirtRoad;
	public SurfaceType			solidRoad;
	public SurfaceType			mud;
	public SurfaceType			snow;
	public SurfaceType			ford;
	public SurfaceType			bridge;
	public SurfaceType			destroyedVegetation;
	public SurfaceType			riverbed;
	public SurfaceType			lightRuin;
	public SurfaceType			denseRuin;
	public SurfaceType			restrictingRuin;

	public SurfaceType			infantryOnlyField;
	public SurfaceType			shallowMud;
	public SurfaceType			ice;
	public SurfaceType			mudWithLightVegetation;
	public SurfaceType			shallowMudWithLightVegetation;
	public SurfaceType			infantryOnlyFord;

	public SurfaceType			swamp;
	public SurfaceType			swampWithLightVegetation;
	public SurfaceType			infantryOnlyLightVegetation;
	public SurfaceType			fordWithLightVegetation;

	public SurfaceType			roughTerrain;
	public SurfaceType			deepSand;

	public SurfaceType			oceanFord;
	public SurfaceType			oceanDeepWater;
	public SurfaceType			oceanInfantryOnlyFord;

	public SurfaceType			sailableFord;
	public SurfaceType			sailableDeepWater;
	public SurfaceType			sailableOceanFord;
	public SurfaceType			sailableOceanDeepWater;

	/// <summary>
	/// Reached through MetaGame, so it resolves only after MetaGame.instance exists.
	/// </summary>
	public static SurfaceTypes instance { get { return MetaGame.instance.surfaceTypes; } }

	/// <summary>
	/// Nothing to do: the named fields are what gets saved, and the array is derived from them.
	/// </summary>
	public void OnBeforeSerialize() {
	}

	public void OnAfterDeserialize() {
		// Entries point at the same objects as the named fields, so a change made through either
		// one shows in both; all 34 kinds before COUNT are assigned below.
		surfaceTypes = new SurfaceType[(int)TerrainType.COUNT];
		surfaceTypes[(int)TerrainType.Field]						= field;
		surfaceTypes[(int)TerrainType.WheatField]					= wheatField;
		surfaceTypes[(int)TerrainType.LightVegetation]				= lightVegetation;
		surfaceTypes[(int)TerrainType.DenseVegetation]				= denseVegetation;
		surfaceTypes[(int)TerrainType.DirtRoad]						= dirtRoad;
		surfaceTypes[(int)TerrainType.SolidRoad]					= solidRoad;
		surfaceTypes[(int)TerrainType.Mud]							= mud;
		surfaceTypes[(int)TerrainType.Snow]							= snow;
		surfaceTypes[(int)TerrainType.Ford]							= ford;
		surfaceTypes[(int)TerrainType.Bridge]						= bridge;
		surfaceTypes[(int)TerrainType.DestroyedVegetation]			= destroyedVegetation;
		surfaceTypes[(int)TerrainType.Riverbed]						= riverbed;
		surfaceTypes[(int)TerrainType.LightRuin]					= lightRuin;
		surfaceTypes[(int)TerrainType.DenseRuin]					= denseRuin;
		surfaceTypes[(int)TerrainType.RestrictingRuin]				= restrictingRuin;
		surfaceTypes[(int)TerrainType.InfantryOnlyField]			= infantryOnlyField;
		surfaceTypes[(int)TerrainType.ShallowMud]					= shallowMud;
		surfaceTypes[(int)TerrainType.Ice]							= ice;
		surfaceTypes[(int)TerrainType.MudWithLightVegetation]		= mudWithLightVegetation;
		surfaceTypes[(int)TerrainType.ShallowMudWithLightVegetation] = shallowMudWithLightVegetation;
		surfaceTypes[(int)TerrainType.InfantryOnlyFord]				= infantryOnlyFord;
		surfaceTypes[(int)TerrainType.Swamp]						= swamp;
		surfaceTypes[(int)TerrainType.SwampWithLightVegetation]		= swampWithLightVegetation;
		surfaceTypes[(int)TerrainType.InfantryOnlyLightVegetation]	= infantryOnlyLightVegetation;
		surfaceTypes[(int)TerrainType.FordWithLightVegetation]		= fordWithLightVegetation;
		surfaceTypes[(int)TerrainType.RoughTerrain]					= roughTerrain;
		surfaceTypes[(int)TerrainType.DeepSand] 					= deepSand;

		surfaceTypes[(int)TerrainType.OceanFord] 					= oceanFord;
		surfaceTypes[(int)TerrainType.OceanDeepWater] 				= oceanDeepWater;
		surfaceTypes[(int)TerrainType.OceanInfantryOnlyFord] 		= oceanInfantryOnlyFord;

		surfaceTypes[(int)TerrainType.SailableFord]					= sailableFord;
		surfaceTypes[(int)TerrainType.SailableDeepWater]			= sailableDeepWater;
		surfaceTypes[(int)TerrainType.SailableOceanFord]			= sailableOceanFord;
		surfaceTypes[(int)TerrainType.SailableOceanDeepWater]		= sailableOceanDeepWater;
	}
}

public static class TerrainTypeHelper {
	/// <summary>
	/// Ford, riverbed and every ocean or sailable kind count as water; swamp and
	/// ford-with-vegetation kinds do not, even though IsShallowWater accepts them.
	/// </summary>
	public static bool IsWater( this SurfaceTypes.TerrainType t ) {
		switch ( t ) {
			case SurfaceTypes.TerrainType.OceanFord:
			case SurfaceTypes.TerrainType.OceanDeepWater:
			case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
			case SurfaceTypes.TerrainType.SailableFord:
			case SurfaceTypes.TerrainType.SailableDeepWater:
			case SurfaceTypes.TerrainType.SailableOceanFord:
			case SurfaceTypes.TerrainType.SailableOceanDeepWater:
			case SurfaceTypes.TerrainType.Ford:
			case SurfaceTypes.TerrainType.Riverbed:
			case SurfaceTypes.TerrainType.InfantryOnlyFord:
				return true;
		}
		return false;
	}

	/// <summary>
	/// Plain Ocean and SailableOcean kinds; SailableFord and SailableDeepWater are left out.
	/// </summary>
	public static bool IsOcean( this SurfaceTypes.TerrainType t ) {
		switch ( t ) {
			case SurfaceTypes.TerrainType.OceanFord:
			case SurfaceTypes.TerrainType.OceanDeepWater:
			case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
			case SurfaceTypes.TerrainType.SailableOceanFord:
			case SurfaceTypes.TerrainType.SailableOceanDeepWater:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Riverbed counts as deep water here, though it is not an ocean kind.
	/// </summary>
	public static bool IsDeepWater( this SurfaceTypes.TerrainType t ) {
		switch ( t ) {
			case SurfaceTypes.TerrainType.OceanDeepWater:
			case SurfaceTypes.TerrainType.SailableDeepWater:
			case SurfaceTypes.TerrainType.SailableOceanDeepWater:
			case SurfaceTypes.TerrainType.Riverbed:
				return true;
		}
		return false;
	}

	/// <summary>
	/// Only non-sailable fords and swamps; the sailable fords are excluded.
	/// </summary>
	public static bool IsShallowWater( this SurfaceTypes.TerrainType t ) {
		switch ( t ) {
			case SurfaceTypes.TerrainType.Ford:
			case SurfaceTypes.TerrainType.InfantryOnlyFord:
			case SurfaceTypes.TerrainType.Swamp:
			case SurfaceTypes.TerrainType.SwampWithLightVegetation:
			case SurfaceTypes.TerrainType.FordWithLightVegetation:
			case SurfaceTypes.TerrainType.OceanFord:
			case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
				return true;
		}
		return false;
	}

	public static bool IsSailableWater(this SurfaceTypes.TerrainType t) {
		switch (t) {
			case SurfaceTypes.TerrainType.SailableFord:
			case SurfaceTypes.TerrainType.SailableDeepWater:
			case SurfaceTypes.TerrainType.SailableOceanFord:
			case SurfaceTypes.TerrainType.SailableOceanDeepWater:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Every kind named with light vegetation, plus wheat fields and light ruins.
	/// </summary>
	public static bool IsLightDensity( this SurfaceTypes.TerrainType tt ) {
		return tt == SurfaceTypes.TerrainType.LightVegetation ||
				tt == SurfaceTypes.TerrainType.WheatField ||
				tt == SurfaceTypes.TerrainType.LightRuin ||
				tt == SurfaceTypes.TerrainType.MudWithLightVegetation ||
				tt == SurfaceTypes.TerrainType.ShallowMudWithLightVegetation ||
				tt == SurfaceTypes.TerrainType.SwampWithLightVegetation ||
				tt == SurfaceTypes.TerrainType.FordWithLightVegetation;
	}
}

/// <summary>
/// One record per effect group, each holding a prefab slot for every terrain kind and a default
/// prefab.
/// </summary>
public class TerrainEffectTable : ScriptableObject {

	[Serializable]
	public class EffectRecord {
		public string							effectGroupName = string.Empty;
		public GameObject						defaultPrefab;
		public System.Collections.Generic.List<GameObject>	effectPrefabs;

		/// <summary>
		/// Fills COUNT null slots so that (int)terrainType is always a valid index for a newly
		/// built record.
		/// </summary>
		public EffectRecord() {
			effectPrefabs = new System.Collections.Generic.List<GameObject>();
			for ( int i=0; i < (int)SurfaceTypes.TerrainType.COUNT; ++i ) {
				effectPrefabs.Add( null );
			}
		}

		/// <summary>
		/// The list is new, but the prefabs are the same objects, so adding or removing slots on
		/// the copy leaves the source unchanged.
		/// </summary>
		public EffectRecord Clone()
		{
			EffectRecord o = new EffectRecord();
			o.effectGroupName	= effectGroupName;			
			o.defaultPrefab		= defaultPrefab;
			o.effectPrefabs		= new System.Collections.Generic.List<GameObject>( effectPrefabs );
			return o;
		}
	}
	
	public System.Collections.Generic.List<EffectRecord>	records = new System.Collections.Generic.List<EffectRecord>();

	/// <summary>
	/// Linear search that stops at the first record with a matching name, so later duplicates are
	/// ignored; the result is null when no group matches or the slot is empty, and the indexing
	/// throws if a stored list holds fewer than COUNT entries.
	/// </summary>
	internal GameObject GetEffectPrefab( string effectGroupName, SurfaceTypes.TerrainType terrainType ) {
		for ( int i=0; i < records.Count; ++i ) {
			if ( records[i].effectGroupName == effectGroupName ) {
				return records[i].effectPrefabs[(int)terrainType];
			}
		}
		return null;
	}

	/// <summary>
	/// Same first-match search as GetEffectPrefab, returning null when no group matches.
	/// </summary>
	internal GameObject GetDefaultEffectPrefab( string effectGroupName ) {
		for ( int i=0; i < records.Count; ++i ) {
			if ( records[i].effectGroupName == effectGroupName ) {
				return records[i].defaultPrefab;
			}
		}
		return null;
	}

	public static TerrainEffectTable instance { get { return MetaGame.instance.terrainEffectTable; } }
}
