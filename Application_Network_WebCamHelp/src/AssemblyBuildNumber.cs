/*
 * Assembly-level attribute that holds an integer build number, which is 0 when none is given.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
public class AssemblyBuildNumber : Attribute
{
    public int Value { get; private set; }
    public AssemblyBuildNumber() : this(0) { }
    public AssemblyBuildNumber(int value)
    {
        Value = value;
    }
}
