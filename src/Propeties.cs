/*
 * Inspector property attributes; BitMaskAttribute keeps the Type passed to its constructor, while
 * the other two carry no data.
 */
using UnityEngine;
using System;

public class BitMaskAttribute : PropertyAttribute
{
    public Type propType;
    public BitMaskAttribute(Type type)
    {
        propType = type;
    }
}


public class ReadOnlyAttribute : PropertyAttribute
{
}
public class NonModdableAttribute : PropertyAttribute
{
}
