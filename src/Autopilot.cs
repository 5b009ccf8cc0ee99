/*
 * A PID controller: PIDPilot reads its gains and output limit from a serializable
 * PIDPilotPrototype and keeps a running integral and the previous error between calls. Each
 * Control overload reduces its inputs to one scalar error, and CalculateControl turns that error
 * into a clamped control value. Because that state carries over from call to call, one instance
 * should follow one quantity and be called once per step with that step's deltaT.
 */
using Kite;
using System;
using UnityEngine;

[Serializable]
public class PIDPilotPrototype
{
    public float proportionalFactor;
    public float integralFactor;
    public float differentialFactor;
    public float maxControl;
    public float predictionDistance;
}

public class PIDPilot
{
    internal PIDPilotPrototype properties;

    //State
    float integral;
    float prevError;

    PIDPilot() { }

    internal PIDPilot(PIDPilotPrototype properties)
    {
        this.properties = properties;
    }

    //See https://en.wikipedia.org/wiki/Proportional%E2%80%93integral%E2%80%93derivative_controller
    internal float Control(Vec2 position, Angle heading, Vec2 target, float deltaT, bool reverse = false)
    {
        Vec2 predictedTargetPosition, predictedHeading;
        
        Vec2 delta = target - position;
        predictedTargetPosition = delta.normalized * properties.predictionDistance;
        predictedHeading = heading.ToDir() * properties.predictionDistance;
        // Reverse flips the heading, so a vehicle backing up is steered by the direction of its
        // rear.
        if (reverse) predictedHeading *= -1;

        float error = Angle.AngleBetween(predictedTargetPosition, predictedHeading).radian;

        return CalculateControl(error, deltaT);
    }

    internal float Control(Angle heading, Angle targetHeading, float deltaT)
    {
        // Error is the signed heading difference in radians.
        float error = (targetHeading - heading).radian;
        return CalculateControl(error, deltaT);
    }

    internal float Control(float error, float deltaT)
    {
        return CalculateControl(error, deltaT);
    }

    internal float Control(float value, float targetValue, float deltaT)
    {
        // Error is target minus current value: a value of 2 with a target of 5 gives an error of
        // 3.
        float error = targetValue - value;
        return Control(error, deltaT);
    }

    private float CalculateControl(float error, float deltaT)
    {
        //Proportional
        float proportional = error * properties.proportionalFactor;

        //Integral
        integral += error * deltaT;
        float integralPart = integral * properties.integralFactor;

        //Differential
        float differential = (error - prevError) / deltaT;
        float differentialPart = differential * properties.differentialFactor;

        //Save state
        prevError = error;

        // The sum is limited to ±maxControl: with maxControl 1, a sum of 2.5 returns 1 and a sum
        // of -3 returns -1.
        return Mathf.Clamp(proportional + integralPart + differentialPart, -properties.maxControl, properties.maxControl);
    }
}
