/*
 * UI-only general data: for each general its GID, display info, named unit counts with localized
 * names, and skill types.
 */
using UnityEngine;

[CreateAssetMenu(fileName="GeneralUI.asset", menuName="Kite/Multiplayer General Asset UI")]
public class MultiplayerGeneralUI : ScriptableObject{
    [System.Serializable]
    public class UnitData{
        public string name;
        public string localizedName;  
        public int count;
    }

    [System.Serializable]
    public class GeneralData{
        public int GID;
        public MultiplayerGeneral.UIData uiInfo;
        public UnitData[] units;
        public SkillType[] skills;
    }

    public GeneralData[] generals;
}
