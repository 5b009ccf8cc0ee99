/*
 * Holds the same visibility-condition data as ConditionalHideAttribute, plus fixed min and max
 * bounds given first in every constructor. Only single-field constructors exist, so a condition
 * comes from one source field, and inverse switches its mode to AndNot.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
public class ConditionalHideRangeAttribute : PropertyAttribute
{
    /// <summary>
    /// min and max are readonly, so only the constructors can set them.
    /// </summary>
    public readonly float min;
    public readonly float max;
    public string[] conditionalSourceFields = new string[1] { string.Empty };
    public ConditionMode[] conditionModes = new ConditionMode[1] { ConditionMode.And };
    public int[][] referenceValues = new int[1][];
    public ConditionMode[] referenceModes = new ConditionMode[1];
    public bool HideInInspector = false;
    public bool AutoLevel = false;

    public ConditionalHideRangeAttribute(float min, float max, string conditionalSourceField)
    {
        this.min = min;
        this.max = max;
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = false;
    }

    public ConditionalHideRangeAttribute(float min, float max, string conditionalSourceField, bool hideInInspector)
    {
        this.min = min;
        this.max = max;
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = hideInInspector;
    }

    public ConditionalHideRangeAttribute(float min, float max, string conditionalSourceField, bool hideInInspector, bool inverse)
    {
        this.min = min;
        this.max = max;
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = hideInInspector;

        if (inverse)
        {
            this.conditionModes[0] = ConditionMode.AndNot;
        }
    }

    public int ReferenceValue
    {
        get
        {
            return 0;
        }
        // Setting replaces all reference lists with a single one-element list holding the value.
        set
        {
            this.referenceValues = new int[1][] { new int[1] { value } };
        }
    }
}
