/*
 * Asset holding one weather setup, initialised to a default WeatherSetup.
 */
using UnityEngine;

public class DefaultWeatherSetup : ScriptableObject
{
    public WeatherControl.WeatherSetup setup = new WeatherControl.WeatherSetup();

    public static DefaultWeatherSetup instance
    {
        get { return null; }
    }
}
