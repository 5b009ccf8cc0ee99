/*
 * Plays or stops the Effect components on its direct children once rain begins. Start records each
 * child effect with an unset change time; Update watches for rain to start, then plays or stops
 * each effect once its own random delay of up to maxChangeTime seconds has passed. The trigger
 * fires only once per component.
 */
using System.Collections.Generic;
using UnityEngine;


public class WeatherDependentEffectCollection : MonoBehaviour
{
    public TriggerType triggerType;
    public ActionType actionType;
    
    public float maxChangeTime = 10f;
    
    internal List<Effect> effects = new List<Effect>();
    
    private List<float> changeTimes = new List<float>();

    private bool alreadyTriggered;
    private bool lastIsRaining;

    
    /// <summary>
    /// Raining means at least one weather setup exists and the current setup's deferredRainWetness
    /// is above 0.8.
    /// </summary>
    private bool isRaining
    {
        get
        {
	        // NOTE: Do not use WeatherControl.raining here, it's unreliable in multiplayer
            return MonoBehaviourSingletonEditMode<WeatherControl>.Instance.weatherSetups.Count > 0 &&
                   MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.deferredRainWetness > 0.8;
        }
    }


    private void Start()
    {
        for(int i = 0; i < transform.childCount; i++)
        {
            Effect childEffect = transform.GetChild(i).GetComponent<Effect>();
            if (childEffect)
            {
                effects.Add(childEffect);
                // float.MaxValue keeps ManageChange from acting on an effect before SetChangeTimes
                // runs.
                changeTimes.Add(float.MaxValue);
            }
        }
    }


    private void Update()
    {
        if(effects.Count == 0)
            return;
        
        if (alreadyTriggered)
            ManageChange();
        else
            CheckWeatherConditions();
    }


    private void ManageChange()
    {
        for (int i = 0; i < effects.Count; i++)
        {
            // Checked every frame after the change time, so an effect started or stopped elsewhere
            // is switched back.
            if (Time.timeSinceLevelLoad > changeTimes[i])
            {
                switch (actionType)
                {
                    case ActionType.Play:
                        if (!effects[i].IsPlaying())
                            effects[i].PlayEffect();
                        break;
                    
                    case ActionType.Stop:
                        if (effects[i].IsPlaying())
                            effects[i].StopEffect(false);
                        break;
                }
            }
        }
    }

    private void CheckWeatherConditions()
    {
        // it's useful to separate switches from ifs, because we might want to sometime pass from an
        // enum to another one with the same values without breaking functions
        switch (triggerType)
        {
            case TriggerType.Rain:
                // Only a change from dry to raining triggers; since lastIsRaining starts false,
                // rain already present on the first check also counts.
                if (isRaining && !lastIsRaining)
                {
                    SetChangeTimes();
                    alreadyTriggered = true;
                }
                break;
        }
        lastIsRaining = isRaining;
    }


    private void SetChangeTimes()
    {
        for (int i = 0; i < changeTimes.Count; i++)
            changeTimes[i] = Time.timeSinceLevelLoad + Random.Range(0, maxChangeTime);
    }


    public enum TriggerType { Rain }
    public enum ActionType { Play, Stop }
}
