/*
 * Carries, as a property attribute, the settings for showing or hiding an inspector field based on
 * other fields. These are the source field names, one condition mode per field, a list of
 * reference values per field, reference modes, and the HideInInspector and AutoLevel flags. The
 * attribute holds data only: the single-field constructors keep HideInInspector as given, while
 * the array constructors set it to true. The settable properties let an attribute usage replace
 * the reference data with a single entry through a named argument.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
public class ConditionalHideAttribute : PropertyAttribute
{
    /// <summary>
    /// The one-element defaults let the single-field constructors and Inverse write index 0 in
    /// place; referenceValues[0] stays null until a value is set.
    /// </summary>
    public string[] conditionalSourceFields = new string[1] { string.Empty };
    public ConditionMode[] conditionModes = new ConditionMode[1] { ConditionMode.And };
    public int[][] referenceValues = new int[1][];
    public ConditionMode[] referenceModes = new ConditionMode[1];
    public bool HideInInspector = false;
    public bool AutoLevel = false;

    public ConditionalHideAttribute(string conditionalSourceField)
    {
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = false;
    }

    public ConditionalHideAttribute(string conditionalSourceField, bool hideInInspector)
    {
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = hideInInspector;
    }

    public ConditionalHideAttribute(string conditionalSourceField, bool hideInInspector, bool inverse)
    {
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = hideInInspector;

        if (inverse)
        {
            this.conditionModes[0] = ConditionMode.AndNot;
        }
    }

    /// <summary>
    /// Each value becomes its own one-element list, one per source field, so {3, 7} gives {{3},
    /// {7}}.
    /// </summary>
    public ConditionalHideAttribute(string[] conditionalSourceFields, ConditionMode[] conditionModes, int[] referenceValues, ConditionMode[] referenceModes)
    {
        this.conditionalSourceFields = conditionalSourceFields;
        this.conditionModes = conditionModes;

        this.referenceValues = new int[referenceValues.Length][];
        for (int i = 0; i < referenceValues.Length; ++i)
        {
            this.referenceValues[i] = new int[1] { referenceValues[i] };
        }

        this.referenceModes = referenceModes;
        this.HideInInspector = true;
    }

    /// <summary>
    /// The flat referenceValues list is cut into consecutive runs whose lengths come from
    /// referenceValueCounters, so values {1, 2, 5} with counters {2, 1} give {{1, 2}, {5}}. The
    /// counters must not add up to more than the number of values.
    /// </summary>
    public ConditionalHideAttribute(string[] conditionalSourceFields, ConditionMode[] conditionModes, int[] referenceValues, int[] referenceValueCounters, ConditionMode[] referenceModes)
    {
        this.conditionalSourceFields = conditionalSourceFields;
        this.conditionModes = conditionModes;

        this.referenceValues = new int[referenceValueCounters.Length][];
        int idx = 0;
        for (int i = 0; i < referenceValueCounters.Length; ++i)
        {
            this.referenceValues[i] = new int[referenceValueCounters[i]];
            for (int j = 0; j < referenceValueCounters[i]; ++j)
            {
                this.referenceValues[i][j] = referenceValues[idx];
                ++idx;
            }
        }

        this.referenceModes = referenceModes;
        this.HideInInspector = true;
    }

    public int ReferenceValue
    {
        get
        {
            return 0;
        }
        // Setting replaces every list with a single one-element list, so ReferenceValue = 2 gives
        // {{2}}.
        set
        {
            this.referenceValues = new int[1][] { new int[1] { value } };
        }
    }

    public int[] ReferenceValues
    {
        get
        {
            // Only the first list is read here, and setting replaces all lists with the one given.
            return this.referenceValues[0];
        }
        set
        {
            this.referenceValues = new int[1][] { value };
        }
    }

    public ConditionMode ReferenceMode
    {
        get
        {
            return ConditionMode.Or;
        }
        set
        {
            this.referenceModes = new ConditionMode[1] { value };
        }
    }

    public bool Inverse
    {
        get
        {
            return false;
        }
        // Writes index 0 in place: true selects AndNot and false selects And.
        set
        {
            this.conditionModes[0] = (!value) ? ConditionMode.And : ConditionMode.AndNot;
        }
    }
}
